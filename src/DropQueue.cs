/*
 * Holds pending parcels in arrival order, each stamped with a ready tick, and hands them out one
 * at a time. The optional named event is set while a claimed parcel awaits acknowledgement. All
 * access is serialized on the queue's lock.
 */
namespace ValvoDex.Fallout4;

public sealed class DropQueue
{
    private readonly Action<LogLevel, string> _log;
    private readonly EventWaitHandle? _claimGate;
    private readonly Queue<(SupplyDrop Drop, long ReadyTicks)> _pending = new();

    public DropQueue(Action<LogLevel, string> log, EventWaitHandle? claimGate = null)
    {
        _log = log;
        _claimGate = claimGate;
    }

    public void Add(SupplyDrop drop)
    {
        lock (_pending) _pending.Enqueue((drop, Environment.TickCount64 + drop.DeliveryDelayMs));
    }

    public SupplyDrop? Claim()
    {
        lock (_pending)
        {
            // Only the head is checked, so later parcels wait behind a delayed one. A parcel added
            // at tick 50,000 with a 2,000 ms delay becomes claimable at 52,000.
            if (!_pending.TryPeek(out var next) || next.ReadyTicks > Environment.TickCount64) return null;
            _claimGate?.Set();
            return _pending.Dequeue().Drop;
        }
    }

    internal void RetireClaim()
    {
        lock (_pending) _claimGate?.Reset();
    }

    public void Clear(string reason)
    {
        int removed;
        lock (_pending)
        {
            // A zero-timeout wait on the auto-reset gate also clears it, so an in-flight claim is
            // counted here as cancelled.
            var waitingInGame = _claimGate?.WaitOne(0) == true;
            removed = _pending.Count + (waitingInGame ? 1 : 0);
            if (waitingInGame) _log(LogLevel.Info, reason + ": cancelled a parcel awaiting game placement.");
            while (_pending.TryDequeue(out var drop)) _log(LogLevel.Info, $"Action for {drop.Drop.Viewer} ({drop.Drop.GiftName}): cancelled by {reason}.");
        }
        _log(LogLevel.Info, $"{reason}: cleared {removed} queued parcel(s).");
    }
}
