/*
 * Runs Program.ReadCommands on scripted console input with a RollingLog in a temporary file, then
 * checks both the log and the console text. Other tests cover RollingLog's level filter, line
 * cleaning and rollover.
 */
namespace ValvoDex.Fallout4.Tests;

/// <summary>
/// The typed commands and the rolling log, as Program joins them.
/// </summary>
public sealed class ProgramTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"valvodex-{Guid.NewGuid():N}.log");

    public void Dispose()
    {
        File.Delete(_path);
        // The rollover test leaves a .1 file beside the log, so both files are removed.
        File.Delete(_path + ".1");
    }

    private string RunCommands(string input, params string[] ini)
    {
        var log = new RollingLog(_path, LogLevel.Info);
        var queue = new DropQueue(log.Write, new EventWaitHandle(false, EventResetMode.AutoReset));
        var output = new StringWriter();
        // Console input and output are swapped out so the commands can be scripted and the replies
        // read back.
        Console.SetIn(new StringReader(input));
        Console.SetOut(output);
        Program.ReadCommands(BridgeConfig.Parse(ini), queue, log, new CancellationTokenSource());
        // Neither script leaves a parcel behind: panic clears the test parcel, and the disabled
        // config never queues one.
        Assert.Null(queue.Claim());
        return output.ToString();
    }

    [Fact]
    public void ReadCommands_QueuesTestParcel_PanicClearsIt_OtherTextGetsHelp()
    {
        // PANIC in capitals still clears the queue, and hello gets the help line on the console.
        var output = RunCommands("test\nPANIC\nhello\n");
        var logged = File.ReadAllText(_path);
        Assert.Contains("Test action queued.", logged);
        Assert.Contains("Action for local test (Rose): cancelled by panic.", logged);
        Assert.Contains("panic: cleared 1 queued parcel(s).", logged);
        Assert.Contains("Type test for one parcel or panic to clear the queue.", output);
    }

    [Fact]
    public void ReadCommands_Disabled_IgnoresTest()
    {
        RunCommands("test\n", "enabled=false");
        Assert.Contains("Test action ignored: disabled in ValvoDex.ini.", File.ReadAllText(_path));
    }

    [Fact]
    public void RollingLog_WritesLine_SkipsDebugAtInfo_AndSpacesControlCharacters()
    {
        var log = new RollingLog(_path, LogLevel.Info);
        log.Write(LogLevel.Info, "kept\r\nline\tend");
        log.Write(LogLevel.Debug, "skipped");
        var logged = File.ReadAllText(_path);
        // The carriage return and line feed become two spaces and the tab becomes one, so each
        // entry stays on one line.
        Assert.Contains("[Info] kept  line end" + Environment.NewLine, logged);
        Assert.DoesNotContain("skipped", logged);
    }

    [Fact]
    public void RollingLog_LinePastOneMiB_MovesFileToDotOne()
    {
        // The file starts 10 bytes short of 1 MiB, so the next entry, which is longer than 10
        // bytes, would push it past the limit.
        File.WriteAllText(_path, new string('x', 1024 * 1024 - 10));
        new RollingLog(_path, LogLevel.Info).Write(LogLevel.Info, "next");
        Assert.Equal(1024 * 1024 - 10, new FileInfo(_path + ".1").Length);
        Assert.DoesNotContain("xx", File.ReadAllText(_path));
        Assert.EndsWith("[Info] next" + Environment.NewLine, File.ReadAllText(_path));
    }
}
