/*
 * Finds newer AMD drivers for the installed devices. For graphics, each display device from vendor
 * 1002 is matched by its "DEV-REV" SKU against the merged release lists of the graphics feeds. Its
 * installed build is compared with the release's build, and a downloadable package is attached
 * only when the release is newer. For chipset, the chipset package is unpacked with 7-Zip into a
 * cache folder named after its version, and its INF entries are loaded. Every device whose driver
 * comes from AMD is then checked against those entries. Every download goes through GetStringAsync
 * with the amd.com referrer.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Xml.Linq;

namespace DriverUpdater;

/// <summary>
/// Checks AMD graphics and chipset drivers against the releases AMD publishes.
/// </summary>
static class Amd
{
    /// <summary>
    /// Serves two purposes: the required Authenticode signer prefix, and the provider prefix
    /// IsAmdDriver uses to pick devices with AMD drivers.
    /// </summary>
    const string Signer = "Advanced Micro Devices";
    static readonly Uri Referrer = new("https://www.amd.com/");
    static readonly Uri ChipsetPackageUrl = new("https://drivers.amd.com/drivers/installer/chipset/AMD_Chipset_Software.exe");
    const string ChipsetInfoUrl = "https://drivers.amd.com/drivers/installer/chipset/VersionInfo.xml";

    // version.json gives the URL of a release list per feed; the releases of these feeds are merged.
    const string GraphicsIndexUrl = "https://drivers.amd.com/drivers/installer/json/version.json";
    /// <summary>
    /// Feed order matters, because the SKU lookup takes the first release that lists a SKU, so
    /// earlier feeds win.
    /// </summary>
    static readonly string[] GraphicsFeeds = ["Consumer_Whql_Win10_productionASICs", "Consumer_Maintenance_Win10", "Consumer_Legacy_Win10"];

    /// <summary>
    /// Bound from feed JSON with the Web serializer options, which match property names
    /// case-insensitively; ReleaseDate is parsed as MM/dd/yyyy and FullBuildFileSize as megabytes.
    /// </summary>
    record GraphicsRelease(string ExternalBuildVersion, string InternalBuildVersion,
        string ReleaseDate, string FullBuild, string FullBuildFileSize, string ReleaseNotes, List<string> Skus);

    public static async Task<List<DriverUpdate>> CheckGraphicsAsync(IReadOnlyList<InstalledDevice> installed)
    {
        // With no matching GPU, nothing is downloaded at all.
        var gpus = installed.Where(d => d.DeviceClass == "DISPLAY" && d.IsFromVendor("1002")).ToList();
        if (gpus.Count == 0) return [];

        // The index is disposed in the finally below even when fetching or parsing a feed throws;
        // a missing feed or "url" property throws from GetProperty.
        var index = JsonDocument.Parse(await GetStringAsync(GraphicsIndexUrl));
        List<GraphicsRelease> releases;
        try
        {
            releases = new();
            foreach (var feed in GraphicsFeeds)
            {
                var url = OnDriversHost(index.RootElement.GetProperty(feed).GetProperty("url").GetString()!);
                releases.AddRange(JsonSerializer.Deserialize<List<GraphicsRelease>>(await GetStringAsync(url), JsonSerializerOptions.Web)!);
            }
        }
        finally { index.Dispose(); }

        var updates = new List<DriverUpdate>();
        foreach (var gpu in gpus)
        {
            // The feeds list each supported SKU as device id and revision
            var sku = gpu.Field("DEV") + "-" + gpu.Field("REV");
            // The comparison ignores case, so "73BF-C1" matches "73bf-c1".
            var release = releases.FirstOrDefault(r => r.Skus.Contains(sku, StringComparer.OrdinalIgnoreCase));
            if (release is null) continue;

            string? installedRelease = gpu.DriverKeyValue("ReleaseVersion");
            string? installedBuild = installedRelease is not null ? BuildNumber(installedRelease) : null;
            string available = BuildNumber(release.InternalBuildVersion);
            // With no ReleaseVersion in the driver key, the device always counts as needing the
            // update; Version compares numerically, so "1.10.0" beats "1.9.5".
            bool hasUpdate = installedBuild is null || Version.Parse(available) > Version.Parse(installedBuild);
            var packageUrl = new Uri(OnDriversHost(release.FullBuild));
            // InstalledVersion falls back to the Windows driver version; a size of "512.5" gives
            // 512.5 × 1048576 = 537395200 bytes; Package stays null when up to date.
            updates.Add(new DriverUpdate
            {
                Device = gpu.Name,
                Source = "AMD",
                InstalledVersion = installedBuild ?? gpu.DriverVersion,
                AvailableVersion = release.ExternalBuildVersion + " (" + available + ")",
                ReleaseDate = DateTime.ParseExact(release.ReleaseDate, "MM/dd/yyyy", CultureInfo.InvariantCulture),
                SizeBytes = (long)(double.Parse(release.FullBuildFileSize, CultureInfo.InvariantCulture) * 1024 * 1024),
                NotesUrl = new Uri(release.ReleaseNotes),
                Package = hasUpdate ? new VendorPackage(packageUrl, Referrer, Signer,
                    VendorPackage.TempFolderFor(packageUrl), Unpack.WithTarAsync) : null,
                TargetDevice = gpu,
                Status = hasUpdate ? "Update available" : "Up to date",
            });
        }
        return updates;
    }

    public static async Task<List<DriverUpdate>> CheckChipsetAsync(IReadOnlyList<InstalledDevice> installed)
    {
        // Any device from vendor 1022 triggers the check, not only chipset-class ones.
        if (!installed.Any(d => d.IsFromVendor("1022"))) return [];

        // A missing Version or ReleaseNotes element throws on .Value.
        var info = XDocument.Parse(await GetStringAsync(ChipsetInfoUrl)).Root!;
        string packageVersion = info.Element("Version")!.Value;
        var notes = new Uri(info.Element("ReleaseNotes")!.Value);
        // UnpackChipsetAsync needs 7-Zip, so without it only an informational row with no package
        // is returned.
        if (Unpack.SevenZipPath() is null)
            return [new DriverUpdate
            {
                Device = "AMD chipset drivers", Source = "AMD chipset",
                AvailableVersion = packageVersion, NotesUrl = notes, Status = "Install 7-Zip to check these",
            }];

        string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DriverUpdater");
        // Because the folder name carries the package version, a new release unpacks into a new
        // folder.
        string folder = Path.Combine(cache, "amd-chipset-" + packageVersion);
        var package = new VendorPackage(ChipsetPackageUrl, Referrer, Signer, folder, UnpackChipsetAsync)
        { KeepAfterInstall = true };
        // Unpacking happens before older folders are deleted, so a failed unpack leaves the
        // previous cache in place.
        var inf = InfFiles.Load(await package.UnpackAsync(_ => { }));
        DeleteOlderChipsetPackages(cache, folder);

        var updates = new List<DriverUpdate>();
        // Each package entry is reported once, even when several devices match it.
        var reported = new HashSet<(string HardwareId, string InfPath)>();
        // Only devices already running an AMD-provided driver are compared; FindFor picks the
        // entry and IsPreferredOver decides.
        foreach (var device in installed.Where(d => IsAmdDriver(d.DriverProvider)))
        {
            if (inf.FindFor(device) is not { } packageInf || !packageInf.IsPreferredOver(device))
                continue;
            // HashSet.Add returns false for a pair already seen.
            if (!reported.Add((packageInf.HardwareId, packageInf.Path))) continue;

            updates.Add(new DriverUpdate
            {
                Device = device.Name,
                Source = "AMD chipset",
                InstalledVersion = device.DriverVersion,
                AvailableVersion = packageInf.Version.ToString(),
                ReleaseDate = packageInf.Date,
                NotesUrl = notes,
                Package = package,
                TargetDevice = device,
                Status = "Update available",
            });
        }
        // With nothing newer, one summary row reports the package as up to date.
        if (updates.Count == 0)
            updates.Add(new DriverUpdate
            {
                Device = "AMD chipset drivers", Source = "AMD chipset",
                AvailableVersion = packageVersion, NotesUrl = notes, Status = "Up to date",
            });
        return updates;
    }

    /// <summary>
    /// Matches "Advanced Micro Devices, Inc." by prefix, or exactly "AMD", ignoring case.
    /// </summary>
    static bool IsAmdDriver(string provider) =>
        provider.StartsWith(Signer, StringComparison.OrdinalIgnoreCase) ||
        provider.Equals("AMD", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The chipset package holds AMD_Chipset_Drivers.exe, which is taken out with 7-Zip, checked
    /// for AMD's signature and then run as a silent administrative install into the folder.
    /// </summary>
    static async Task UnpackChipsetAsync(string package, string folder)
    {
        // Checked again because 7-Zip may have been removed since the check in CheckChipsetAsync.
        string seven = Unpack.SevenZipPath() ?? throw new InvalidOperationException("7-Zip isn't installed");
        Directory.CreateDirectory(folder);
        // "e" extracts only the named file without its path into the output folder; -y answers all
        // prompts with yes.
        await Unpack.RunAsync(seven, $"e -y \"-o{folder}\" \"{package}\" AMD_Chipset_Drivers.exe");

        string setup = Path.Combine(folder, "AMD_Chipset_Drivers.exe");
        // The signature is verified before the extracted executable is run.
        if (!Authenticode.IsSignedBy(setup, Signer))
            throw new InvalidOperationException("AMD_Chipset_Drivers.exe isn't signed by " + Signer);
        // The folder path sits inside escaped inner quotes so paths with spaces stay one TARGETDIR
        // value.
        await Unpack.RunAsync(setup, "/s /a /v\"/qn GONOGO=PUBLICGO TARGETDIR=\\\"" + folder + "\\\"\"");
        File.Delete(setup);
    }

    static void DeleteOlderChipsetPackages(string cache, string current)
    {
        // Every other amd-chipset-* folder is removed recursively; the path comparison ignores
        // case.
        foreach (var dir in Directory.EnumerateDirectories(cache, "amd-chipset-*"))
            if (!dir.Equals(current, StringComparison.OrdinalIgnoreCase)) Directory.Delete(dir, recursive: true);
    }

    // The part before the first dash, cut to its first three dotted numbers.
    static string BuildNumber(string release) =>
        string.Join('.', release.Split('-')[0].Split('.').Take(3));

    // Feed URLs are always fetched from the drivers host, whatever host they name.
    static string OnDriversHost(string url) => new UriBuilder(url) { Host = "drivers.amd.com" }.Uri.ToString();

    static async Task<string> GetStringAsync(string url)
    {
        // The amd.com referrer is sent with every request.
        using var request = new HttpRequestMessage(HttpMethod.Get, url) { Headers = { Referrer = Referrer } };
        using var response = await Web.Client.SendAsync(request);
        // A non-success status throws HttpRequestException, which aborts the whole check.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }
}
