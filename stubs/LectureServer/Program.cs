// The stand-in lecture server. It stands in for the real lecture service, which cannot be had here,
// and does that service's relaying for one room over the wire protocol of DESIGN.md: TCP, one line of
// UTF-8 JSON per message. Standard input stands in for the website's operator.
//
//   dotnet run --project stubs/LectureServer -- PORT ROOM TEACHER_TOKEN STUDENT_TOKEN
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace LansaLin.Stubs;

internal static class Program
{
    private const string Usage = "commands: notice TEXT | mute KEY | unmute KEY | withdraw KEY | close REASON";
    private const string BadHello = "입장 정보가 올바르지 않습니다.";
    private const int TeacherRole = 10;
    private const int StudentRole = 1;

    private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly object Gate = new();

    // Room state, all guarded by Gate.
    private static readonly List<Client> Participants = new();
    private static uint nextKey = 1;
    private static string notice = "";
    private static Client? broadcaster;
    private static string? lastScreen;
    private static string? lastBoard;

    private static string room = "";
    private static string teacherToken = "";
    private static string studentToken = "";

    public static async Task<int> Main(string[] args)
    {
        if (args.Length != 4 || !int.TryParse(args[0], out int port) || port < 0 || port > 65535)
        {
            Console.Error.WriteLine("usage: LectureServer PORT ROOM TEACHER_TOKEN STUDENT_TOKEN");
            return 2;
        }
        (room, teacherToken, studentToken) = (args[1], args[2], args[3]);

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        int actual = ((IPEndPoint)listener.LocalEndpoint).Port;
        string server = $"127.0.0.1:{actual}&room={Uri.EscapeDataString(room)}";
        Console.WriteLine($"teacher: lansalin2027://teach?server={server}&token={Uri.EscapeDataString(teacherToken)}&name={Uri.EscapeDataString("강사")}");
        Console.WriteLine($"student: lansalin2027://join?server={server}&token={Uri.EscapeDataString(studentToken)}&name={Uri.EscapeDataString("학생")}");
        Console.Out.Flush();

        _ = Task.Run(ReadOperator);
        while (true)
        {
            TcpClient tcp = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => Serve(tcp));
        }
    }

    // One connection: the hello, then one reader loop until the connection ends.
    private static async Task Serve(TcpClient tcp)
    {
        tcp.NoDelay = true;
        var client = new Client(tcp);
        Task writing = client.WriteLoop();
        try
        {
            var reader = new StreamReader(tcp.GetStream(), new UTF8Encoding(false));
            JsonObject? hello = Parse(await reader.ReadLineAsync());
            if (!Admit(client, hello))
            {
                client.Close(Message("closed", ("reason", BadHello)));
                await writing;
                return;
            }
            while (await reader.ReadLineAsync() is { } line)
            {
                if (Parse(line) is { } message)
                {
                    lock (Gate) Handle(client, message);
                }
            }
        }
        catch (Exception)
        {
            // A broken connection ends only that client.
        }
        finally
        {
            lock (Gate) Leave(client);
            client.Abort();
        }
    }

    private static bool Admit(Client client, JsonObject? hello)
    {
        if (hello is null || Str(hello, "type") != "hello" || Str(hello, "room") != room)
            return false;
        string role = Str(hello, "role"), token = Str(hello, "token");
        if (!(role == "teacher" && token == teacherToken) && !(role == "student" && token == studentToken))
            return false;
        lock (Gate)
        {
            client.Key = nextKey++;
            client.Name = Str(hello, "name");
            client.IsTeacher = role == "teacher";
            Participants.Add(client);
            client.Send(Message("welcome", ("self", client.Key)));
            Publish();
            SendAll(Chat(0, "", "@joined:" + client.Name));
        }
        return true;
    }

    private static void Leave(Client client)
    {
        if (!Participants.Remove(client))
            return;
        if (client.Accepted)
            SendAll(Message("caster-reset", ("caster", client.Key)), client);
        if (broadcaster == client)
            broadcaster = null;
        SendAll(Chat(0, "", "@left:" + client.Name));
        Publish();
    }

    // One message from an admitted client; called under Gate.
    private static void Handle(Client from, JsonObject m)
    {
        switch (Str(m, "type"))
        {
            case "chat" when from.CanChat:
                SendAll(Chat(from.Key, from.Name, Str(m, "text")));
                break;
            case "manage" when from.IsTeacher:
                Client? student = Participants.Find(p => !p.IsTeacher && p.Key == Num(m, "key"));
                string action = Str(m, "action");
                if (student is null || (action != "invite" && action != "revoke"))
                    break;
                SetVoice(student, invited: action == "invite");
                Publish();
                break;
            case "voice-accept" when !from.IsTeacher:
                if (!from.Invited || Num(m, "generation") != from.Generation)
                    break;
                from.Invited = false;
                from.Accepted = true;
                from.Slot = 1;
                while (Participants.Any(p => p != from && p.Accepted && p.Slot == from.Slot))
                    from.Slot++;
                from.Send(Voice(from));
                Publish();
                break;
            case "voice-stop" when !from.IsTeacher:
                if (!from.Invited && !from.Accepted)
                    break;
                SetVoice(from, invited: false);
                Publish();
                break;
            case "mic" when !from.IsTeacher:
                if (from.Accepted && Num(m, "generation") == from.Generation)
                    SendAll(Message("audio", ("caster", from.Key), ("data", m["data"]?.DeepClone())), from);
                break;
            case "audio" when from.IsTeacher:
                if (broadcaster == from)
                    SendAll(Message("audio", ("caster", from.Key), ("data", m["data"]?.DeepClone())), from);
                break;
            case "screen" when from.IsTeacher:
                bool changed = broadcaster is null;
                broadcaster = from;
                lastScreen = Message("screen", ("width", Num(m, "width")), ("height", Num(m, "height")),
                    ("image", m["image"]?.DeepClone()));
                if (changed)
                    Publish();
                SendStudents(lastScreen);
                break;
            case "screen-stop" when from.IsTeacher:
                if (broadcaster is null)
                    break;
                broadcaster = null;
                Publish();
                break;
            case "board" when from.IsTeacher:
                lastBoard = Message("board", ("shapes", m["shapes"]?.DeepClone()));
                SendStudents(lastBoard);
                break;
            case "refresh" when !from.IsTeacher:
                if (lastScreen is not null)
                    from.Send(lastScreen);
                if (lastBoard is not null)
                    from.Send(lastBoard);
                from.Send(State(from));
                break;
        }
    }

    // Invite (invited: true) or revoke / stop (invited: false); a caster's sound ends at everyone else.
    private static void SetVoice(Client student, bool invited)
    {
        bool wasCaster = student.Accepted;
        student.Generation++;
        student.Invited = invited;
        student.Accepted = false;
        student.Slot = 0;
        student.Send(Voice(student));
        if (wasCaster)
            SendAll(Message("caster-reset", ("caster", student.Key)), student);
    }

    // The operator's commands, one a line; the end of standard input leaves the server running.
    private static void ReadOperator()
    {
        while (Console.In.ReadLine() is { } line)
        {
            line = line.TrimEnd('\r');
            int space = line.IndexOf(' ');
            string command = space < 0 ? line : line[..space];
            string rest = space < 0 ? "" : line[(space + 1)..];
            uint.TryParse(rest.Trim(), out uint key);
            lock (Gate)
            {
                Client? target = Participants.Find(p => p.Key == key);
                switch (command)
                {
                    case "notice":
                        notice = rest;
                        Publish();
                        break;
                    case "mute" or "unmute" when target is not null:
                        target.CanChat = command == "unmute";
                        Publish();
                        break;
                    case "withdraw" when key != 0:
                        SendAll(Message("chat-remove", ("sender", key)));
                        break;
                    case "close":
                        string closed = Message("closed", ("reason", rest));
                        foreach (Client p in Participants.ToList())
                            p.Close(closed);
                        break;
                    default:
                        Console.WriteLine(Usage);
                        Console.Out.Flush();
                        break;
                }
            }
        }
    }

    // Everyone's view follows every change: room to teachers, state to students.
    private static void Publish()
    {
        string? roomLine = null;
        foreach (Client p in Participants)
            p.Send(p.IsTeacher ? roomLine ??= RoomMessage() : State(p));
    }

    private static string RoomMessage()
    {
        var list = new JsonArray();
        foreach (Client p in Participants)
            list.Add(new JsonObject
            {
                ["key"] = p.Key,
                ["name"] = p.Name,
                ["role"] = p.IsTeacher ? TeacherRole : StudentRole,
                ["canChat"] = p.CanChat,
                ["canInvite"] = !p.IsTeacher,
            });
        var casters = new JsonArray();
        foreach (Client p in Participants.Where(p => p.Accepted))
            casters.Add(p.Key);
        return Message("room", ("participants", list), ("casters", casters), ("notice", notice));
    }

    private static string State(Client student)
    {
        var list = new JsonArray();
        foreach (Client p in Participants)
            list.Add(new JsonObject { ["key"] = p.Key, ["name"] = p.Name });
        return Message("state", ("ready", broadcaster is not null), ("canChat", student.CanChat),
            ("notice", notice), ("participants", list));
    }

    private static string Voice(Client s) => Message("voice", ("invited", s.Invited), ("accepted", s.Accepted),
        ("generation", s.Generation), ("slot", s.Slot));

    private static string Chat(uint sender, string name, string text) =>
        Message("chat", ("sender", sender), ("name", name), ("text", text));

    private static void SendAll(string line, Client? except = null)
    {
        foreach (Client p in Participants)
            if (p != except)
                p.Send(line);
    }

    private static void SendStudents(string line)
    {
        foreach (Client p in Participants)
            if (!p.IsTeacher)
                p.Send(line);
    }

    private static string Message(string type, params (string Name, JsonNode? Value)[] fields)
    {
        var o = new JsonObject { ["type"] = type };
        foreach (var (name, value) in fields)
            o[name] = value;
        return o.ToJsonString(Json);
    }

    private static JsonObject? Parse(string? line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return null;
        try
        {
            return JsonNode.Parse(line) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string Str(JsonObject m, string name) =>
        m[name] is JsonValue v && v.TryGetValue(out string? s) ? s : "";

    private static long Num(JsonObject m, string name) =>
        m[name] is JsonValue v && v.TryGetValue(out long n) ? n : -1;
}

// One connection: its participant state (guarded by Program's lock) and one writer task fed by a queue.
internal sealed class Client(TcpClient tcp)
{
    private const int QueueLimit = 256;
    private readonly Channel<string> outbox = Channel.CreateBounded<string>(
        new BoundedChannelOptions(QueueLimit) { SingleReader = true });
    private volatile bool closing;

    public uint Key;
    public string Name = "";
    public bool IsTeacher;
    public bool CanChat = true;
    public bool Invited;
    public bool Accepted;
    public int Generation;
    public int Slot;

    // Queues one line; a client that falls this far behind is dropped rather than waited for.
    public void Send(string line)
    {
        if (!closing && !outbox.Writer.TryWrite(line))
            Abort();
    }

    // Sends a last line, then closes once it is written.
    public void Close(string line)
    {
        Send(line);
        closing = true;
        outbox.Writer.TryComplete();
    }

    public void Abort()
    {
        closing = true;
        outbox.Writer.TryComplete();
        tcp.Dispose();
    }

    public async Task WriteLoop()
    {
        try
        {
            var writer = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false)) { NewLine = "\n" };
            while (await outbox.Reader.WaitToReadAsync())
            {
                while (outbox.Reader.TryRead(out string? line))
                    await writer.WriteLineAsync(line);
                await writer.FlushAsync();
            }
        }
        catch (Exception)
        {
            // The reader loop notices the broken connection and removes the client.
        }
        try
        {
            tcp.Client.Shutdown(SocketShutdown.Send);
        }
        catch (Exception)
        {
            // Already closed.
        }
        tcp.Dispose();
    }
}
