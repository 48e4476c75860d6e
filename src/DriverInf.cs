using System.IO;

namespace DriverUpdater;

/// <summary>
/// One hardware id entry of a vendor INF, with the driver version and date the INF carries.
/// </summary>
record DriverInf(string Path, string HardwareId, Version Version, DateTime? Date)
{
    /// <summary>
    /// Whether installing this entry should replace a device's driver: an entry for a better-ranked
    /// id of the device wins first, then a newer driver date, then a newer version.
    /// </summary>
    public bool IsPreferredOver(InstalledDevice device)
    {
        var ids = device.AllIds;
        // -1 when the device doesn't list this entry's hardware id.
        int its = ids.FindIndex(id => id.Equals(HardwareId, StringComparison.OrdinalIgnoreCase));

        // When the id the current driver matched is among the device's ids, the earlier id wins.
        string? matched = device.DriverKeyValue("MatchingDeviceId");
        int won = matched is null ? -1
            : ids.FindIndex(id => id.Equals(matched, StringComparison.OrdinalIgnoreCase));
        // A lower index means a more specific id, so the entry wins only when the device lists its
        // id and that id ranks before the one currently matched.
        if (won >= 0 && its != won) return its >= 0 && its < won;

        if (Date is { } available && device.DriverDate is { } current && available != current)
            return available > current;
        // Equal dates, or a missing date, fall back to version; an unparsable installed version
        // never counts as older.
        return Version.TryParse(device.DriverVersion, out var installed) && Version > installed;
    }
}
