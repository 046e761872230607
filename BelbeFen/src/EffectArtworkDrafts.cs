namespace BelbeFen;

/// <summary>
/// Custom effect images chosen in Gift Tools but not yet saved, by preset rule id; uploaded when
/// the presets are saved.
/// </summary>
internal sealed class EffectArtworkDrafts
{
    private readonly Dictionary<string, byte[]> _images = new(StringComparer.Ordinal);

    public int Count => _images.Count;

    public byte[]? Get(string ruleId) => _images.TryGetValue(ruleId, out var image) ? image : null;

    public void Set(string ruleId, byte[] image) => _images[ruleId] = image;

    public void Remove(string ruleId) => _images.Remove(ruleId);

    public void Clear() => _images.Clear();

    /// <summary>
    /// Uploads the drafts of the given rules one by one and returns their new URLs by rule id; a
    /// draft whose rule is not listed is not uploaded.
    /// </summary>
    public async Task<Dictionary<string, string>> UploadAsync(IEnumerable<string> ruleIds, Func<byte[], Task<string>> upload)
    {
        var urls = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var id in ruleIds.Distinct())
            if (_images.TryGetValue(id, out var image))
                urls[id] = await upload(image);
        return urls;
    }
}
