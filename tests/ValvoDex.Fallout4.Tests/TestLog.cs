using System.Collections.Concurrent;

namespace ValvoDex.Fallout4.Tests;

/// <summary>
/// Collects what the parts log, in the place of Program's RollingLog.Write.
/// </summary>
internal sealed class TestLog
{
    private readonly ConcurrentQueue<string> _lines = new();

    public int Count => _lines.Count;

    public void Write(LogLevel level, string message) => _lines.Enqueue(message);

    public bool Has(string fragment) => _lines.Any(l => l.Contains(fragment));

    public void WaitFor(string fragment) => Assert.True(Until(() => Has(fragment)), "Never logged: " + fragment);

    /// <summary>
    /// Polls for at most five seconds, so no test hangs.
    /// </summary>
    public static bool Until(Func<bool> condition)
    {
        var deadline = Environment.TickCount64 + 5000;
        while (!condition())
        {
            if (Environment.TickCount64 > deadline) return false;
            Thread.Sleep(20);
        }
        return true;
    }
}
