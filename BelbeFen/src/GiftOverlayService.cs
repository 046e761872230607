using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace BelbeFen;

/// <summary>
/// Positional record, so two groups are equal when their Id, Label and Color strings are all equal.
/// </summary>
public sealed record GiftOverlayGroup(
    string Id,
    string Label,
    string Color);

/// <summary>
/// Static helpers that turn loose user input into values that are allowed in overlay query strings
/// and styles.
/// </summary>
public static class GiftOverlayPresentation
{
    /// <summary>Normalize a filter id to lowercase [a-z0-9_-], up to 40 chars; anything else becomes "all".</summary>
    public static string Filter(string? value)
    {
        // A null value becomes an empty string, fails the length check and yields "all". For
        // example, "  Roses " becomes "roses", but "a b" becomes "all" because the space is not in
        // the allowed set.
        var normalized = (value ?? "").Trim().ToLowerInvariant();
        var length = normalized.Length;
        if (length <= 0 || length > 40 || !normalized.All(c =>
                (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-'))
            return "all";
        return normalized;
    }
    /// <summary>Accept only #RRGGBB; anything else yields the fallback.</summary>
    public static string Color(string? value, string fallback = "#65cfff")
    {
        // A null value makes value?.Length null, so the test fails and the fallback is returned.
        // "#1A2b3C" passes because Uri.IsHexDigit accepts both cases, while "#fff" has length 4
        // and falls back.
        return value?.Length == 7 && value[0] == '#' && value.Skip(1).All(Uri.IsHexDigit)
            ? value
            : fallback;
    }
}

/// <summary>
/// Local OBS browser-source server.
/// </summary>
public sealed class GiftOverlayService : IDisposable
{
    /// <summary>
    /// Both embedded scripts are read once, when the type initializes. A missing resource makes
    /// ReadRenderer throw, which fails type initialization. Static initializers run in textual
    /// order, so this field must stay above OverlayHtml; otherwise the placeholder there would be
    /// replaced with nothing.
    /// </summary>
    private static readonly string RendererScript =
        ReadRenderer()
        + "\n" + ReadRenderer("OverlayDragEditor.js");
    /// <summary>
    /// First of the ten consecutive ports (18889 through 18898) that EnsureStarted tries before it
    /// falls back to system-assigned ports.
    /// </summary>
    const int DefaultPort = 18889;
    /// <summary>
    /// Guards starting the listener and every change to the snapshot, revision and event counters.
    /// </summary>
    readonly object _lock = new();
    /// <summary>
    /// The camelCase names must match what the page script reads (revision, lastGiftName,
    /// lastEventId, lastEventUnixMs). Null properties are left out, so a null LastUser produces no
    /// key at all.
    /// </summary>
    readonly JsonSerializerOptions _json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    /// <summary>
    /// Set together with _cts and _port only by a successful TryStart, and cleared by Dispose.
    /// </summary>
    HttpListener? _listener;
    CancellationTokenSource? _cts;
    /// <summary>
    /// Zero means not started or disposed, and the URL properties then return empty strings.
    /// </summary>
    int _port;
    /// <summary>
    /// Bumped by Configure, NotifyGift and Clear, so every served snapshot carries a larger
    /// revision than the one before.
    /// </summary>
    int _revision;
    /// <summary>
    /// Counts gifts only. A repeat of the same gift still gets a new id, which lets the page react
    /// to it.
    /// </summary>
    long _eventId;
    /// <summary>
    /// Holds 0 or 1 and is flipped atomically in Dispose, so disposal runs once.
    /// </summary>
    int _disposed;
    /// <summary>
    /// Always replaced with a new record and never mutated, so a reference taken under the lock can
    /// be serialized after the lock is released.
    /// </summary>
    GiftOverlaySnapshot _snapshot = GiftOverlaySnapshot.Empty;
    /// <summary>
    /// A random 32-hex-digit value per instance; /test compares it ordinally against the token
    /// query parameter.
    /// </summary>
    readonly string _testToken = Guid.NewGuid().ToString("N");

    /// <summary>
    /// False before any start and after Dispose, because the listener is then null.
    /// </summary>
    public bool IsRunning => _listener?.IsListening == true;
    /// <summary>
    /// Bare loopback URL without a query, so the page uses the "all" filter and takes its layout
    /// from the snapshot.
    /// </summary>
    public string OverlayUrl => _port > 0 ? $"http://127.0.0.1:{_port}/overlay" : string.Empty;
    /// <summary>
    /// BuildOverlayQuery always appends live=1, and the page then ignores the rows, font, icon,
    /// gap, opacity and boxes values in the query. Layout comes from the served state instead.
    /// </summary>
    public string GetOverlayUrl(GiftOverlayOptions? options = null, string filter = "all") =>
        _port > 0 ? $"http://127.0.0.1:{_port}/overlay?{BuildOverlayQuery(options, filter)}" : string.Empty;

    /// <summary>
    /// Builds a URL on a website rather than on loopback. A blank base falls back to a built-in
    /// site, and a trailing slash is trimmed. When a public token is given, the caller's options
    /// are replaced by the defaults, and both token (escaped) and source=server are appended.
    /// </summary>
    public string GetBrowserSourceUrl(
        string? websiteBaseUrl,
        GiftOverlayOptions? options = null,
        string filter = "all",
        string? publicToken = null)
    {
        var websiteBase = string.IsNullOrWhiteSpace(websiteBaseUrl)
            ? "https://dramevik.com"
            : websiteBaseUrl.TrimEnd('/');
        var tokenQuery = string.IsNullOrWhiteSpace(publicToken)
            ? ""
            : "&token=" + Uri.EscapeDataString(publicToken);
        var sourceQuery = string.IsNullOrWhiteSpace(publicToken) ? "" : "&source=server";
        var sharedOptions = string.IsNullOrWhiteSpace(publicToken)
            ? options
            : GiftOverlayOptions.Default;
        return $"{websiteBase}/overlay?{BuildOverlayQuery(sharedOptions, filter)}{tokenQuery}{sourceQuery}";
    }

    /// <summary>
    /// Each value is clamped to the range the page also enforces. For example, Rows 30 becomes 12,
    /// FontSize 8 becomes 12, and the filter "Roses!" becomes "all".
    /// </summary>
    private static string BuildOverlayQuery(GiftOverlayOptions? options, string filter)
    {
        options ??= GiftOverlayOptions.Default;
        return
            $"filter={Uri.EscapeDataString(NormalizeFilter(filter))}" +
            $"&rows={Math.Clamp(options.Rows, 1, 12)}" +
            $"&font={Math.Clamp(options.FontSize, 12, 42)}" +
            $"&icon={Math.Clamp(options.IconSize, 18, 80)}" +
            $"&gap={Math.Clamp(options.Gap, 0, 28)}" +
            $"&opacity={Math.Clamp(options.BackgroundOpacity, 0, 95)}" +
            $"&boxes={(options.ShowBoxes ? "1" : "0")}" +
            "&align=center&live=1";
    }

    /// <summary>
    /// Repeat calls return the current URL without opening a second listener, and holding the lock
    /// stops concurrent callers from racing. Ports are tried in this order: the saved port, the ten
    /// default ports, then up to ten system-assigned ports. A disposed instance throws
    /// ObjectDisposedException.
    /// </summary>
    public string EnsureStarted(Action<string>? log = null)
    {
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed != 0, this);
            if (IsRunning) return OverlayUrl;
            // The chosen port is saved here between runs, so the overlay URL stays the same from
            // one run to the next when it can.
            var preference = System.IO.Path.Combine(LauncherDataPaths.RootDirectory, "gift-overlay-port.txt");
            var previousPort = 0;
            // Rewrites the saved port only when it changed. A failed write is only logged, so a
            // listener that is already running is still returned.
            string RememberPort()
            {
                if (_port != previousPort)
                {
                    try
                    {
                        Directory.CreateDirectory(LauncherDataPaths.RootDirectory);
                        File.WriteAllText(preference, _port.ToString(CultureInfo.InvariantCulture));
                    }
                    catch (IOException ex) { log?.Invoke("[Overlay] " + ex.Message); }
                    catch (UnauthorizedAccessException ex) { log?.Invoke("[Overlay] " + ex.Message); }
                }
                return OverlayUrl;
            }
            // A missing file (FileNotFoundException and DirectoryNotFoundException derive from
            // IOException) or unparsable text leaves previousPort at 0, which skips the prepend
            // below.
            try { int.TryParse(File.ReadAllText(preference), out previousPort); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            var candidates = Enumerable.Range(DefaultPort, 10);
            // Only ports from 1024 to 65535 are reused. A saved 18892 gives the order 18892,
            // 18889, 18890, 18891, 18893…; Distinct drops the second 18892.
            if (previousPort is >= 1024 and <= 65535)
                candidates = candidates.Prepend(previousPort).Distinct();
            foreach (var port in candidates)
            {
                if (TryStart(port, log)) return RememberPort();
            }
            // Local port reservations can hold the common range; fall back to an ephemeral one.
            for (var attempt = 0; attempt < 10; attempt++)
            {
                int port;
                // Binding port 0 lets the OS pick a free loopback port, which is read and released
                // before HttpListener claims it. If another process takes the port in between,
                // TryStart fails and the loop tries again.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                try
                {
                    probe.Start();
                    port = ((IPEndPoint)probe.LocalEndpoint).Port;
                }
                finally { probe.Stop(); }
                if (TryStart(port, log)) return RememberPort();
            }
            // Reached only when every candidate and all ten system-assigned attempts failed to
            // start.
            throw new InvalidOperationException("Gift overlay could not open a local listening port.");
        }
    }

    /// <summary>
    /// Runs under _lock from EnsureStarted. The prefix accepts only requests addressed to
    /// 127.0.0.1. A port that fails to start is closed and reported as false, so the caller moves
    /// on to the next candidate.
    /// </summary>
    private bool TryStart(int port, Action<string>? log)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        try { listener.Start(); }
        catch (HttpListenerException ex)
        {
            listener.Close();
            log?.Invoke($"[Overlay] Port {port} unavailable: {ex.Message}");
            return false;
        }

        _listener = listener;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _port = port;
        // The accept loop runs on the thread pool and is stopped through the captured token or by
        // closing the listener.
        _ = Task.Run(() => ServeAsync(listener, token));
        log?.Invoke("[Overlay] Gift overlay listening at " + OverlayUrl);
        return true;
    }

    /// <summary>
    /// Replaces the whole snapshot, including the last-gift fields, and overwrites whatever
    /// Revision the caller set with the next counter value.
    /// </summary>
    public void Configure(GiftOverlaySnapshot snapshot)
    {
        lock (_lock)
        {
            _revision++;
            _snapshot = snapshot with { Revision = _revision };
        }
    }

    /// <summary>
    /// Blank names are ignored. Two identical gifts in a row still get event ids such as 4 and then
    /// 5. The page uses the millisecond timestamp to highlight the gift for about 5.2 seconds.
    /// </summary>
    public void NotifyGift(string giftName, string? user = null)
    {
        if (string.IsNullOrWhiteSpace(giftName)) return;
        lock (_lock)
        {
            _eventId++;
            _revision++;
            _snapshot = _snapshot with
            {
                Revision = _revision,
                LastGiftName = giftName.Trim(),
                LastUser = string.IsNullOrWhiteSpace(user) ? null : user.Trim(),
                LastEventId = _eventId,
                LastEventUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
        }
    }

    static string NormalizeFilter(string? filter)
    {
        return GiftOverlayPresentation.Filter(filter);
    }

    /// <summary>
    /// Revision keeps rising even after the reset so pages notice the change, and _eventId is not
    /// reset, so later gift ids continue from where they were.
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            _revision++;
            _snapshot = GiftOverlaySnapshot.Empty with { Revision = _revision };
        }
    }

