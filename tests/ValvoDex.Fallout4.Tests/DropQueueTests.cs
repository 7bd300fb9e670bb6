/*
 * Exercises DropQueue ordering and clearing directly, with the test making the claims itself
 * instead of a pipe client.
 */
namespace ValvoDex.Fallout4.Tests;

public sealed class DropQueueTests
{
    private readonly TestLog _log = new();
    private readonly DropQueue _queue;

    public DropQueueTests() => _queue = new DropQueue(_log.Write, new EventWaitHandle(false, EventResetMode.AutoReset));

    [Fact]
    public void Claim_DelayHoldsParcelAndThoseBehindIt()
    {
        _queue.Add(new SupplyDrop("Rose", "slow", 1, 300));
        _queue.Add(new SupplyDrop("Rose", "fast", 1, 0));
        // The fast parcel has no delay but waits behind the slow one, so nothing can be claimed
        // yet.
        Assert.Null(_queue.Claim());
        SupplyDrop? first = null;
        Assert.True(TestLog.Until(() => (first = _queue.Claim()) is not null));
        Assert.Equal("slow", first!.Viewer);
        Assert.Equal("fast", _queue.Claim()?.Viewer);
    }

    [Fact]
    public void Clear_CountsAwaitedParcelOnce_AndNotAfterRetireClaim()
    {
        _queue.Add(new SupplyDrop("Rose", "alice", 1, 0));
        // Claiming alice leaves her parcel awaiting placement, so the clear counts it together
        // with bob's queued parcel for a total of 2.
        _queue.Claim();
        _queue.Add(new SupplyDrop("Rose", "bob", 1, 0));
        _queue.Clear("panic");
        Assert.True(_log.Has("panic: cancelled a parcel awaiting game placement."));
        Assert.True(_log.Has("Action for bob (Rose): cancelled by panic."));
        Assert.True(_log.Has("panic: cleared 2 queued parcel(s)."));
        // A second clear reports 0, so the awaited parcel is counted only once.
        _queue.Clear("again");
        Assert.True(_log.Has("again: cleared 0 queued parcel(s)."));
        _queue.Add(new SupplyDrop("Rose", "carol", 1, 0));
        _queue.Claim();
        // Once retired, the claimed parcel is no longer awaited, and the shutdown clear counts
        // nothing.
        _queue.RetireClaim();
        _queue.Clear("shutdown");
        Assert.True(_log.Has("shutdown: cleared 0 queued parcel(s)."));
    }
}
