// Stand-in for the Twitch chat server (IRC, irc.twitch.tv:6667) that Twitch Plays joins: a TCP server on
// 127.0.0.1 that takes the client's PASS (not checked), NICK and JOIN, answers PING with PONG and sends a
// PING of its own every 60 s. Each line typed on its console as "name: text" goes to every client, in the
// first channel it joined, as a PRIVMSG from that name. The client's own lines are printed.
// Usage: TwitchChat [--port 6667]
using System.Net;
using System.Net.Sockets;
using System.Text;

int port = 6667;
for (int i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[++i]);
}

var clients = new List<ChatClient>();
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Chat server on 127.0.0.1:{port}; type \"name: text\" to say it in the joined channel");
_ = Task.Run(async () =>
{
    while (true)
    {
        var client = new ChatClient(await listener.AcceptTcpClientAsync());
        lock (clients) clients.Add(client);
        _ = Task.Run(() => { client.Serve(); lock (clients) clients.Remove(client); });
    }
});
_ = Task.Run(async () =>
{
    while (true)
    {
        await Task.Delay(TimeSpan.FromSeconds(60));
        foreach (var client in Joined()) client.Send("PING :tmi.twitch.tv");
    }
});

string line;
while ((line = Console.ReadLine()) != null)
{
    int colon = line.IndexOf(':');
    string name = colon > 0 ? line[..colon].Trim() : "";
    if (name.Length == 0 || name.Contains(' '))
    {
        Console.WriteLine("type \"name: text\"");
        continue;
    }
    string text = line[(colon + 1)..].Trim();
    foreach (var client in Joined()) client.Send($":{name}!{name}@{name}.tmi.twitch.tv PRIVMSG #{client.Channel} :{text}");
}
// Without a console (end of input) it goes on serving until it is stopped.
await Task.Delay(Timeout.Infinite);

List<ChatClient> Joined()
{
    lock (clients) return clients.Where(c => c.Channel != null).ToList();
}

class ChatClient
{
    readonly TcpClient tcp;
    readonly StreamWriter writer;
    string nick = "*";
    public string Channel;

    public ChatClient(TcpClient tcp)
    {
        this.tcp = tcp;
        writer = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
    }

    public void Send(string line)
    {
        try
        {
            lock (writer) writer.WriteLine(line);
            Console.WriteLine($"-> {nick}: {line}");
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException)
        {
            tcp.Close();
        }
    }

    // Reads the client's lines until it hangs up.
    public void Serve()
    {
        var reader = new StreamReader(tcp.GetStream(), new UTF8Encoding(false));
        try
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] words = line.Split(' ', 2);
                string rest = words.Length > 1 ? words[1] : "";
                Console.WriteLine($"<- {nick}: {(words[0] == "PASS" ? "PASS ..." : line)}");
                switch (words[0])
                {
                    case "NICK":
                        nick = rest.Trim();
                        foreach (var (code, text) in new[] { ("001", "Welcome, GLHF!"), ("002", "Your host is tmi.twitch.tv"), ("003", "-"), ("004", "-"), ("375", "-"), ("372", "-"), ("376", ">") })
                            Send($":tmi.twitch.tv {code} {nick} :{text}");
                        break;
                    case "JOIN":
                        foreach (var channel in rest.Trim().Split(',').Select(c => c.TrimStart('#')))
                        {
                            Channel ??= channel;
                            Send($":{nick}!{nick}@{nick}.tmi.twitch.tv JOIN #{channel}");
                            Send($":{nick}.tmi.twitch.tv 353 {nick} = #{channel} :{nick}");
                            Send($":{nick}.tmi.twitch.tv 366 {nick} #{channel} :End of /NAMES list");
                        }
                        break;
                    case "PING":
                        Send("PONG " + rest);
                        break;
                }
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException)
        {
        }
        Console.WriteLine($"{nick} left");
        tcp.Close();
    }
}
