// Stand-in for the game's chat server: on one address it answers the status call
// (?call=allserverstatus: the server and its rooms, as ChatHandler.HandleServerStatus reads them) and
// holds the chat web socket at /websocket/, speaking the messages of ChatServerRequests and
// WebSocketMessage (validateuser, join, getrooms, chat, mutelist, report, keepalive). A reply carries
// the request's message_id; the pushes (chat, join, leave) carry none. Mute lists are kept per user.
// Usage: ChatServer [--port 5090]
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

int port = 5090;
for (int i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[++i]);
}

var chat = new ChatServer();
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Chat server on 127.0.0.1:{port} (status ?call=allserverstatus, web socket /websocket/)");
while (true)
{
    var ctx = await listener.GetContextAsync();
    if (ctx.Request.IsWebSocketRequest && ctx.Request.Url.AbsolutePath == "/websocket/")
        _ = Task.Run(async () => chat.Serve((await ctx.AcceptWebSocketAsync(null)).WebSocket));
    else
    {
        var reply = ctx.Request.QueryString["call"] == "allserverstatus" ? chat.Status()
            : new JsonObject { ["success"] = false, ["failure_reason"] = "Unknown call " + ctx.Request.QueryString["call"] };
        byte[] body = Encoding.UTF8.GetBytes(reply.ToJsonString());
        ctx.Response.ContentType = "application/json";
        ctx.Response.OutputStream.Write(body);
        ctx.Response.Close();
    }
}

class ChatServer
{
    // The server's id in the game server's chat_server_list, and its rooms: room 1 (the one
    // validation asks for) in two instances.
    const int ServerID = 1, MaxUsers = 50;
    static readonly (int room, int instance, string name)[] Rooms = { (1, 1, "Tavern"), (1, 2, "Tavern (quiet)") };

    class Client
    {
        public WebSocket Socket;
        public int UserID = -1, Room, Instance;
        public string Name, Color;
    }

    readonly List<Client> clients = new();
    readonly Dictionary<int, HashSet<int>> muteLists = new();
    readonly object gate = new();

