/*
 * Checks how BridgeConfig.Parse turns INI-style lines into settings, and that any value failing
 * validation leaves that setting at its default.
 */
namespace ValvoDex.Fallout4.Tests;

public sealed class BridgeConfigTests
{
    [Fact]
    public void Parse_FullIni_SetsEveryValue()
    {
        var c = BridgeConfig.Parse([
            "websocket_url=wss://feed.example:9000/gifts", "gift_name=Galaxy", "delivery_delay_ms=2500",
            "enabled=false", "log_level=debug", "test_command=drop", "panic_command=stop-all"]);
        Assert.Equal(new Uri("wss://feed.example:9000/gifts"), c.WebSocketUrl);
        Assert.Equal("Galaxy", c.GiftName);
        Assert.Equal(2500, c.DeliveryDelayMs);
        Assert.False(c.Enabled);
        Assert.Equal(LogLevel.Debug, c.LogLevel);
        Assert.Equal("drop", c.TestCommand);
        Assert.Equal("stop-all", c.PanicCommand);
    }

    [Fact]
    public void Parse_SkipsNonSettingLines_IgnoresKeyCase_AndLaterDuplicateWins()
    {
        // Heart replaces Lion despite the uppercase key and the spaces around the equals sign,
        // while the empty gift_name= at the end does not clear it.
        var c = BridgeConfig.Parse(["gift_name=Lion", "GIFT_NAME = Heart", "", "# comment", "; comment", "=Keyless", "gift_name="]);
        Assert.Equal("Heart", c.GiftName);
    }

    /// <summary>
    /// The cases reject an http URL, a URL with a fragment, delays of -1 and 10001, yes as a
    /// boolean, an unknown level, punctuation in a command and a 33-character command.
    /// </summary>
    [Theory]
    [InlineData("websocket_url=http://localhost:21213/")]
    [InlineData("websocket_url=ws://localhost:21213/#top")]
    [InlineData("delivery_delay_ms=-1")]
    [InlineData("delivery_delay_ms=10001")]
    [InlineData("enabled=yes")]
    [InlineData("log_level=trace")]
    [InlineData("test_command=drop!")]
    [InlineData("panic_command=abcdefghijklmnopqrstuvwxyz0123456")]
    public void Parse_InvalidValue_KeepsDefault(string line)
    {
        var c = BridgeConfig.Parse([line]);
        var d = BridgeConfig.Parse([]);
        // An empty Parse yields the defaults; GiftName stays out of the tuple because no case here
        // sets it.
        Assert.Equal((d.WebSocketUrl, d.DeliveryDelayMs, d.Enabled, d.LogLevel, d.TestCommand, d.PanicCommand),
            (c.WebSocketUrl, c.DeliveryDelayMs, c.Enabled, c.LogLevel, c.TestCommand, c.PanicCommand));
    }

    [Fact]
    public void Parse_EqualCommands_BothRevert()
    {
        // go and GO count as equal, so neither is kept and both fall back to test and panic.
        var c = BridgeConfig.Parse(["test_command=go", "panic_command=GO"]);
        Assert.Equal(("test", "panic"), (c.TestCommand, c.PanicCommand));
    }
}
