/*
 * Drives DropPipe over a real named pipe the way the game hook does. A P byte polls and gets one
 * byte back: 1 when a parcel was claimed, 0 when none is ready. The hook then writes S or F to
 * report the outcome. Each test starts its own pipe server and cancels it on dispose.
 */
using System.IO.Pipes;

namespace ValvoDex.Fallout4.Tests;

public sealed class DropPipeTests : IDisposable
{
    private readonly TestLog _log = new();
    private readonly DropQueue _queue;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// A random suffix keeps pipe names apart when tests run in parallel.
    /// </summary>
    private readonly string _name = "valvodex-test-" + Guid.NewGuid().ToString("N")[..12];

    public DropPipeTests()
    {
        _queue = new DropQueue(_log.Write, new EventWaitHandle(false, EventResetMode.AutoReset));
        // Run is not awaited; it keeps serving until Dispose cancels the token.
        _ = new DropPipe(_queue, _log.Write, _name).Run(_stop.Token);
    }

    public void Dispose() => _stop.Cancel();

    private NamedPipeClientStream Connect()
    {
        var client = new NamedPipeClientStream(".", _name, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
        client.Connect(5000);
        return client;
    }

    private static async Task<int> Send(Stream pipe, char request)
    {
        await pipe.WriteAsync(new[] { (byte)request });
        var answer = new byte[1];
        // Reading zero bytes means the server closed the pipe and returns -1; the five-second
        // limit stops a silent server from hanging the test.
        return await pipe.ReadAsync(answer).AsTask().WaitAsync(TimeSpan.FromSeconds(5)) == 1 ? answer[0] : -1;
    }

    [Fact]
    public async Task Run_AnswersPollsAndLogsSpawnOrFailure()
    {
        using var hook = Connect();
        Assert.Equal(0, await Send(hook, 'P'));
        _queue.Add(new SupplyDrop("Rose", "alice", 3, 0));
        Assert.Equal(1, await Send(hook, 'P'));
        // A result byte gets no reply, so the test waits on the log instead of reading.
        await hook.WriteAsync("S"u8.ToArray());
        _log.WaitFor("Action for alice (Rose): parcel spawned.");
        _queue.Add(new SupplyDrop("Rose", "bob", 1, 0));
        Assert.Equal(1, await Send(hook, 'P'));
        await hook.WriteAsync("F"u8.ToArray());
        _log.WaitFor("Action for bob (Rose): parcel cancelled or game refused the drop.");
    }

    [Fact]
    public async Task Run_DisconnectAfterClaim_LogsUnknownAndRetires()
    {
        var hook = Connect();
        _queue.Add(new SupplyDrop("Rose", "alice", 1, 0));
        Assert.Equal(1, await Send(hook, 'P'));
        hook.Dispose();
        _log.WaitFor("Action for alice (Rose): result unknown after disconnect. Request retired.");
        // Clearing finds nothing, showing the retired parcel no longer counts as awaiting
        // placement.
        _queue.Clear("panic");
        Assert.True(_log.Has("panic: cleared 0 queued parcel(s)."));
    }

    [Fact]
    public async Task Run_UnexpectedByte_EndsConnectionAndTakesNextClient()
    {
        using (var hook = Connect())
        {
            await hook.WriteAsync("X"u8.ToArray());
            _log.WaitFor("Fallout 4 hook connection failed: Unexpected poll byte.");
        }
        // A fresh client still gets an answer, so the server went back to accepting after dropping
        // the bad one.
        using var next = Connect();
        Assert.Equal(0, await Send(next, 'P'));
    }
}
