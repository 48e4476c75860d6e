using Microsoft.Win32;

namespace DriverUpdater;

// One device as the machine has it installed: the hardware ids Windows names it by, the driver it is
// running, and where that driver came from.
internal record InstalledDevice(
    string DeviceId, string Name, string DeviceClass, string DriverProvider,
    string DriverVersion, DateTime? DriverDate, string[] HardwareIds, string[] CompatibleIds)
{
    // A field of the device id, e.g. "10DE" for VEN in PCI\VEN_10DE&DEV_1347&SUBSYS_E002152D&REV_A1.
    public string? Field(string name)
    {
        // The second backslash-separated part of the id; an id without a backslash has no fields.
        var tokens = DeviceId.Split('\\').ElementAtOrDefault(1);
        if (tokens is null) return null;
        var field = tokens.Split('&').FirstOrDefault(
            part => part.StartsWith(name + "_", StringComparison.OrdinalIgnoreCase));
        // Cuts the name and its underscore, so "VEN_10DE" gives "10DE"; null when no part starts
        // with the name.
        return field?[(name.Length + 1)..];
    }

    // The PCI vendor id a device's own id carries.
    public bool IsFromVendor(string pciVendorId) =>
        DeviceId.StartsWith("PCI\\VEN_" + pciVendorId + "&", StringComparison.OrdinalIgnoreCase);

    public List<string> AllIds
    {
        get
        {
            // The driver names the hardware by these two lists alone.
            var ids = new List<string>(HardwareIds.Length + CompatibleIds.Length);
            // Hardware ids come first, so callers that take the first match prefer them over
            // compatible ids.
            ids.AddRange(HardwareIds);
            ids.AddRange(CompatibleIds);
            return ids;
        }
    }

    // A value of the device's driver instance key, e.g. DriverDesc.
    public string? DriverKeyValue(string name)
    {
        using var key = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Enum\" + DeviceId);
        // The Driver value names the device's subkey under the Class key; without it there is no
        // driver key to read.
        if (key?.GetValue("Driver") is not string driverKey) return null;
        using var driver = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\Class\" + driverKey);
        // Null when the key or value is missing or the value is not a string.
        return driver?.GetValue(name) as string;
    }
}
