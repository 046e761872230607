// Stand-in for the launcher's backend: what it holds. Accounts, sessions, codes and the rest are
// kept in memory for the life of the process; uploads go to a state folder. The game catalogue,
// gift catalogue, version file, tutorial and live settings are read from the data folder.
using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenneRen.Backend;

sealed class Account
{
    public int Id { get; init; }
    public string Email { get; init; } = "";
    public string PasswordHash { get; set; } = "";
    // Stored under the names the launcher's writer sends; null until the account sets one.
    public int? NotifyGameUpdates { get; set; }
    public int? NotifyNewGames { get; set; }
    public int? NotifyWeeklyFreeGames { get; set; }
    public int? NotifyProductUpdates { get; set; }
    public string TimeZone { get; set; } = "";
    public string AcquisitionSource { get; set; } = "";
    public string NativeLanguage { get; set; } = "";
    public string SelectedLanguage { get; set; } = "";
    public string PlanCode { get; set; } = "free";
    public string SourceType { get; set; } = "";
    /// <summary>End of the paid period; null with a paid plan means lifetime.</summary>
    public DateTimeOffset? PeriodEnd { get; set; }
    public Subscription? Subscription { get; set; }
    public Order? LatestOrder { get; set; }
}

sealed class Subscription
{
    public int Id { get; init; }
    public string No { get; init; } = "";
    public string Status { get; set; } = "active";
    public DateTimeOffset Start { get; init; }
    public DateTimeOffset End { get; init; }
    public DateTimeOffset? CancelRequestedAt { get; set; }
    public string CancelReason { get; set; } = "";
}

sealed class Order
{
    public string No { get; init; } = "";
    public string Tier { get; init; } = "";
    public string Offer { get; init; } = "";
    public string RequestId { get; init; } = "";
    public DateTimeOffset ExpiresAt { get; init; }
}

sealed class Session
{
    public string Token { get; init; } = "";
    public Account Account { get; init; } = null!;
    public string Hwid { get; init; } = "";
    public string Device { get; init; } = "";
    public DateTimeOffset ExpiresAt { get; set; }
}

/// <summary>A game package built from data/packages/&lt;slug&gt; in the native core's .bgpkg format.</summary>
sealed record GamePackage(string Slug, string Version, string Entry, byte[] Bytes, string Sha256, string KeyBase64);

sealed class Store
{
    public readonly object Gate = new();
    public readonly string DataDir;
    public readonly string StateDir;
    private readonly bool _temporaryState;
    public static readonly TimeSpan SessionLifetime = TimeSpan.FromDays(7);
    private readonly byte[] _tokenKey = RandomNumberGenerator.GetBytes(32);
    public readonly List<Account> Accounts = [];
    public readonly Dictionary<string, Session> Sessions = new(StringComparer.Ordinal);
    private readonly Dictionary<(string Email, string Purpose), (string Code, DateTimeOffset Expires)> _codes = [];
    public readonly JsonArray Games;
    public readonly Dictionary<string, GamePackage> Packages = new(StringComparer.OrdinalIgnoreCase);
    private int _nextId;

    public Store(string dataDir, string? stateDir)
    {
        DataDir = Path.GetFullPath(dataDir);
        _temporaryState = stateDir is null;
        StateDir = stateDir ?? Directory.CreateTempSubdirectory("fenneren-backend-").FullName;
        Directory.CreateDirectory(StateDir);
        Games = JsonNode.Parse(File.ReadAllText(DataPath("games.json")))!.AsArray();
        foreach (var game in Games)
        {
            var slug = (string)game!["slug"]!;
            var folder = DataPath("packages", slug);
            if (Directory.Exists(folder) && (string?)game["package_entry"] is { Length: > 0 } entry)
                Packages[slug] = BuildPackage(folder, slug, (string?)game["package_version"] ?? "", entry);
        }
    }

