// Stand-in for the CALRIVIO relay server and the technician at its far end, so that the client can be
// tried on one machine. Not the product: it speaks the relay protocol of shared/design.md, no more.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using RemoteSupport.Client;

var listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 5050);
listener.Start();
Console.WriteLine($"Relay on {listener.LocalEndpoint}; commands in README.md");
var codes = new ConcurrentDictionary<StreamWriter, string>(); // each client's last registered code
StreamWriter? session = null; // the client that approved

_ = Task.Run(async () =>
{
    while (true)
        _ = Serve(await listener.AcceptTcpClientAsync());
});

while (Console.ReadLine() is { } line)
{
    // The code may be typed as shown, "482 913 075"
    var request = Regex.Match(line, @"^request ([\d ]+) (\S+) (.*)");
    if (request.Success)
    {
        var code = request.Groups[1].Value.Replace(" ", "");
        var client = codes.FirstOrDefault(c => c.Value == code).Key;
        if (client == null)
            Console.WriteLine($"No client holds code {code}.");
        else
            Send(client, new { type = "request", technician = request.Groups[2].Value, reason = request.Groups[3].Value });
    }
    else if (session == null)
        Console.WriteLine("No session.");
    else if (line == "end")
    {
        Send(session, new { type = "end" });
        session = null;
    }
    else
        Send(session, new { type = "chat", text = ChatCipher.Encrypt(line, codes[session]) });
}

void Send(StreamWriter client, object message) => client.WriteLine(JsonSerializer.Serialize(message));

async Task Serve(TcpClient tcp)
{
    var client = new StreamWriter(tcp.GetStream()) { AutoFlush = true };
    var reader = new StreamReader(tcp.GetStream());
    try
    {
        while (await reader.ReadLineAsync() is { } line)
        {
            var message = JsonNode.Parse(line)!;
            var type = (string?)message["type"];
            if (type == "register")
                codes[client] = (string)message["code"]!;
            session = type == "approve" ? client : type == "end" ? null : session;
            Console.WriteLine(type switch
            {
                "register" => $"Client registered code {codes[client]}",
                "approve" => $"Approved: {string.Join(", ", message.AsObject().Skip(1))}",
                "chat" => $"User: {ChatCipher.Decrypt((string)message["text"]!, codes[client])}",
                "deny" => "The user denied the request.",
                _ => "The user ended the session.",
            });
        }
    }
    catch (IOException)
    {
    }
    codes.TryRemove(client, out _);
    if (session == client)
        session = null;
    Console.WriteLine("A client disconnected.");
}
