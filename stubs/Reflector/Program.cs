// Stand-in for the reflector server that the radio client talks to; not the real server.
// UDP: LOGIN answered by ACK (or REFU), PING to each client, PONG records the room, DPCM, PMSG
// and PGPS relayed to the other clients in the same room, LOGOUT. HTTP: /api/rooms3.json,
// /api/rooms.json and /masters.json from the given files. Binds 127.0.0.1 only.
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

// Parses the arguments as name–value pairs, where an unknown name or a missing value prints the
// usage and exits with 2. It reads the rooms and masters files once, then runs the UDP receive
// loop and the HTTP accept loop side by side. These run until SIGINT, SIGTERM or the --seconds
// delay completes the stop task, and the program then returns 0. Each datagram goes through
// Handle, which keys clients by sender endpoint; that table is shared with the ping timer, and
// every access locks it. Relaying matches a packet's room field against the room each client last
// reported in PONG.
var opt = new Dictionary<string, string>();
for (int i = 0; i < args.Length; i += 2)
{
    string[] known = { "--udp", "--http", "--rooms", "--masters", "--ping", "--refuse", "--seconds" };
    if (!known.Contains(args[i]) || i + 1 >= args.Length)
    {
        Console.Error.WriteLine("usage: Reflector [--udp 6667] [--http 80] [--rooms FILE] [--masters FILE] [--ping 5] [--refuse CALL] [--seconds N]");
        return 2;
    }
    opt[args[i]] = args[i + 1];
}
string Opt(string name, string def) => opt.TryGetValue(name, out var v) ? v : def;

int udpPort = int.Parse(Opt("--udp", "6667"));
int httpPort = int.Parse(Opt("--http", "80"));
string roomsFile = Opt("--rooms", Path.Combine(AppContext.BaseDirectory, "rooms.json"));
string mastersFile = Opt("--masters", Path.Combine(AppContext.BaseDirectory, "masters.json"));
int pingSeconds = int.Parse(Opt("--ping", "5"));
string refuse = Opt("--refuse", "");

string rooms3 = File.ReadAllText(roomsFile);
string masters = File.ReadAllText(mastersFile);
string roomNames = JsonSerializer.Serialize(JsonDocument.Parse(rooms3).RootElement.EnumerateArray()
    .Select(r => r.GetProperty("room").GetString()));

void Log(string text) => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + text);
string Field(string text, int start, int length) =>
    text.Length <= start ? "" : text.Substring(start, Math.Min(length, text.Length - start)).Trim(' ', '\0');

var clients = new Dictionary<IPEndPoint, Client>();
var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort));
var tcp = new TcpListener(IPAddress.Loopback, httpPort);
tcp.Start();

void Send(byte[] data, IPEndPoint to)
{
    try
    {
        udp.Send(data, data.Length, to);
    }
    catch (SocketException e)
    {
        Log($"send to {to} failed: {e.Message}");
    }
}