    public JsonObject Status()
    {
        lock (gate)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} allserverstatus -> {clients.Count(c => c.UserID > 0)} users");
            return new JsonObject
            {
                ["success"] = true,
                ["server_statuses"] = new JsonArray(new JsonObject
                {
                    ["server_id"] = ServerID, ["total_connections"] = clients.Count, ["max_connections"] = MaxUsers * Rooms.Length, ["rooms"] = RoomList(),
                }),
            };
        }
    }

    JsonArray RoomList()
    {
        var rooms = new JsonArray();
        foreach (var r in Rooms)
            rooms.Add(new JsonObject
            {
                ["room_id"] = r.room, ["instance_id"] = r.instance, ["name"] = r.name, ["is_instance"] = true, ["can_join"] = true,
                ["max_users"] = MaxUsers, ["connected_users"] = InRoom(r.room, r.instance).Count(),
            });
        return rooms;
    }

    IEnumerable<Client> InRoom(int room, int instance) => clients.Where(c => c.UserID > 0 && c.Room == room && c.Instance == instance);

    public void Serve(WebSocket socket)
    {
        var client = new Client { Socket = socket };
        lock (gate) clients.Add(client);
        var buffer = new byte[8192];
        var text = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = socket.ReceiveAsync(buffer, CancellationToken.None).Result;
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).Wait();
                    break;
                }
                text.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                    continue;
                var message = JsonNode.Parse(Encoding.UTF8.GetString(text.ToArray())).AsObject();
                text.SetLength(0);
                lock (gate) Handle(client, message);
            }
        }
        catch (Exception e) when (e is AggregateException || e is WebSocketException)
        {
        }
        lock (gate)
        {
            clients.Remove(client);
            if (client.UserID > 0)
                Leave(client);
        }
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} closed user={client.UserID}");
    }

    static int Int(JsonObject m, string key) => m[key] == null ? -1 : int.Parse(m[key].ToString());

    void Handle(Client client, JsonObject m)
    {
        string type = (string)m["type"];
        // The header user_id is the sender, except in mutelist, where it names the muted user.
        int userID = Int(m, "user_id");
        var reply = new JsonObject { ["message_id"] = Int(m, "message_id"), ["type"] = type, ["user_id"] = client.UserID };
        string log = "";
        switch (type)
        {
            case "validateuser":
            {
                client.UserID = userID;
                client.Name = "Player " + userID;
                client.Color = "green";
                int room = Int(m, "room_id"), instance = Int(m, "instance_id");
                if (!Rooms.Any(r => r.room == room && r.instance == instance))
                    instance = Rooms.First(r => r.room == room).instance;
                foreach (var field in UserDef(client))
                    reply[field.Key] = field.Value.DeepClone();
                reply["mute_list"] = new JsonArray(MuteList(userID).Select(id => (JsonNode)id).ToArray());
                Enter(client, room, instance, reply);
                log = $"name={client.Name} instance={client.Instance}";
                break;
            }
            case "join":
                Enter(client, Int(m, "room_id"), Int(m, "heavy_instance_id"), reply);
                log = $"room={client.Room} instance={client.Instance}";
                break;
            case "getrooms":
                reply["rooms"] = RoomList();
                Send(client, reply);
                break;
            case "chat":
            {
                var line = UserDef(client);
                line["type"] = "chat";
                line["room_id"] = client.Room;
                line["message"] = (string)m["message"];
                foreach (var other in InRoom(client.Room, client.Instance).ToList())
                    Send(other, line);
                log = $"\"{m["message"]}\" to {InRoom(client.Room, client.Instance).Count()} in instance {client.Instance}";
                break;
            }
            case "mutelist":
            {
                var muted = MuteList(client.UserID);
                if ((string)m["action"] == "add")
                    muted.Add(userID);
                else
                    muted.Remove(userID);
                reply["mute_list"] = new JsonArray(muted.Select(id => (JsonNode)id).ToArray());
                Send(client, reply);
                log = $"{m["action"]} {userID} -> [{string.Join(",", muted)}]";
                break;
            }
            case "report":
                Send(client, reply);
                log = $"other_user_id={m["other_user_id"]} message=\"{m["message"]}\"";
                break;
            case "keepalive":
                Send(client, reply);
                break;
            default:
                reply["failure_reason"] = "Unknown message type " + type;
                Send(client, reply);
                break;
        }
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {type} user={client.UserID} {log}");
    }

    HashSet<int> MuteList(int userID)
    {
        if (!muteLists.ContainsKey(userID))
            muteLists[userID] = new HashSet<int>();
        return muteLists[userID];
    }

    static JsonObject UserDef(Client c) => new() { ["user_id"] = c.UserID, ["name"] = c.Name, ["color"] = c.Color, ["admin_level"] = 0 };

    // The client leaves its room for the given one and has the reply; the others in the new room
    // hear of the newcomer, and the newcomer of each of them.
    void Enter(Client client, int room, int instance, JsonObject reply)
    {
        Leave(client);
        client.Room = room;
        client.Instance = instance;
        reply["room_id"] = room;
        reply["heavy_instance_id"] = instance;
        Send(client, reply);
        foreach (var other in InRoom(client.Room, client.Instance).Where(o => o != client).ToList())
        {
            var joined = UserDef(client);
            joined["type"] = "join";
            Send(other, joined);
            var present = UserDef(other);
            present["type"] = "join";
            Send(client, present);
        }
    }

    void Leave(Client client)
    {
        foreach (var other in InRoom(client.Room, client.Instance).Where(o => o != client).ToList())
            Send(other, new JsonObject { ["type"] = "leave", ["user_id"] = client.UserID });
    }

    static void Send(Client to, JsonObject message)
    {
        try
        {
            to.Socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }
        catch (AggregateException)
        {
        }
    }
}
