/*
 * Checks how gift mappings coming from elsewhere are checked against the current schema, and how
 * they are written to disk. NormalizeIncomingMappingJson either accepts a mapping, moving an old
 * one onto the current schema id and version, or refuses it with a reason. GiftMappingStorage.Save
 * replaces the file only when the new text is a JSON object.
 */
using System.Text.Json;
using BelbeFen;
using Xunit;

namespace FenneRen.Tests;

public class GiftMappingTests
{
    [Fact]
    public void Schema_compatibility_migrates_an_old_mapping_to_the_current_schema()
    {
        // An old mapping, with a camelCase schemaVersion of 1 and another schema id, is rewritten
        // to the current id at version 2.
        var result = GiftMappingSchemaCompatibility.NormalizeIncomingMappingJson("{\"schemaVersion\":1,\"rules\":[]}", "old_id", "gift_v2");
        Assert.True(result.Accepted);
        Assert.True(result.SchemaIdMigrated);
        using var doc = JsonDocument.Parse(result.MappingJson!);
        Assert.Equal(("gift_v2", 2), (doc.RootElement.GetProperty("schema_id").GetString(), doc.RootElement.GetProperty("schema_version").GetInt32()));
    }

    [Fact]
    public void Schema_compatibility_keeps_a_current_mapping_verbatim()
    {
        const string json = "{ \"schema_version\": 2, \"schema_id\": \"GIFT_V2\" }";
        var result = GiftMappingSchemaCompatibility.NormalizeIncomingMappingJson(json, null, "gift_v2");
        // The upper-case schema id still counts as current, so nothing is migrated and the text
        // comes back exactly as it was, spaces included.
        Assert.Equal((true, false, json), (result.Accepted, result.SchemaIdMigrated, result.MappingJson));
    }

    [Theory]
    [InlineData("{\"schema_version\":3}", "gift_v2", "newer than supported")]
    [InlineData("[1]", "gift_v2", "root must be an object")]
    [InlineData("{", "gift_v2", "mapping json invalid")]
    [InlineData("{}", "", "current schema id is missing")]
    public void Schema_compatibility_rejects_what_it_cannot_use(string json, string current, string error)
    {
        // Each row is a case that is refused: a newer version, a root that is not an object,
        // broken JSON, or no current id. The error must contain the given phrase.
        var result = GiftMappingSchemaCompatibility.NormalizeIncomingMappingJson(json, null, current);
        Assert.False(result.Accepted);
        Assert.Contains(error, result.Error);
    }

    [Fact]
    public void Storage_replaces_the_file_and_keeps_it_when_the_new_text_is_not_an_object()
    {
        var dir = Path.Combine(Path.GetTempPath(), "gift-mapping-" + Guid.NewGuid().ToString("N"));
        var path = Path.Combine(dir, "mapping.json");
        try
        {
            GiftMappingStorage.Save(path, "{\"a\":1}");
            GiftMappingStorage.Save(path, "{\"a\":2}");
            // Saving an array throws, and the last good content stays in place.
            Assert.ThrowsAny<Exception>(() => GiftMappingStorage.Save(path, "[1,2]"));
            Assert.Equal("{\"a\":2}", File.ReadAllText(path));
            // One file only, so the failed save left no temporary file behind.
            Assert.Single(Directory.GetFiles(dir));
        }
        finally { Directory.Delete(dir, true); }
    }
}
