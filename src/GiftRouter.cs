/*
 * Turns one TikFinity JSON frame into at most one SupplyDrop. Frames whose event is not "gift" are
 * ignored, and gift name and viewer are read with fallbacks across data, giftDetails and user. A
 * parcel is enqueued only when the bridge is enabled, the gift name matches the configured one
 * ignoring case, and no streak is still running. Every gift frame is logged with the state that
 * decided it.
 */
using System.Globalization;
using System.Text.Json;

namespace ValvoDex.Fallout4;

public sealed record SupplyDrop(string GiftName, string Viewer, int RepeatCount, int DeliveryDelayMs);

public sealed class GiftRouter
{
    private readonly BridgeConfig _config;
    private readonly Action<SupplyDrop> _enqueue;
    private readonly Action<LogLevel, string> _log;

    public GiftRouter(BridgeConfig config, Action<SupplyDrop> enqueue, Action<LogLevel, string> log)
    {
        _config = config;
        _enqueue = enqueue;
        _log = log;
    }

    public void Handle(string frame)
    {
        try
        {
            using var document = JsonDocument.Parse(frame);
            var root = document.RootElement;
            if (ReadText(root, "event") != "gift") return;
            if (!Child(root, "data", out var data) || data.ValueKind != JsonValueKind.Object)
            {
                _log(LogLevel.Info, "Gift ignored: missing data.");
                return;
            }
            // A missing child leaves a default element, which Child treats as a non-object, so the
            // reads below return null instead of throwing.
            Child(data, "giftDetails", out var giftDetails);
            Child(data, "user", out var user);
            var gift = ReadText(data, "giftName") ?? ReadText(giftDetails, "giftName");
            var viewer = ReadText(user, "nickname") ?? ReadText(data, "nickname") ?? ReadText(data, "uniqueId") ??
                         ReadText(user, "uniqueId") ?? "unknown viewer";
            // Missing, zero or negative counts all become 1.
            var repeatCount = Math.Max(1, ReadInt(data, "repeatCount") ?? 1);
            var giftType = ReadInt(data, "giftType") ?? ReadInt(giftDetails, "giftType");
            // A streak is running only for giftType 1 or an absent type when repeatEnd exists and
            // is not true. A giftType 1 frame with repeatEnd false is skipped, and its later
            // repeatEnd true frame is queued with the final count. A frame without repeatEnd is
            // queued at once.
            var streakInProgress = (giftType == 1 || giftType is null) &&
                Child(data, "repeatEnd", out var repeatEnd) && repeatEnd.ValueKind != JsonValueKind.True;
            var match = gift is not null && gift.Equals(_config.GiftName, StringComparison.OrdinalIgnoreCase);
            var state = !_config.Enabled ? "disabled" : !match ? "unmapped" : streakInProgress ? "streak in progress" : "queued";
            _log(LogLevel.Info, $"Gift {gift ?? "(unnamed)"} from {viewer}, count {repeatCount}: {state}.");
            if (_config.Enabled && match && !streakInProgress) _enqueue(new SupplyDrop(gift!, viewer, repeatCount, _config.DeliveryDelayMs));
        }
        catch (JsonException)
        {
            _log(LogLevel.Info, "Ignored an invalid JSON frame.");
        }
    }

    private static bool Child(JsonElement parent, string key, out JsonElement value)
    {
        value = default;
        return parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(key, out value);
    }

    private static string? ReadText(JsonElement element, string key)
    {
        if (!Child(element, key, out var value) || value.ValueKind != JsonValueKind.String) return null;
        var trimmed = value.GetString()?.Trim();
        // Empty or whitespace-only strings count as absent, so the fallback chains move on to the
        // next source.
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    private static int? ReadInt(JsonElement element, string key)
    {
        if (!Child(element, key, out var value)) return null;
        // Accepts a JSON integer or a numeric string in invariant culture. Fractions and values
        // outside int range give null.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)) return number;
        if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out number)) return number;
        return null;
    }
}
