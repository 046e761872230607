using System.Globalization;

namespace BelbeFen;

/// <summary>
/// Decides when the heartbeat carries language metadata: once per user and language pair until the
/// server confirms it, again a day after that, and not while an unconfirmed report is younger than
/// a minute.
/// </summary>
internal sealed class LanguageReportPolicy
{
    private static readonly TimeSpan ConfirmedFor = TimeSpan.FromDays(1);
    private static readonly TimeSpan PendingFor = TimeSpan.FromMinutes(1);
    private readonly Dictionary<string, DateTimeOffset> _confirmed = new();
    private readonly Dictionary<string, DateTimeOffset> _pending = new();

    /// <summary>The language of the operating system's UI, e.g. "en-US".</summary>
    public static string SystemLanguage() => CultureInfo.InstalledUICulture.Name;

    public bool TryBegin(string userKey, string nativeLanguage, string selectedLanguage, DateTimeOffset now, out string languageKey)
    {
        languageKey = userKey + "|" + nativeLanguage + "|" + selectedLanguage;
        lock (_confirmed)
        {
            if (_confirmed.TryGetValue(languageKey, out var confirmedAt) && now - confirmedAt < ConfirmedFor)
                return false;
            if (_pending.TryGetValue(languageKey, out var startedAt) && now - startedAt < PendingFor)
                return false;
            _pending[languageKey] = now;
            return true;
        }
    }

    public void Confirm(string languageKey, DateTimeOffset now)
    {
        lock (_confirmed)
        {
            _pending.Remove(languageKey);
            _confirmed[languageKey] = now;
        }
    }
}
