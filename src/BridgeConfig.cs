/*
 * Builds the bridge settings from key=value lines. It starts from built-in defaults and overwrites
 * a setting only when its line parses and passes that setting's check. Program supplies the lines
 * of ValvoDex.ini, or no lines when the file is absent.
 */
namespace ValvoDex.Fallout4;

public sealed class BridgeConfig
{
    public Uri WebSocketUrl { get; private set; } = new("ws://localhost:21213/");
    public string GiftName { get; private set; } = "Rose";
    public int DeliveryDelayMs { get; private set; } = 0;
    public LogLevel LogLevel { get; private set; } = LogLevel.Info;

    public bool Enabled { get; private set; } = true;
    public string TestCommand { get; private set; } = "test";
    public string PanicCommand { get; private set; } = "panic";

    /// <summary>
    /// Keys are trimmed and matched ignoring case, so "Delivery_Delay_MS = 500" sets
    /// DeliveryDelayMs to 500. The parser skips comment lines starting with # or ;, lines with no
    /// key before '=', blank values and unknown keys. A repeated key keeps its last valid value.
    /// </summary>
    public static BridgeConfig Parse(IEnumerable<string> lines)
    {
        var c = new BridgeConfig();
        foreach (var raw in lines)
        {
            var s = raw.Trim();
            if (s.Length == 0 || s[0] is '#' or ';') continue;
            var split = s.IndexOf('=');
            if (split < 1) continue;
            var key = s[..split].Trim().ToLowerInvariant();
            var value = s[(split + 1)..].Trim();
            if (value.Length == 0) continue;
            switch (key)
            {
                case "websocket_url":
                    // Only an absolute ws or wss URL with a host and no fragment replaces the
                    // default.
                    if (Uri.TryCreate(value, UriKind.Absolute, out var u) && u.Scheme is "ws" or "wss" && u.Host.Length > 0 && u.Fragment.Length == 0)
                        c.WebSocketUrl = u;
                    break;
                case "gift_name": c.GiftName = value; break;
                case "delivery_delay_ms":
                    if (int.TryParse(value, out var delay) && delay is >= 0 and <= 10_000) c.DeliveryDelayMs = delay;
                    break;
                case "enabled":
                    if (bool.TryParse(value, out var enabled)) c.Enabled = enabled;
                    break;
                case "log_level":
                    if (value.Equals("info", StringComparison.OrdinalIgnoreCase)) c.LogLevel = LogLevel.Info;
                    else if (value.Equals("debug", StringComparison.OrdinalIgnoreCase)) c.LogLevel = LogLevel.Debug;
                    break;
                case "test_command":
                    if (ValidCommand(value)) c.TestCommand = value;
                    break;
                case "panic_command":
                    if (ValidCommand(value)) c.PanicCommand = value;
                    break;
            }
        }
        // ReadCommands tests the panic command first, so equal names would make the test command
        // unreachable; both revert to their defaults instead.
        if (c.TestCommand.Equals(c.PanicCommand, StringComparison.OrdinalIgnoreCase))
        {
            c.TestCommand = "test";
            c.PanicCommand = "panic";
        }
        return c;
    }

    /// <summary>
    /// Accepts up to 32 ASCII letters, digits, '-' or '_'.
    /// </summary>
    private static bool ValidCommand(string command) =>
        command.Length <= 32 && command.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}
