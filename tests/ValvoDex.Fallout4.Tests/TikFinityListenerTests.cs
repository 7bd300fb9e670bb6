/*
 * Runs TikFinityListener against a local WebSocket server built on HttpListener. Frames are routed
 * through a real GiftRouter into a DropQueue, and the tests check both the queue and the log.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;

namespace ValvoDex.Fallout4.Tests;

public sealed class TikFinityListenerTests : IDisposable
{
    private readonly TestLog _log = new();
    private readonly HttpListener _server = new();
    private readonly CancellationTokenSource _stop = new();

    public void Dispose()
    {
        _stop.Cancel();
        _server.Close();
    }

    /// <summary>
    /// Serves the gift feed on a free localhost port, sends each message to the first client, and
    /// returns the queue that the listener fills as Program joins them.
    /// </summary>
    private DropQueue Listen(params string[] messages)
    {
        // Binding port 0 lets the system pick a free port, which is read and released so
        // HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server.Prefixes.Add($"http://localhost:{port}/");
        _server.Start();
        _ = Task.Run(async () =>
        {
            // Only the first incoming request is accepted and upgraded, with no subprotocol.
            var socket = (await (await _server.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
            foreach (var message in messages)
                await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, _stop.Token);
        });
        // Only the URL is set, so the default gift name and a zero delay apply.
        var config = BridgeConfig.Parse([$"websocket_url=ws://localhost:{port}/"]);
        var queue = new DropQueue(_log.Write);
        var router = new GiftRouter(config, queue.Add, _log.Write);
        _ = new TikFinityListener(config, router, _log.Write).Run(_stop.Token);
        return queue;
    }

    private static SupplyDrop? Next(DropQueue queue)
    {
        SupplyDrop? drop = null;
        // If the wait runs out, drop stays null and the caller's assertion fails.
        TestLog.Until(() => (drop = queue.Claim()) is not null);
        return drop;
    }

    [Fact]
    public void Run_RoutesGiftFrameIntoQueue()
    {
        var queue = Listen("""{"event":"gift","data":{"giftName":"Rose","nickname":"alice","repeatCount":3}}""");
        Assert.Equal(new SupplyDrop("Rose", "alice", 3, 0), Next(queue));
        Assert.True(_log.Has("TikFinity connected."));
    }

    [Fact]
    public void Run_KeepsLongMessageWhole_SkipsOversizedAndRoutesTheNext()
    {
        // The first message carries a 20,000-character note, the second is 1 MiB plus one byte,
        // and the third is a normal gift.
        var queue = Listen(
            """{"event":"gift","data":{"giftName":"Rose","nickname":"long","note":""" + '"' + new string('n', 20_000) + "\"}}",
            new string('x', 1024 * 1024 + 1),
            """{"event":"gift","data":{"giftName":"Rose","nickname":"after"}}""");
        Assert.Equal("long", Next(queue)?.Viewer);
        Assert.Equal("after", Next(queue)?.Viewer);
        Assert.True(_log.Has("Ignored a TikFinity message larger than 1 MiB."));
        // The absence of an invalid-JSON log shows the long message was read whole rather than
        // routed in fragments.
        Assert.False(_log.Has("Ignored an invalid JSON frame."));
    }
}