    /// <summary>
    /// Ends on cancellation or when GetContextAsync throws, which closing the listener in Dispose
    /// causes. Each request is handed to its own task, so a slow response does not hold up later
    /// accepts.
    /// </summary>
    private async Task ServeAsync(HttpListener listener, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync().ConfigureAwait(false); }
            catch { break; }
            _ = Task.Run(() => HandleRequest(ctx), cancellationToken);
        }
    }

    private void HandleRequest(HttpListenerContext ctx)
    {
        try
        {
            // Trailing slashes and case are removed. "/Overlay/" becomes "/overlay", and "/" trims
            // to an empty string that is restored to "/".
            var path = ctx.Request.Url?.AbsolutePath.TrimEnd('/').ToLowerInvariant() ?? string.Empty;
            if (path.Length == 0) path = "/";
            // These headers are set before routing, so they appear on every response, including
            // 404s and preflights. Allow-Private-Network answers browser preflights from web pages
            // to this loopback address. no-store keeps polled state from being cached.
            ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
            ctx.Response.Headers["Access-Control-Allow-Methods"] = "GET, OPTIONS";
            ctx.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type";
            ctx.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
            ctx.Response.Headers["Cache-Control"] = "no-store";
            // Preflight gets 204 with no body; the finally block still closes the response.
            if (string.Equals(ctx.Request.HttpMethod, "OPTIONS", StringComparison.OrdinalIgnoreCase))
            {
                ctx.Response.StatusCode = 204;
                return;
            }
            if (path is "/" or "/overlay")
            {
                WriteText(ctx, "text/html; charset=utf-8", OverlayHtml);
            }
            else if (path == "/state")
            {
                GiftOverlaySnapshot snapshot;
                // Only the reference is taken under the lock. Serialization happens outside it,
                // which works because snapshots are replaced rather than changed.
                lock (_lock) snapshot = _snapshot;
                WriteText(ctx, "application/json; charset=utf-8",
                    JsonSerializer.Serialize(snapshot, _json));
            }
            else if (path == "/test")
            {
                // A missing token reads as null, fails the comparison and gets 403.
                if (!string.Equals(ctx.Request.QueryString["token"], _testToken, StringComparison.Ordinal))
                {
                    WriteText(ctx, "application/json; charset=utf-8", "{\"ok\":false,\"error\":\"forbidden\"}", 403);
                    return;
                }
                // A missing gift becomes an empty string, which NotifyGift ignores, yet the reply
                // still reports ok.
                var name = ctx.Request.QueryString["gift"] ?? "";
                var user = ctx.Request.QueryString["user"] ?? "Overlay Test";
                NotifyGift(name, user);
                WriteText(ctx, "application/json; charset=utf-8", "{\"ok\":true}");
            }
            else
            {
                // Unknown paths get 404 with an empty body.
                ctx.Response.StatusCode = 404;
            }
        }
        catch
        {
            // Setting the status can throw once headers have been sent, so that failure is
            // swallowed.
            try { ctx.Response.StatusCode = 500; } catch { }
        }
        finally
        {
            // Runs on every path, including OPTIONS and errors, so each request's response is
            // closed.
            try { ctx.Response.Close(); } catch { }
        }
    }

    /// <summary>
    /// Content-Length is the UTF-8 byte count, not the character count ("ü" is 2 bytes). Status and
    /// headers must be set before the body is written.
    /// </summary>
    private static void WriteText(HttpListenerContext ctx, string contentType, string text, int statusCode = 200)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        ctx.Response.StatusCode = statusCode;
        ctx.Response.ContentType = contentType;
        ctx.Response.ContentLength64 = bytes.LongLength;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// A second call returns at once. Cancel comes before Close so the accept loop sees the request
    /// to stop, and Close makes a pending GetContextAsync throw. Resetting _port empties the URL
    /// properties.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Close(); } catch { }
        try { _cts?.Dispose(); } catch { }
        _listener = null;
        _cts = null;
        _port = 0;
    }

    /// <summary>
    /// Resource names are "BelbeFen." plus the file name; a missing resource throws
    /// InvalidOperationException.
    /// </summary>
    private static string ReadRenderer(string name = "OverlayRenderer.js")
    {
        using var stream = typeof(GiftOverlayService).Assembly
            .GetManifestResourceStream("BelbeFen." + name)
            ?? throw new InvalidOperationException("Overlay renderer resource missing.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Page served at / and /overlay, with the renderer scripts inlined at the placeholder. It
    /// polls /state every 500 ms. It re-renders only when the JSON text, revision or event id
    /// changed, and not while a drag is in progress. The last seen values are recorded only after a
    /// render succeeds, so failures retry. A gift counts as fresh when less than 5200 ms old by the
    /// browser clock. Icons that fail to load become "?". The panel scales down to fit, never above
    /// 1.
    /// </summary>
    private static readonly string OverlayHtml = """
<!doctype html>
<html>
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width, initial-scale=1">
  <title>DrameVik Gift Overlay</title>
  <style>
    :root {
      --font-size: 22px;
      --icon-size: 42px;
      --gap: 10px;
      --bg-alpha: .48;
      --card-bg: rgba(10, 12, 22, var(--bg-alpha));
      --panel-background: rgba(5, 7, 16, calc(var(--bg-alpha) * .62));
      --panel-shadow: 0 0 32px rgba(0,0,0,.18);
      --panel-border: var(--border);
      --item-background: var(--card-bg);
      --item-border: rgba(255,255,255,.11);
      --item-shadow: none;
      --icon-background: rgba(255,255,255,.09);
      --missing-border: rgba(255,255,255,.16);
      --positive-border: rgba(55,255,146,.24);
      --negative-border: rgba(255,100,118,.24);
      --hit-background: rgba(34, 43, 82, .82);
      --hit-border: rgba(255,255,255,.92);
      --hit-shadow: 0 0 28px var(--glow), 0 0 12px rgba(255,255,255,.22) inset;
      --text: #fff;
      --muted: rgba(220,225,255,.78);
      --pos: #37ff92;
      --neg: #ff6476;
      --border: rgba(120, 145, 255, .36);
      --glow: rgba(0, 213, 255, .35);
    }
    * { box-sizing: border-box; }
    html, body {
      margin: 0;
      width: 100%;
      height: 100%;
      overflow: hidden;
      background: transparent !important;
      font-family: "Segoe UI", sans-serif;
      color: var(--text);
    }
    #root {
      width: 100vw;
      height: 100vh;
      padding: 16px;
      display: flex;
      align-items: center;
      justify-content: center;
      background: transparent !important;
    }
    .panel {
      display: grid;
      grid-template-rows: repeat(var(--rows, 1), auto);
      grid-template-columns: repeat(var(--columns, 5), max-content);
      grid-auto-flow: var(--flow, column);
      gap: var(--gap);
      width: max-content;
      height: max-content;
      padding: 10px;
      border-radius: 14px;
      border: 1px solid var(--panel-border);
      background: var(--panel-background);
      box-shadow: var(--panel-shadow);
      transform-origin: center center;
    }
    .item {
      min-width: calc(var(--icon-size) + 82px);
      display: grid;
      grid-template-columns: var(--icon-size) max-content;
      align-items: center;
      gap: 9px;
      padding: 8px 11px;
      border-radius: 12px;
      border: 1px solid var(--item-border);
      background: var(--item-background);
      box-shadow: var(--item-shadow);
      transform: translateZ(0);
      transition: transform .18s ease, box-shadow .18s ease, border-color .18s ease, background .18s ease;
    }
    .item.positive { border-color: var(--positive-border); }
    .item.negative { border-color: var(--negative-border); }
    .item.hit {
      transform: scale(1.08);
      border-color: var(--hit-border);
      box-shadow: var(--hit-shadow);
      background: var(--hit-background);
    }
    .icon {
      width: var(--icon-size);
      height: var(--icon-size);
      object-fit: contain;
      border-radius: 8px;
      background: var(--icon-background);
    }
    .icon.missing {
      display: grid;
      place-items: center;
      color: rgba(255,255,255,.72);
      font-weight: 900;
      border: 1px solid var(--missing-border);
    }
    .text { min-width: 0; overflow: visible; }
    .effect {
      margin-top: 0;
      font-weight: 900;
      font-size: var(--font-size);
      line-height: 1.05;
      white-space: nowrap;
      overflow: visible;
      text-overflow: clip;
      text-shadow: 0 2px 6px rgba(0,0,0,.55);
    }
    .positive .effect { color: var(--pos); }
    .negative .effect { color: var(--neg); }
    .empty {
      padding: 20px 26px;
      border-radius: 14px;
      background: rgba(8, 10, 20, .62);
      color: var(--muted);
      font-size: 22px;
      font-weight: 800;
      border: 1px solid var(--border);
    }
  </style>
</head>
<body>
  <div id="root"><div class="empty">Open DrameVik Gift Effect Mapping</div></div>
  <script>/*OVERLAY_RENDERER*/</script>
  <script>
    const root = document.getElementById('root');
    let lastRevision = -1;
    let lastContent = "";
    let lastEventId = -1;

    function esc(value) {
      return String(value ?? '').replace(/[&<>"']/g, ch => ({
        '&':'&amp;', '<':'&lt;', '>':'&gt;', '"':'&quot;', "'":'&#039;'
      }[ch]));
    }

    function applyOptions(options, itemCount = 0) {
      const params = new URLSearchParams(location.search);
      const o = Object.assign({}, options || {});
      root.style.alignItems = 'center';
      root.style.justifyContent = 'center';
      if (params.get('live') !== '1' && params.has('rows')) o.rows = Number(params.get('rows'));
      if (params.get('live') !== '1' && params.has('font')) o.fontSize = Number(params.get('font'));
      if (params.get('live') !== '1' && params.has('icon')) o.iconSize = Number(params.get('icon'));
      if (params.get('live') !== '1' && params.has('gap')) o.gap = Number(params.get('gap'));
      if (params.get('live') !== '1' && params.has('opacity')) o.backgroundOpacity = Number(params.get('opacity'));
      if (params.get('live') !== '1' && params.has('boxes')) o.showBoxes = !['0','false','off','no'].includes(String(params.get('boxes')).toLowerCase());
      const { rows, columns } = BeetOverlay.grid(o, itemCount);
      document.documentElement.style.setProperty('--flow', !o.arrangement || o.arrangement === 'legacy' ? 'column' : 'row');
      document.documentElement.style.setProperty('--rows', rows);
      document.documentElement.style.setProperty('--columns', columns);
      document.documentElement.style.setProperty('--font-size', Math.max(12, Math.min(42, Number(o.fontSize || 22))) + 'px');
      document.documentElement.style.setProperty('--icon-size', Math.max(18, Math.min(80, Number(o.iconSize || 42))) + 'px');
      document.documentElement.style.setProperty('--gap', Math.max(0, Math.min(28, Number(o.gap ?? 10))) + 'px');
      document.documentElement.style.setProperty('--bg-alpha', Math.min(.95, Math.max(0, Number(o.backgroundOpacity ?? 48) / 100)));
      const showBoxes = o.showBoxes !== false;
      document.documentElement.style.setProperty('--panel-background', showBoxes ? 'rgba(5, 7, 16, calc(var(--bg-alpha) * .62))' : 'transparent');
      document.documentElement.style.setProperty('--panel-shadow', showBoxes ? '0 0 32px rgba(0,0,0,.18)' : 'none');
      document.documentElement.style.setProperty('--panel-border', showBoxes ? 'var(--border)' : 'transparent');
      document.documentElement.style.setProperty('--item-background', showBoxes ? 'var(--card-bg)' : 'transparent');
      document.documentElement.style.setProperty('--item-border', showBoxes ? 'rgba(255,255,255,.11)' : 'transparent');
      document.documentElement.style.setProperty('--item-shadow', showBoxes ? 'none' : 'none');
      document.documentElement.style.setProperty('--icon-background', showBoxes ? 'rgba(255,255,255,.09)' : 'transparent');
      document.documentElement.style.setProperty('--missing-border', showBoxes ? 'rgba(255,255,255,.16)' : 'transparent');
      document.documentElement.style.setProperty('--positive-border', showBoxes ? 'rgba(55,255,146,.24)' : 'transparent');
      document.documentElement.style.setProperty('--negative-border', showBoxes ? 'rgba(255,100,118,.24)' : 'transparent');
      document.documentElement.style.setProperty('--hit-background', showBoxes ? 'rgba(34, 43, 82, .82)' : 'transparent');
      document.documentElement.style.setProperty('--hit-border', showBoxes ? 'rgba(255,255,255,.92)' : 'transparent');
      document.documentElement.style.setProperty('--hit-shadow', showBoxes ? '0 0 28px var(--glow), 0 0 12px rgba(255,255,255,.22) inset' : 'none');
    }

    function fitOverlayToSource() {
      const panel = root.querySelector('.panel');
      if (!panel) return;
      BeetOverlay.fitBounds(root);
      if (window.BeetOverlayEditor?.fit?.()) return;
      panel.style.transform = 'none';
      const availableWidth = Math.max(1, root.clientWidth - 8);
      const availableHeight = Math.max(1, root.clientHeight - 8);
      const scale = Math.min(1, availableWidth / Math.max(1, panel.offsetWidth), availableHeight / Math.max(1, panel.offsetHeight));
      panel.style.transform = `scale(${scale})`;
    }

    function render(state) {
      if (window.BeetOverlayEditor?.dragging) return;
      const params = new URLSearchParams(location.search);
      const filter = (params.get('filter') || 'all').toLowerCase();
      const items = BeetOverlay.select(state, filter);
      applyOptions(BeetOverlay.profile(state, filter), items.length);
      const now = Date.now();
      const lastGift = String(state.lastGiftName || '').toLowerCase();
      const fresh = state.lastEventUnixMs && now - state.lastEventUnixMs < 5200;

      if (!items.length) {
        root.innerHTML = '';
        return;
      }

      const html = items.map(item => BeetOverlay.itemHtml(item, state, filter, fresh, lastGift)).join('');
      root.innerHTML = `<div class="panel">${html}</div>`;
      window.BeetOverlayEditor?.bind(state, filter);
      requestAnimationFrame(fitOverlayToSource);
      root.querySelectorAll('img.icon').forEach(img => {
        img.onerror = () => {
          const missing = document.createElement('div');
          missing.className = 'icon missing';
          missing.dataset.part = 'gift';
          missing.textContent = '?';
          img.replaceWith(missing);
        };
      });
    }

    window.addEventListener('resize', () => requestAnimationFrame(fitOverlayToSource));

    async function tick() {
      try {
        const res = await fetch('/state?ts=' + Date.now(), { cache: 'no-store' });
        if (!res.ok) throw new Error('Overlay state HTTP ' + res.status);
        const state = await res.json();
        const content = JSON.stringify(state);
        if (!window.BeetOverlayEditor?.dragging && (content !== lastContent || state.revision !== lastRevision || state.lastEventId !== lastEventId)) {
          render(state);
          // Commit only after rendering succeeds; transient failures must retry unchanged state.
          lastContent = content;
          lastRevision = state.revision;
          lastEventId = state.lastEventId;
        }
      } catch {
      } finally {
        setTimeout(tick, 500);
      }
    }
    tick();
  </script>
</body>
</html>
""".Replace("/*OVERLAY_RENDERER*/", RendererScript);
}
