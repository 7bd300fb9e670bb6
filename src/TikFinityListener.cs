/*
 * Keeps a WebSocket client connected to the configured TikFinity URL. It reassembles each text
 * message from 8 KiB receives and passes it to GiftRouter.Handle. Remote closes and connection
 * errors are logged and retried after 3 seconds with a fresh socket, and cancelling the token ends
 * the loop.
 */
using System.Net.WebSockets;
using System.Text;

namespace ValvoDex.Fallout4;

public sealed class TikFinityListener
{
    private const int MaxFrameBytes = 1024 * 1024;
    private const int ReconnectDelayMs = 3000;

    private readonly BridgeConfig _config;
    private readonly GiftRouter _router;
    private readonly Action<LogLevel, string> _log;

    public TikFinityListener(BridgeConfig config, GiftRouter router, Action<LogLevel, string> log)
    {
        _config = config;
        _router = router;
        _log = log;
    }

    public async Task Run(CancellationToken stop)
    {
        var buffer = new byte[8192];
        while (!stop.IsCancellationRequested)
        {
            // A fresh socket is made per attempt because a used ClientWebSocket cannot connect
            // again.
            using var socket = new ClientWebSocket();
            var reason = "connection closed";
            try
            {
                _log(LogLevel.Debug, $"Connecting to TikFinity at {_config.WebSocketUrl.Host}:{_config.WebSocketUrl.Port}.");
                await socket.ConnectAsync(_config.WebSocketUrl, stop);
                _log(LogLevel.Info, "TikFinity connected.");
                while (socket.State == WebSocketState.Open)
                {
                    using var message = new MemoryStream();
                    var oversized = false;
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), stop);
                        if (result.MessageType == WebSocketMessageType.Close) break;
                        // With 8,192-byte chunks, the 129th chunk takes the total past 1,048,576
                        // and marks the message oversized. Bytes already written stay in the
                        // stream but are discarded.
                        if (message.Length + result.Count > MaxFrameBytes) oversized = true;
                        // Keep receiving until EndOfMessage so an oversized TikFinity
                        // frame cannot desynchronize the WebSocket stream.
                        if (!oversized && result.MessageType == WebSocketMessageType.Text)
                            message.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        reason = $"remote closed ({result.CloseStatus})";
                        break;
                    }
                    // Binary messages are drained but never routed.
                    if (oversized) _log(LogLevel.Info, "Ignored a TikFinity message larger than 1 MiB.");
                    else if (result.MessageType == WebSocketMessageType.Text)
                        _router.Handle(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                _log(LogLevel.Info, "TikFinity stopped.");
                break;
            }
            catch (Exception ex) when (ex is WebSocketException or HttpRequestException or IOException)
            {
                reason = ex.Message;
            }
            _log(LogLevel.Info, "TikFinity disconnected: " + reason + ". Next attempt in 3 seconds.");
            // Cancellation during this delay leaves Run as OperationCanceledException, which Main
            // ignores once stop is set.
            await Task.Delay(ReconnectDelayMs, stop);
        }
    }
}
