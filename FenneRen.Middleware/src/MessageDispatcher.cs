using System.Text.Json.Nodes;
using FenneRen.Middleware.Protocol;

namespace FenneRen.Middleware;

/// <summary>
/// Signs and sends the launcher's events to every authenticated game session, and handles what the
/// sessions send back. Events a game must execute stay in a journal under
/// journalRoot/deliveryScope until a session reports event_received; the journal outlives the
/// session, so an earlier session's undelivered events are sent again to the next one.
/// </summary>
public sealed class MessageDispatcher : IDisposable
{
    // The same set the bridge keeps until the game acknowledges it.
    private static readonly HashSet<string> Journaled =
        new() { EventName.Gift, EventName.PresetEffect, EventName.Command, EventName.GameEvent };

    private readonly string _secret;
    private readonly string _journalDir;
    private readonly Action<Exception> _onJournalError;
    private readonly List<(string Id, string File, string Frame)> _journal = new();
    private readonly List<GameSession> _sessions = new();
    private long _nextSequence;
    private bool _disposed;

    public MessageDispatcher(string sessionSecret, string deliveryScope, Action<Exception> onJournalError, string journalRoot)
    {
        _secret = sessionSecret;
        _onJournalError = onJournalError;
        _journalDir = Path.Combine(journalRoot, deliveryScope);
        try
        {
            Directory.CreateDirectory(_journalDir);
            // File names are zero-padded sequence numbers, so name order is broadcast order.
            foreach (var file in Directory.GetFiles(_journalDir, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                try
                {
                    var frame = File.ReadAllText(file);
                    _journal.Add(((string)JsonNode.Parse(frame)!["event_id"]!, file, frame));
                    _nextSequence = Math.Max(_nextSequence, long.Parse(Path.GetFileNameWithoutExtension(file)));
                }
                catch (Exception ex) { onJournalError(ex); }
            }
        }
        catch (Exception ex) { onJournalError(ex); }
    }

    public event Action<string, string, string?>? ExecutionReported;
    public event Action<GameSession>? SessionRegistered;
    public event Action<GameSession>? SessionUnregistered;

    public int PendingCount { get { lock (_journal) return _journal.Count; } }

    public int SessionCount { get { lock (_sessions) return _sessions.Count; } }

    /// <summary>
    /// Returns how many sessions the event was written to; with none it stays in the journal
    /// (if journaled) and 0 is returned.
    /// </summary>
    public async Task<int> BroadcastAsync(string eventName, Dictionary<string, string> data)
    {
        if (_disposed) return 0;
        var frame = OutboundMessage.Event(eventName, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), _secret, data);
        if (Journaled.Contains(eventName)) Journal(frame);
        GameSession[] sessions;
        lock (_sessions) sessions = _sessions.ToArray();
        var sent = 0;
        foreach (var session in sessions)
        {
            try
            {
                await session.SendAsync(frame).ConfigureAwait(false);
                sent++;
            }
            catch { }
        }
        return sent;
    }

    public Task<int> BroadcastCommandAsync(string action) =>
        BroadcastAsync(EventName.Command, new Dictionary<string, string> { ["action"] = action });

    /// <summary>
    /// Called once the handshake ack is sent: the session starts receiving broadcasts and gets the
    /// journal first, signed again with this session's secret.
    /// </summary>
    internal async Task RegisterAsync(GameSession session)
    {
        session.State = SessionState.Authenticated;
        lock (_sessions) _sessions.Add(session);
        SessionRegistered?.Invoke(session);
        string[] pending;
        lock (_journal) pending = _journal.Select(entry => entry.Frame).ToArray();
        foreach (var frame in pending)
        {
            var node = JsonNode.Parse(frame)!;
            node["sig"] = OutboundMessage.ComputeHmac(_secret, (string)node["event"]!, (long)node["ts"]!);
            await session.SendAsync(node.ToJsonString()).ConfigureAwait(false);
        }
    }

    internal void Unregister(GameSession session)
    {
        lock (_sessions) _sessions.Remove(session);
        session.State = SessionState.Closed;
        SessionUnregistered?.Invoke(session);
    }

    internal async Task HandleAsync(GameSession session, InboundMessage message)
    {
        switch (message.Type)
        {
            case MsgType.EventReceived:
                Acknowledge(message.EventId);
                break;
            // Every receipt is acknowledged, known or not, or the client keeps resending it.
            case MsgType.GameExecution or MsgType.Status:
                ExecutionReported?.Invoke(message.EventId, message.State, message.Info);
                await session.SendAsync(OutboundMessage.GameExecutionAck(message.EventId)).ConfigureAwait(false);
                break;
            case MsgType.Ping:
                await session.SendAsync(OutboundMessage.Pong()).ConfigureAwait(false);
                break;
        }
    }

    private void Journal(string frame)
    {
        var id = (string)JsonNode.Parse(frame)!["event_id"]!;
        lock (_journal)
        {
            if (_journal.Any(entry => entry.Id == id)) return;
            try
            {
                var file = Path.Combine(_journalDir, (++_nextSequence).ToString("D19") + ".json");
                File.WriteAllText(file + ".tmp", frame);
                File.Move(file + ".tmp", file);
                _journal.Add((id, file, frame));
            }
            catch (Exception ex) { _onJournalError(ex); }
        }
    }

    private void Acknowledge(string eventId)
    {
        lock (_journal)
        {
            foreach (var entry in _journal.Where(entry => entry.Id == eventId).ToArray())
            {
                try
                {
                    File.Delete(entry.File);
                    _journal.Remove(entry);
                }
                catch (Exception ex) { _onJournalError(ex); }
            }
        }
    }

    /// <summary>
    /// Later broadcasts are dropped; the journal stays on disk for the next dispatcher of the scope.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        lock (_sessions) _sessions.Clear();
    }
}
