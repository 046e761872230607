/*
 * Matches gift names to a search query without regard to case, retrying with dots and whitespace
 * stripped from both.
 */
namespace BelbeFen;

static class GiftSearch
{
    internal static string Compact(string value) => new(value.Where(c => c != '.' && !char.IsWhiteSpace(c)).ToArray());

    internal static bool Matches(string name, string query)
    {
        if (name.Contains(query, StringComparison.OrdinalIgnoreCase)) return true;
        string compact = Compact(query);
        // A query made only of dots or spaces never matches here.
        return compact.Length > 0 && Compact(name).Contains(compact, StringComparison.OrdinalIgnoreCase);
    }
}
