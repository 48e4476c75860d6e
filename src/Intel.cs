namespace DriverUpdater;

using System.IO;
using System.IO.Compression;
using System.IO.Enumeration;
using System.Text.Json;

/// <summary>
/// Checks Intel's Driver &amp; Support Assistant catalog.
///
/// Intel hosts its driver catalog as a zipped JSON document. Each package file
/// applies to a list of operating systems, and the package holds one or more
/// components with concrete versions. Of those, only the DetectionType="Default"
/// ones are used to match devices and pick the version.
/// </summary>
static class Intel
{
    private const string CatalogUrl = "https://dsadata.intel.com/data/en";

    public static async Task<List<DriverUpdate>> CheckAsync(IReadOnlyList<InstalledDevice> installed)
    {
        // Only worth downloading the catalog if there is Intel hardware
        // (PCI vendor 8086 or USB vendor 8087).
        if (!installed.Any(device => device.IsFromVendor("8086") ||
            device.DeviceId.StartsWith(@"USB\VID_8087&", StringComparison.OrdinalIgnoreCase)))
        {
            return [];
        }

        var packages = await DownloadCatalogAsync();
        // Windows 11 reports itself as major version 10, so the build number is the only way to
        // tell them apart. Build 22000 is the first Windows 11 build.
        var windows = Environment.OSVersion.Version.Build >= 22000 ? "windows-11-" : "windows-10-";

        var updates = new List<DriverUpdate>();
        // Package IDs already reported. The first matching device decides the installed version
        // shown for that package.
        var seen = new HashSet<int>();

        foreach (var device in installed)
        {
            var hit = NewestPackageFor(device, packages, windows);
            if (hit == null)
            {
                continue;
            }

            var (package, file, version) = hit.Value;

            // One entry per package, however many devices it covers.
            if (!seen.Add(package.Id))
            {
                continue;
            }

            // An installed version that won't parse counts as outdated. Otherwise it is compared
            // field by field: 31.0.101.5186 is newer than 31.0.101.4953.
            var outdated = !Version.TryParse(device.DriverVersion, out var installedVersion) || version > installedVersion;
            updates.Add(new DriverUpdate
            {
                Device = device.Name,
                Source = "Intel",
                InstalledVersion = device.DriverVersion,
                AvailableVersion = version.ToString(),
                ReleaseDate = package.DisplayReleaseDate,
                SizeBytes = file.Size,
                NotesUrl = new Uri(package.Url),
                Status = outdated ? "Newer on Intel's site" : "Up to date",
            });
        }

        return updates;
    }

    private static async Task<List<Package>> DownloadCatalogAsync()
    {
        var bytes = await Web.Client.GetByteArrayAsync(CatalogUrl);

        using var zip = new ZipArchive(new MemoryStream(bytes));
        await using var json = zip.GetEntry("software-configurations.json")!.Open();

        // A JSON null document gives an empty list, so no device matches.
        return await JsonSerializer.DeserializeAsync<List<Package>>(json) ?? [];
    }

    /// <summary>
    /// Newest Default-type component for this Windows release that detects the
    /// device, with its package and the package file for 64-bit Windows.
    /// </summary>
    private static (Package Package, PackageFile File, Version Version)? NewestPackageFor(
        InstalledDevice device, List<Package> packages, string windows)
    {
        // A device ID looks like bus\ID fields\instance, for example
        // PCI\VEN_8086&DEV_9DA9&...\3&11583659&0&A0. IDs without all three parts can't be matched,
        // so they are skipped.
        var parts = device.DeviceId.Split('\\');
        if (parts.Length < 3)
        {
            return null;
        }

        var deviceFields = parts[1].Split('&');

        var candidates =
            from package in packages
            where !package.Name.StartsWith("Historical")
            let file = package.Files.FirstOrDefault(f =>
                f.OperatingSystems.Any(os => os.StartsWith(windows) && os.EndsWith("-64")))
            where file != null
            from component in package.Components
            where component.DetectionType == "Default"
            where Version.TryParse(component.Version, out _)
            where component.DetectionValues?.Any(pattern => Matches(deviceFields, pattern)) == true
            select (package, file, version: Version.Parse(component.Version));

        // When versions tie, MaxBy keeps the first candidate in catalog order.
        return candidates.Count() == 0 ? null : candidates.MaxBy(candidate => candidate.version);
    }

    /// <summary>
    /// Each hardware ID is a prefix of "&amp;"-separated fields, such as "VEN_8086" or
    /// "VEN_8086&amp;PID_9DA9&amp;SUBSYS_*&amp;REV_*" - each field is matched as a simple
    /// wildcard expression, ignoring case.
    /// </summary>
    private static bool Matches(string[] deviceFields, string pattern)
    {
        var fields = pattern.Split('&');

        // Zip stops at the shorter list, so the length check makes a pattern act as a prefix.
        // "VEN_8086" matches any Intel device, while a five-field pattern never matches a device
        // that has only four fields.
        return fields.Length <= deviceFields.Length &&
            fields.Zip(deviceFields).All(pair => FileSystemName.MatchesSimpleExpression(pair.First, pair.Second, true));
    }

    private record Package(int Id, string Name, DateTime? DisplayReleaseDate, string Url, List<PackageFile> Files, List<Component> Components);
    private record PackageFile(string Url, long Size, List<string> OperatingSystems);
    private record Component(string Version, string DetectionType, List<string> DetectionValues);
}
