// Stand-in for TikFinity's WebSocket gift feed, which can't be had here. It serves
// ws://localhost:21213/ (the companion's default websocket_url) and sends each line typed on
// standard input, as one text message, to every connected client.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;

var clients = new ConcurrentDictionary<WebSocket, bool>();
using var listener = new HttpListener();
listener.Prefixes.Add("http://localhost:21213/");
listener.Start();
Console.WriteLine("TikFinity stand-in on ws://localhost:21213/. Each line typed is sent to every client.");
_ = Task.Run(async () =>
{
    while (true)
    {
        var socket = (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
        clients[socket] = true;
        Console.WriteLine("Client connected.");
    }
});
while (Console.ReadLine() is { } line)
{
    var bytes = Encoding.UTF8.GetBytes(line);
    foreach (var socket in clients.Keys)
    {
        try { await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        // A client that has gone is dropped at the first send that fails.
        catch (WebSocketException) { clients.TryRemove(socket, out _); }
    }
}
