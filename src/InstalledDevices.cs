/*
 * Lists installed Plug and Play devices with their signed driver details, read through WMI on the
 * local machine. A first query collects the hardware and compatible IDs of every device, keyed by
 * device ID. A second query walks the signed-driver rows and joins each one to those IDs to build
 * the results.
 */
namespace DriverUpdater;

static class InstalledDevices
{
    public static List<InstalledDevice> Read()
    {
        dynamic locator = Com.Create("WbemScripting.SWbemLocator");
        dynamic service = locator.ConnectServer(".", @"root\cimv2");
        // Keys ignore case, so a device ID matches between the two queries regardless of casing.
        var hardwareIdentifiers = new Dictionary<string, (string[] HardwareIds, string[] CompatibleIds)>(StringComparer.OrdinalIgnoreCase);
        foreach (dynamic device in service.ExecQuery("SELECT DeviceID, HardwareID, CompatibleID FROM Win32_PnPEntity"))
        {
            // Rows without a string DeviceID are skipped, and a repeated ID overwrites the earlier
            // entry.
            if (Property(device, "DeviceID") is string deviceId)
                hardwareIdentifiers[deviceId] = (ToStringArray(Property(device, "HardwareID")), ToStringArray(Property(device, "CompatibleID")));
        }

        var devices = new List<InstalledDevice>();
        foreach (dynamic signedDriver in service.ExecQuery("SELECT DeviceID, DeviceName, DeviceClass, DriverProviderName, DriverVersion, DriverDate FROM Win32_PnPSignedDriver"))
        {
            // Driver rows lacking a DeviceID or a DriverVersion string are left out of the result.
            if (Property(signedDriver, "DeviceID") is not string deviceId ||
                Property(signedDriver, "DriverVersion") is not string driverVersion)
                continue;

            // A driver whose device was absent from the first query gets empty ID arrays.
            var identifiers = hardwareIdentifiers.GetValueOrDefault(deviceId, (HardwareIds: Array.Empty<string>(), CompatibleIds: Array.Empty<string>()));
            devices.Add(new(
                deviceId,
                Property(signedDriver, "DeviceName") as string ?? "",
                Property(signedDriver, "DeviceClass") as string ?? "",
                Property(signedDriver, "DriverProviderName") as string ?? "",
                driverVersion,
                ParseWmiDate(Property(signedDriver, "DriverDate") as string),
                identifiers.HardwareIds,
                identifiers.CompatibleIds));
        }

        return devices;
    }

    static object? Property(object wmiObject, string name) => ((dynamic)wmiObject).Properties_.Item(name).Value;

    /// <summary>
    /// Any value that is not an array becomes empty, and non-string elements are dropped.
    /// </summary>
    static string[] ToStringArray(object? value) => value is object[] values
        ? values.OfType<string>().ToArray()
        : [];

    /// <summary>
    /// Only the first eight characters are read as yyyyMMdd, and the rest of the WMI timestamp is
    /// ignored. Shorter or invalid input gives null.
    /// </summary>
    static DateTime? ParseWmiDate(string? value)
        => value is not null && value.Length >= 8 && DateTime.TryParseExact(value[..8], "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date)
            ? date : null;
}
