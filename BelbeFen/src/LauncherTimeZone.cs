/*
 * Reads the machine's current time zone as an IANA id and writes it as "timezone_id" into a JSON
 * object request; any failure returns the request text unchanged.
 */
using System;
using System.Text.Json.Nodes;

namespace BelbeFen;

internal static class LauncherTimeZone
{
    internal static string? ReadIanaId()
    {
        try
        {
            // Drops the cached zone so a change made while running is seen.
            TimeZoneInfo.ClearCachedData();
            var local = TimeZoneInfo.Local;
            if (local.HasIanaId)
                return local.Id;

            // Converts a Windows zone id, giving null when no mapping exists.
            return TimeZoneInfo.TryConvertWindowsIdToIanaId(local.Id, out var iana) ? iana : null;
        }
        catch
        {
            return null;
        }
    }

    internal static string AddToRequest(string original)
    {
        try
        {
            var iana = ReadIanaId();
            if (iana == null)
                return original;

            // Input that is not a JSON object throws here.
            var obj = JsonNode.Parse(original)!.AsObject();
            obj["timezone_id"] = iana;
            return obj.ToJsonString();
        }
        catch
        {
            return original;
        }
    }
}
