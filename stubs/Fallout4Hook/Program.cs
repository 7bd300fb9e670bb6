// Stand-in for the hook inside Fallout 4, which can't be had here: the client that the
// companion's DropPipe serves. Like the companion it is a Windows program; start it after the
// companion, which creates the claim event. It ends when the pipe closes.
using System.IO.Pipes;

[assembly: System.Runtime.Versioning.SupportedOSPlatform("windows")]

using var claim = EventWaitHandle.OpenExisting(@"Local\ValvoDex.Fallout4.SupplyDrop.Claim.v1");
using var pipe = new NamedPipeClientStream(".", "ValvoDex.Fallout4.SupplyDrop.v1", PipeDirection.InOut, PipeOptions.CurrentUserOnly);
pipe.Connect(10_000);
Console.WriteLine("Connected to the companion.");
try
{
    while (true)
    {
        pipe.WriteByte((byte)'P');
        var answer = pipe.ReadByte();
        if (answer < 0) break;
        Console.WriteLine($"Poll answer: {answer}");
        if (answer == 1)
        {
            // As the game placing the parcel; a panic or shutdown meanwhile takes the signal.
            Thread.Sleep(2000);
            var result = claim.WaitOne(0) ? 'S' : 'F';
            pipe.WriteByte((byte)result);
            Console.WriteLine($"Answered {result}.");
        }
        Thread.Sleep(1000);
    }
}
catch (IOException) { }
Console.WriteLine("Pipe closed.");
