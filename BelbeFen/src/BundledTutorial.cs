/*
 * Serves the tutorial bundled in the assembly: the JSON is parsed once when the type is first used
 * and then read for its revision number and per-language step lists.
 */
using System.Reflection;
using System.Text.Json;

namespace BelbeFen;

internal static class BundledTutorial
{
    /// <summary>
    /// Parsed during static initialization, so a missing or invalid resource makes the first access
    /// to this class throw.
    /// </summary>
    private static readonly JsonDocument Content = Load();

    internal static long Revision
    {
        get
        {
            var root = Content.RootElement;
            // Throws if the JSON has no "revision" property or if it is not an integer.
            return root.GetProperty("revision").GetInt64();
        }
    }

    internal static TutorialStep[] GetSteps(string language)
    {
        var locales = Content.RootElement.GetProperty("locales");
        // Unknown languages fall back to the "en" steps; if "en" is also absent, GetProperty
        // throws.
        if (!locales.TryGetProperty(language, out var steps)) steps = locales.GetProperty("en");
        // Deserialized on every call, so each caller gets its own array; a JSON null is reported
        // as empty data.
        return JsonSerializer.Deserialize<TutorialStep[]>(steps) ?? throw new InvalidDataException("Bundled tutorial is empty.");
    }

    private static JsonDocument Load()
    {
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("BelbeFen.launcher-tutorial.json")
            ?? throw new InvalidDataException("Bundled tutorial resource is missing.");
        return JsonDocument.Parse(stream);
    }
}
