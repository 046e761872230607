// Stand-in for the launcher's backend, which can't be had (see README "Stand-ins"). It answers the
// calls the launcher makes, in the {"ok":..,"data":..,"error":..} envelope that the native
// decode_launcher_api_response reads, stores what it is sent and answers from what it holds.
// Sign-in and billing are plain: codes come back as dev_code since no mail is sent, and nothing here
// takes a payment or marks an account paid (only the test-only route in AccountApi.cs does).
//
// Start: dotnet run --project stubs/Backend [-- --port 8002 | --urls http://127.0.0.1:0]
//        [--data <catalogue folder, default: data beside the program>] [--state <folder for uploads>]
using System.Text.Json;
using FenneRen.Backend;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
if (config["urls"] is null)
    builder.WebHost.UseUrls("http://localhost:" + (config["port"] ?? "8002"));
var store = new Store(config["data"] ?? Path.Combine(AppContext.BaseDirectory, "data"), config["state"]);
var app = builder.Build();
app.Lifetime.ApplicationStopped.Register(store.DeleteTemporaryState);
AccountApi.Map(app, store);
GameApi.Map(app, store);
DataApi.Map(app, store);
app.Run();

namespace FenneRen.Backend
{
    /// <summary>A refused call: the envelope's error and the HTTP status it goes with.</summary>
    sealed class Refusal(int status, string error) : Exception(error)
    {
        public int Status => status;
    }

    /// <summary>One API call: its parsed JSON body, query and the caller's session.</summary>
    sealed class Call(HttpContext http, JsonElement body, Store store)
    {
        public HttpContext Http => http;
        public JsonElement Body => body;
        public string Origin => http.Request.Scheme + "://" + http.Request.Host;

        public JsonElement Get(string name)
            => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) ? value : default;

        public string Str(string name) => Raw(name).Trim();

        public string Raw(string name) => Get(name) is { ValueKind: JsonValueKind.String } v ? v.GetString()! : "";

        public long Long(string name) => Get(name) switch
        {
            { ValueKind: JsonValueKind.Number } v when v.TryGetInt64(out var n) => n,
            { ValueKind: JsonValueKind.String } v when long.TryParse(v.GetString(), out var n) => n,
            _ => 0,
        };

        public bool Bool(string name) => Get(name).ValueKind == JsonValueKind.True;

        public string Query(string name) => http.Request.Query[name].ToString();

        /// <summary>
        /// The session of the Bearer token (or, without one, of the body's session_token), bound to
        /// the hwid the call names in its body or query; 401 otherwise, which signs the launcher out.
        /// </summary>
        public Session Auth()
        {
            var header = http.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : Str("session_token");
            var hwid = Str("hwid") is { Length: > 0 } h ? h : Query("hwid");
            return store.Authenticate(token, hwid);
        }
    }

    static class Envelope
    {
        internal static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

        internal static IResult Fail(int status, string error) => Results.Json(new { ok = false, error }, Json, statusCode: status);

        /// <summary>
        /// Maps a route whose handler returns the reply's data; a Refusal becomes {ok:false, error}
        /// with its status. Handlers run one at a time under the store's lock.
        /// </summary>
        internal static void Route(WebApplication app, Store store, string method, string pattern, Func<Call, object?> handler)
            => app.MapMethods(pattern, [method], async (HttpContext http) =>
            {
                JsonElement body = default;
                if (method != "GET")
                {
                    try { body = await JsonSerializer.DeserializeAsync<JsonElement>(http.Request.Body); }
                    catch (JsonException) { return Fail(400, "Invalid JSON body"); }
                }
                try
                {
                    object? data;
                    lock (store.Gate)
                        data = handler(new Call(http, body, store));
                    return Results.Json(new { ok = true, data }, Json);
                }
                catch (Refusal refusal)
                {
                    return Fail(refusal.Status, refusal.Message);
                }
                catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException)
                {
                    // A body field of the wrong shape (read with GetProperty, GetInt64 ...).
                    return Fail(400, "Invalid request: " + ex.Message);
                }
            });
    }
}