    public static DateTimeOffset Now => DateTimeOffset.UtcNow;
    public static string Time(DateTimeOffset? time) => time?.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) ?? "";
    public int NextId() => ++_nextId;
    public string DataPath(params string[] parts) => Path.Combine([DataDir, .. parts]);

    public string StatePath(params string[] parts)
    {
        var path = Path.Combine([StateDir, .. parts]);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return path;
    }

    public void DeleteTemporaryState()
    {
        if (_temporaryState)
            try { Directory.Delete(StateDir, true); } catch (IOException) { }
    }

    public JsonObject? FindGame(long id) => Games.Select(g => g!.AsObject()).FirstOrDefault(g => (int)g["id"]! == id);

    public Account? FindAccount(string email)
        => Accounts.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));

    public static bool IsPro(Account account)
        => account.PlanCode is "pro" or "ultra" && (account.PeriodEnd is null || account.PeriodEnd > Now);

    /// <summary>401 for a missing, unknown or expired token, or one used from another device.</summary>
    public Session Authenticate(string token, string hwid)
    {
        if (token.Length == 0)
            throw new Refusal(401, "Please sign in first.");
        if (!Sessions.TryGetValue(token, out var session) || session.ExpiresAt <= Now)
        {
            Sessions.Remove(token);
            throw new Refusal(401, "Your sign-in session has expired. Please sign in again.");
        }
        if (hwid.Length > 0 && hwid != session.Hwid)
            throw new Refusal(401, "This session belongs to another device. Please sign in again.");
        return session;
    }

    /// <summary>A JWT-shaped token (the launcher's log upload reads user_id and hwid from it).</summary>
    public Session NewSession(Account account, string hwid, string device)
    {
        var expires = Now + SessionLifetime;
        var head = Base64Url.EncodeToString("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"u8);
        var claims = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new
        {
            user_id = account.Id, hwid, exp = expires.ToUnixTimeSeconds(), jti = Guid.NewGuid().ToString("N")
        }));
        var signature = Base64Url.EncodeToString(HMACSHA256.HashData(_tokenKey, Encoding.ASCII.GetBytes(head + "." + claims)));
        var session = new Session { Token = head + "." + claims + "." + signature, Account = account, Hwid = hwid, Device = device, ExpiresAt = expires };
        Sessions[session.Token] = session;
        return session;
    }

    public void EndSessions(Account account, Session? keep = null)
    {
        foreach (var token in Sessions.Where(s => s.Value.Account == account && s.Value != keep).Select(s => s.Key).ToList())
            Sessions.Remove(token);
    }

    public static string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return Convert.ToHexString(salt) + ":" + Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(password, salt, 50_000, HashAlgorithmName.SHA256, 32));
    }

    public static bool CheckPassword(Account account, string password)
    {
        var parts = account.PasswordHash.Split(':');
        return parts.Length == 2 && CryptographicOperations.FixedTimeEquals(Convert.FromHexString(parts[1]),
            Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromHexString(parts[0]), 50_000, HashAlgorithmName.SHA256, 32));
    }

    /// <summary>A six-digit code for email and purpose, valid 10 minutes; a newer one replaces it.</summary>
    public string NewCode(string email, string purpose)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        _codes[(email.ToLowerInvariant(), purpose)] = (code, Now.AddMinutes(10));
        return code;
    }

    /// <summary>A code is used once; a wrong or expired one is refused.</summary>
    public void UseCode(string email, string purpose, string code)
    {
        var key = (email.ToLowerInvariant(), purpose);
        if (!_codes.TryGetValue(key, out var held) || held.Expires <= Now || code.Length == 0
            || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(held.Code), Encoding.UTF8.GetBytes(code)))
            throw new Refusal(400, "The verification code is wrong or has expired.");
        _codes.Remove(key);
    }

    /// <summary>
    /// The native core's package format: "BGPKG001", then AES-256-GCM (nonce 12 | ciphertext |
    /// tag 16) of {"slug","version","entry","files":{"path":"base64"}}; a fresh key each start.
    /// </summary>
    private static GamePackage BuildPackage(string folder, string slug, string version, string entry)
    {
        var files = new JsonObject();
        foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            files[Path.GetRelativePath(folder, file).Replace('\\', '/')] = Convert.ToBase64String(File.ReadAllBytes(file));
        var plain = Encoding.UTF8.GetBytes(new JsonObject { ["slug"] = slug, ["version"] = version, ["entry"] = entry, ["files"] = files }.ToJsonString());
        var key = RandomNumberGenerator.GetBytes(32);
        var bytes = new byte[8 + 12 + plain.Length + 16];
        "BGPKG001"u8.CopyTo(bytes);
        var nonce = bytes.AsSpan(8, 12);
        RandomNumberGenerator.Fill(nonce);
        using (var aes = new AesGcm(key, 16))
            aes.Encrypt(nonce, plain, bytes.AsSpan(20, plain.Length), bytes.AsSpan(20 + plain.Length, 16));
        return new GamePackage(slug, version, entry, bytes, Convert.ToHexStringLower(SHA256.HashData(bytes)), Convert.ToBase64String(key));
    }
}