void Handle(byte[] data, IPEndPoint from)
{
    string text = Encoding.ASCII.GetString(data);
    Client? me;
    lock (clients)
    {
        clients.TryGetValue(from, out me);
    }
    string who = me?.Call ?? from.ToString();
    if (text.StartsWith("LOGIN"))
    {
        string call = text.Substring(5).Trim();
        bool refused = call == refuse;
        if (!refused)
        {
            lock (clients)
            {
                // A client that logs in again gets a new socket; drop its old endpoint.
                foreach (var old in clients.Where(c => c.Value.Call == call).ToList())
                {
                    clients.Remove(old.Key);
                }
                clients[from] = new Client(call);
            }
        }
        Send(Encoding.ASCII.GetBytes(refused ? "REFU" : "ACK"), from);
        Log($"LOGIN from {call} at {from}: {(refused ? "REFU" : "ACK")}");
    }
    else if (text.StartsWith("INFO"))
    {
        Log($"INFO from {who}: {string.Join(' ', text.Substring(4).Split(' ', StringSplitOptions.RemoveEmptyEntries))}");
    }
    else if (text.StartsWith("PONG") && me != null)
    {
        me.Room = Field(text, 12, 8);
        Log($"PONG {me.Call} room {me.Room}");
    }
    else if (text.StartsWith("LOGOUT"))
    {
        lock (clients)
        {
            clients.Remove(from);
        }
        Log($"LOGOUT {who}");
    }
    else if ((text.StartsWith("DPCM") || text.StartsWith("PMSG") || text.StartsWith("PGPS")) && me != null)
    {
        string kind = text.Substring(0, 4);
        string room = Field(text, kind == "DPCM" ? 12 : 4, 8);
        List<IPEndPoint> others;
        lock (clients)
        {
            others = clients.Where(c => !c.Key.Equals(from) && c.Value.Room == room).Select(c => c.Key).ToList();
        }
        foreach (var to in others)
        {
            Send(data, to);
        }
        Log($"relay {kind} ({data.Length} bytes) from {me.Call} room {room} to {others.Count} clients");
    }
    else
    {
        Log($"ignored {data.Length} bytes from {who}: {Field(text, 0, 6)}");
    }
}

async Task UdpLoop()
{
    while (true)
    {
        try
        {
            var r = await udp.ReceiveAsync();
            Handle(r.Buffer, r.RemoteEndPoint);
        }
        catch (SocketException)
        {
        }
    }
}

async Task Serve(TcpClient conn)
{
    using (conn)
    {
        var stream = conn.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII);
        string[] request = ((await reader.ReadLineAsync()) ?? "").Split(' ');
        while (!string.IsNullOrEmpty(await reader.ReadLineAsync()))
        {
        }
        string path = request.Length > 1 ? request[1].Split('?')[0] : "";
        string? body = request[0] != "GET" ? null : path switch
        {
            "/api/rooms3.json" => rooms3,
            "/api/rooms.json" => roomNames,
            "/masters.json" => masters,
            _ => null
        };
        byte[] content = Encoding.UTF8.GetBytes(body ?? "Not found\n");
        string head = $"HTTP/1.1 {(body == null ? "404 Not Found" : "200 OK")}\r\n"
            + $"Content-Type: {(body == null ? "text/plain" : "application/json")}; charset=utf-8\r\n"
            + $"Content-Length: {content.Length}\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        await stream.WriteAsync(content);
        Log($"HTTP {request[0]} {path} {(body == null ? 404 : 200)}");
    }
}

async Task HttpLoop()
{
    while (true)
    {
        var conn = await tcp.AcceptTcpClientAsync();
        _ = Serve(conn).ContinueWith(t => Log($"HTTP failed: {t.Exception?.InnerException?.Message}"),
            TaskContinuationOptions.OnlyOnFaulted);
    }
}

using var pinger = new Timer(_ =>
{
    List<IPEndPoint> all;
    lock (clients)
    {
        all = clients.Keys.ToList();
    }
    foreach (var to in all)
    {
        Send(Encoding.ASCII.GetBytes("PING"), to);
    }
}, null, TimeSpan.FromSeconds(pingSeconds), TimeSpan.FromSeconds(pingSeconds));

var stop = new TaskCompletionSource();
using var onInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.TrySetResult(); });
using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
if (opt.ContainsKey("--seconds"))
{
    _ = Task.Delay(TimeSpan.FromSeconds(int.Parse(opt["--seconds"]))).ContinueWith(_ => stop.TrySetResult());
}

_ = UdpLoop();
_ = HttpLoop();
Log($"reflector stand-in: UDP 127.0.0.1:{udpPort}, HTTP 127.0.0.1:{httpPort}, rooms {roomsFile}, "
    + $"masters {mastersFile}, PING every {pingSeconds} s{(refuse == "" ? "" : ", refusing " + refuse)}");
await stop.Task;
Log("stopped");
return 0;

class Client(string call)
{
    public string Call { get; } = call;
    public string Room { get; set; } = "";
}
