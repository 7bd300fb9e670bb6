/*
 * Feeds GiftRouter raw TikFinity JSON frames and checks what reaches the queue and the log. Each
 * router is built from INI lines through BridgeConfig.Parse and hands its parcels to
 * DropQueue.Add. With no lines, the defaults map Rose and leave Lion unmapped.
 */
namespace ValvoDex.Fallout4.Tests;

public sealed class GiftRouterTests
{
    private readonly TestLog _log = new();
    private readonly DropQueue _queue;

    public GiftRouterTests() => _queue = new DropQueue(_log.Write);

    private GiftRouter Router(params string[] ini) => new(BridgeConfig.Parse(ini), _queue.Add, _log.Write);

    /// <summary>
    /// Wraps the given JSON members as the data object of a gift event, so each test writes only
    /// the fields it cares about.
    /// </summary>
    private static string Gift(string data) => """{"event":"gift","data":{""" + data + "}}";

    [Fact]
    public void Handle_ConfiguredGift_QueuesParcelWithViewerCountAndDelay()
    {
        // The configured rose matches Rose regardless of case, and the parcel keeps the event's
        // spelling and the 100 ms delay, so claims are retried until it is due.
        Router("gift_name=rose", "delivery_delay_ms=100").Handle(Gift("""
            "giftName":"Rose","nickname":"alice","repeatCount":3
            """));
        SupplyDrop? drop = null;
        Assert.True(TestLog.Until(() => (drop = _queue.Claim()) is not null));
        Assert.Equal(new SupplyDrop("Rose", "alice", 3, 100), drop);
        Assert.True(_log.Has("Gift Rose from alice, count 3: queued."));
    }

    [Fact]
    public void Handle_Streak_QueuesOnceAtRepeatEnd_OtherTypesAtOnce()
    {
        var router = Router();
        // Both giftType 1 and a frame with no giftType are held as streaks in progress while
        // repeatEnd is false.
        router.Handle(Gift("\"giftName\":\"Rose\",\"giftType\":1,\"repeatCount\":2,\"repeatEnd\":false"));
        router.Handle(Gift("\"giftName\":\"Rose\",\"repeatCount\":4,\"repeatEnd\":false"));
        Assert.Null(_queue.Claim());
        Assert.True(_log.Has("count 4: streak in progress."));
        // The closing frame with repeatEnd true queues one parcel carrying the final count of 5.
        router.Handle(Gift("\"giftName\":\"Rose\",\"giftType\":1,\"repeatCount\":5,\"repeatEnd\":true"));
        Assert.Equal(5, _queue.Claim()?.RepeatCount);
        // giftType 2 is queued at once even though repeatEnd is false.
        router.Handle(Gift("\"giftName\":\"Rose\",\"giftType\":2,\"repeatCount\":7,\"repeatEnd\":false"));
        Assert.Equal(7, _queue.Claim()?.RepeatCount);
        Assert.Null(_queue.Claim());
    }

    [Fact]
    public void Handle_FallsBackForViewerGiftNameAndCount()
    {
        var router = Router();
        // The gift name comes from giftDetails, user.nickname wins over the top-level nickname,
        // and a count of 0 becomes 1.
        router.Handle(Gift("""
            "giftDetails":{"giftName":"Rose"},"user":{"nickname":"nick"},"nickname":"other","repeatCount":0
            """));
        // Without a nickname, the top-level uniqueId wins over user.uniqueId, and a count that is
        // not a number becomes 1.
        router.Handle(Gift("""
            "giftName":"Rose","uniqueId":"uid","user":{"uniqueId":"user-uid"},"repeatCount":"many"
            """));
        // The blank nickname is skipped for user.uniqueId, and the string 4 is read as the number
        // 4.
        router.Handle(Gift("""
            "giftName":"Rose","nickname":"  ","user":{"uniqueId":"user-uid"},"repeatCount":"4"
            """));
        // With no viewer fields at all, the parcel goes to unknown viewer with a count of 1.
        router.Handle(Gift("\"giftName\":\"Rose\""));
        var drops = Enumerable.Range(0, 4).Select(_ => _queue.Claim()).Select(d => (d?.GiftName, d?.Viewer, d?.RepeatCount));
        Assert.Equal([("Rose", "nick", 1), ("Rose", "uid", 1), ("Rose", "user-uid", 4), ("Rose", "unknown viewer", 1)], drops);
    }

    [Fact]
    public void Handle_DisabledOrUnmappedGift_IsLoggedNotQueued()
    {
        Router("enabled=false").Handle(Gift("\"giftName\":\"Rose\",\"nickname\":\"alice\""));
        Router().Handle(Gift("\"giftName\":\"Lion\",\"nickname\":\"bob\""));
        Assert.Null(_queue.Claim());
        Assert.True(_log.Has("Gift Rose from alice, count 1: disabled."));
        Assert.True(_log.Has("Gift Lion from bob, count 1: unmapped."));
    }

    [Fact]
    public void Handle_BadFramesAreLogged_OtherEventsIgnored()
    {
        var router = Router();
        router.Handle("{not json");
        router.Handle("""{"event":"gift","data":["Rose"]}""");
        router.Handle("""{"event":"like","data":{"giftName":"Rose"}}""");
        Assert.Null(_queue.Claim());
        Assert.True(_log.Has("Ignored an invalid JSON frame."));
        Assert.True(_log.Has("Gift ignored: missing data."));
        // Only two lines were logged, so the like event was dropped without any log.
        Assert.Equal(2, _log.Count);
    }
}
