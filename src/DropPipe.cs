/*
 * Serves the game hook over a named pipe with a one-byte protocol. The hook sends 'P' to poll and
 * gets back 1 when a parcel was claimed from the DropQueue, or 0 when none is ready. After a 1 it
 * must answer 'S' or 'F' before polling again. When the hook disconnects or breaks the protocol,
 * the pipe is recreated, and any unacknowledged claim is retired and logged as unknown.
 */
using System.IO.Pipes;

namespace ValvoDex.Fallout4;

public sealed class DropPipe
{
    private readonly DropQueue _queue;
    private readonly Action<LogLevel, string> _log;
    private readonly string _pipeName;

    public DropPipe(DropQueue queue, Action<LogLevel, string> log, string pipeName = "ValvoDex.Fallout4.SupplyDrop.v1")
    {
        _queue = queue;
        _log = log;
        _pipeName = pipeName;
    }

    public async Task Run(CancellationToken stop)
    {
        var buffer = new byte[1];
        while (!stop.IsCancellationRequested)
        {
            SupplyDrop? claimed = null;
            var connected = false;
            try
            {
                // CurrentUserOnly limits clients to the same user, and the single instance means
                // only one hook is served at a time.
                using var pipe = new NamedPipeServerStream(
                    _pipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(stop);
                connected = true;
                _log(LogLevel.Info, "Fallout 4 hook connected.");
                // A 0-byte read means the hook closed its end, which ends this connection and
                // restarts the outer loop.
                while (await pipe.ReadAsync(buffer, stop) == 1)
                {
                    // While a claim is outstanding, the next byte is its acknowledgement, not a
                    // poll.
                    if (claimed is not null)
                    {
                        if (buffer[0] is not ((byte)'S' or (byte)'F')) throw new InvalidDataException("Unexpected acknowledgement.");
                        _queue.RetireClaim();
                        var result = buffer[0] == 'S' ? "parcel spawned" : "parcel cancelled or game refused the drop";
                        _log(LogLevel.Info, $"Action for {claimed.Viewer} ({claimed.GiftName}): {result}.");
                        claimed = null;
                        continue;
                    }
                    if (buffer[0] != 'P') throw new InvalidDataException("Unexpected poll byte.");
                    claimed = _queue.Claim();
                    buffer[0] = claimed is null ? (byte)0 : (byte)1;
                    await pipe.WriteAsync(buffer, stop);
                    if (claimed is not null) _log(LogLevel.Debug, "Sent the parcel request to the Fallout 4 hook.");
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                _log(LogLevel.Info, "Fallout 4 hook connection failed: " + ex.Message);
                // The pause applies only when no connection was made, so a failing pipe setup is
                // not retried in a tight loop. Cancellation during the pause leaves Run as
                // OperationCanceledException.
                if (!connected) await Task.Delay(3000, stop);
            }
            finally
            {
                // Runs on every exit path, so the claim gate never stays set after a connection
                // ends.
                _queue.RetireClaim();
                if (claimed is not null)
                    _log(LogLevel.Info, $"Action for {claimed.Viewer} ({claimed.GiftName}): result unknown after disconnect. Request retired.");
                if (connected) _log(LogLevel.Info, "Fallout 4 hook disconnected.");
            }
        }
    }
}
