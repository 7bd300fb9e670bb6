/*
 * Starts the companion on Windows. A named mutex keeps it to one instance, settings load from
 * ValvoDex.ini beside the executable, and a size-capped log goes under local app data. It wires
 * the config, queue, router, TikFinity listener and game pipe together. The listener and pipe run
 * until Ctrl+C cancels the shared token, while an unawaited task reads console commands; the queue
 * is cleared on the way out.
 */
using System.Text;

namespace ValvoDex.Fallout4;

internal static class Program
{
    private static async Task<int> Main()
    {
        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine("The Fallout 4 companion requires Windows.");
            return 1;
        }
        // The Local\ prefix scopes the name to the session; if the mutex already exists, created
        // is false and this copy exits with code 1.
        using var instance = new Mutex(false, "Local\\ValvoDex.Fallout4.Bridge.v1", out var created);
        if (!created)
        {
            Console.Error.WriteLine("The TT Interactive Fallout 4 companion is already open.");
            return 1;
        }
        try
        {
            var configPath = Path.Combine(AppContext.BaseDirectory, "ValvoDex.ini");
            var config = BridgeConfig.Parse(File.Exists(configPath) ? File.ReadLines(configPath) : []);
            var appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TT Interactive", "Fallout4");
            Directory.CreateDirectory(appFolder);
            var logPath = Path.Combine(appFolder, "supply-drop.log");
            var log = new RollingLog(logPath, config.LogLevel);
            log.Write(LogLevel.Info, "TT Interactive for Fallout 4. Log: " + logPath);
            if (!File.Exists(configPath)) log.Write(LogLevel.Info, "ValvoDex.ini is missing. Using defaults.");
            log.Write(LogLevel.Info, $"Gift: {config.GiftName}. Enabled: {config.Enabled}. Commands: {config.TestCommand} / {config.PanicCommand}. Ctrl+C to quit.");
            using var stop = new CancellationTokenSource();
            Console.CancelKeyPress += (_, e) =>
            {
                // Cancelling the key press keeps the process alive, so both loops observe the
                // token and the finally block can clear the queue.
                e.Cancel = true;
                stop.Cancel();
            };
            // The named handle may already exist with its old state, so it is reset before the
            // queue uses it.
            using var claimGate = new EventWaitHandle(false, EventResetMode.AutoReset,
                "Local\\ValvoDex.Fallout4.SupplyDrop.Claim.v1");
            claimGate.Reset();
            var queue = new DropQueue(log.Write, claimGate);
            var router = new GiftRouter(config, queue.Add, log.Write);
            var listener = new TikFinityListener(config, router, log.Write);
            var pipe = new DropPipe(queue, log.Write);
            _ = Task.Run(() => ReadCommands(config, queue, log, stop));
            try { await Task.WhenAll(listener.Run(stop.Token), pipe.Run(stop.Token)); }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            finally { queue.Clear("shutdown"); }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Companion stopped: " + ex.Message);
            return 1;
        }
    }

    internal static void ReadCommands(BridgeConfig config, DropQueue queue, RollingLog log, CancellationTokenSource stop)
    {
        while (!stop.IsCancellationRequested)
        {
            // ReadLine blocks, so a stop is noticed only after the next line; null means input has
            // ended, and the reader returns.
            var command = Console.ReadLine()?.Trim();
            if (command is null) return;
            if (command.Equals(config.PanicCommand, StringComparison.OrdinalIgnoreCase)) queue.Clear("panic");
            else if (command.Equals(config.TestCommand, StringComparison.OrdinalIgnoreCase))
            {
                if (config.Enabled)
                {
                    queue.Add(new SupplyDrop(config.GiftName, "local test", 1, config.DeliveryDelayMs));
                    log.Write(LogLevel.Info, "Test action queued.");
                }
                else log.Write(LogLevel.Info, "Test action ignored: disabled in ValvoDex.ini.");
            }
            else if (command.Length > 0) Console.WriteLine($"Type {config.TestCommand} for one parcel or {config.PanicCommand} to clear the queue.");
        }
    }
}

/// <summary>
/// Serializes writes from the listener, pipe and command threads under one lock. It keeps at most
/// the current file plus one ".1" copy.
/// </summary>
internal sealed class RollingLog
{
    private readonly object _sync = new();
    private static readonly UTF8Encoding Utf8 = new(false);
    private const int MaxBytes = 1024 * 1024;
    private readonly string _path;
    private readonly LogLevel _level;

    public RollingLog(string path, LogLevel level)
    {
        _path = path;
        _level = level;
    }

    public void Write(LogLevel severity, string message)
    {
        // Info is 0 and Debug is 1, so an Info level drops Debug messages.
        if (severity > _level) return;
        // Messages are cut to 4,096 characters and control characters become spaces, so each entry
        // stays on one line.
        var clean = new string(message.Take(4096).Select(c => char.IsControl(c) ? ' ' : c).ToArray());
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} [{severity}] {clean}{Environment.NewLine}";
        lock (_sync)
        {
            var info = new FileInfo(_path);
            // A 1,048,500-byte file plus a 100-byte line exceeds 1,048,576, so the file moves to
            // .1, replacing any old copy, and the line starts a fresh file.
            if (info.Exists && info.Length + Utf8.GetByteCount(line) > MaxBytes)
                File.Move(_path, _path + ".1", true);
            File.AppendAllText(_path, line, Utf8);
            Console.WriteLine(clean);
        }
    }
}
