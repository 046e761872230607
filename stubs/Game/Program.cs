// Stand-in for a game (a game is another program and can't be had; see README "Stand-ins"). The
// launcher starts it from its package as launch_config.json says (type "native"). It reads the
// session file the launcher writes (%TEMP%/interact_game_session.tmp: pipe_name, secret), connects
// to the launcher's pipe, handshakes with the secret, logs each event it receives (to the console
// and standin_game.log beside it), answers event_received and, for each effect, a game_execution
// receipt. Frames: 4-byte little-endian length, then UTF-8 JSON. It reconnects when the pipe closes.
// As a server game (--ready-port N after --game-id) it first opens port N, where its players join.
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

var json = new JavaScriptSerializer();
var gameId = args.Length > 1 && args[0] == "--game-id" && int.TryParse(args[1], out var id) ? id : 0;
if (args.Length > 3 && args[2] == "--ready-port" && int.TryParse(args[3], out var readyPort))
{
    var server = new TcpListener(IPAddress.Loopback, readyPort);
    server.Start();
    Task.Run(() => { while (true) server.AcceptTcpClient().Close(); });
}
var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "standin_game.log");
void Log(string line)
{
    line = DateTime.UtcNow.ToString("HH:mm:ss") + " [StandinGame] " + line;
    Console.WriteLine(line);
    try { File.AppendAllText(logPath, line + Environment.NewLine); } catch (IOException) { }
}

while (true)
{
    try
    {
        var session = (Dictionary<string, object>)json.DeserializeObject(
            File.ReadAllText(Path.Combine(Path.GetTempPath(), "interact_game_session.tmp")));
        using var pipe = new NamedPipeClientStream(".", (string)session["pipe_name"], PipeDirection.InOut);
        pipe.Connect(10_000);
        Write(pipe, new { type = "handshake", game_id = gameId, secret = (string)session["secret"], version = "1.1", connection_kind = "StandinGame" });
        var ack = Read(pipe);
        if (ack is null || !"true".Equals(ack.TryGetValue("success", out var ok) ? ok?.ToString() : null, StringComparison.OrdinalIgnoreCase))
        {
            Log("Handshake refused");
            Thread.Sleep(1000);
            continue;
        }
        Log("Connected to the launcher");
        for (var frame = Read(pipe); frame is not null; frame = Read(pipe))
        {
            var type = frame.TryGetValue("type", out var t) ? t as string : null;
            var eventId = frame.TryGetValue("event_id", out var e) ? e as string ?? "" : "";
            if (type == "ping")
                Write(pipe, new { type = "pong" });
            else if (type == "game_execution_ack")
                Log("Receipt acknowledged: " + eventId);
            else if (type == "event")
            {
                var name = frame.TryGetValue("event", out var n) ? n as string : "";
                Log($"Event {name} {eventId}: {json.Serialize(frame.TryGetValue("data", out var d) ? d : null)}");
                if (eventId.Length == 0) continue;
                Write(pipe, new { type = "event_received", event_id = eventId });
                if (name is "preset_effect" or "gift")
                    Write(pipe, new { type = "game_execution", event_id = eventId, status = "executed", detail = "Stand-in game logged the effect" });
            }
        }
        Log("Pipe closed");
    }
    catch (Exception ex) when (ex is IOException or TimeoutException or KeyNotFoundException or InvalidCastException or ArgumentException or InvalidOperationException)
    {
        Log("Not connected: " + ex.Message);
    }
    Thread.Sleep(1000);
}

void Write(Stream stream, object message)
{
    var body = Encoding.UTF8.GetBytes(json.Serialize(message));
    stream.Write(BitConverter.GetBytes(body.Length), 0, 4);
    stream.Write(body, 0, body.Length);
    stream.Flush();
}

Dictionary<string, object>? Read(Stream stream)
{
    var length = BitConverter.ToInt32(ReadExactly(stream, 4) ?? new byte[4], 0);
    var body = length > 0 ? ReadExactly(stream, length) : null;
    return body is null ? null : json.DeserializeObject(Encoding.UTF8.GetString(body)) as Dictionary<string, object>;
}

static byte[]? ReadExactly(Stream stream, int count)
{
    var buffer = new byte[count];
    for (int total = 0, read; total < count; total += read)
        if ((read = stream.Read(buffer, total, count - total)) == 0)
            return null;
    return buffer;
}
