/*
 * Writes small inf files into a per-test temporary folder, loads them with InfFiles.Load and
 * checks which file FindFor picks for devices built from chosen id lists.
 */
using DriverUpdater;
using Xunit;

// The AMD chipset check's comparison of a device with the package's inf files.
public sealed class InfFilesTests : IDisposable
{
    const string Specific = @"PCI\VEN_1022&DEV_1480&SUBSYS_14801022";
    const string Generic = @"PCI\VEN_1022&DEV_1480";

    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own folder, which Dispose
    /// removes.
    /// </summary>
    readonly DirectoryInfo folder = Directory.CreateTempSubdirectory();

    public void Dispose() => folder.Delete(recursive: true);

    void Inf(string name, string driverVer, string id) => File.WriteAllText(
        Path.Combine(folder.FullName, name),
        $"[Version]\n{driverVer}\n[Models]\n%Device% = Install, {id}\n");

    static InstalledDevice Device(string[] hardwareIds, params string[] compatibleIds) =>
        new(@"PCI\VEN_1022&DEV_1480\0", "", "", "", "", null, hardwareIds, compatibleIds);

    [Fact]
    public void TheDevicesEarlierIdWinsThenTheNewestFile()
    {
        Inf("specific.inf", "DriverVer=03/04/2021,1.0.0.0", Specific);
        Inf("old.inf", "DriverVer=01/01/2022,2.0.0.0", Generic);
        // Spaces around the equals sign and comma must still parse the version, while the
        // impossible month and day leave Date null.
        Inf("new.inf", "DriverVer = 13/45/2023, 3.0.0.0", Generic);
        var infs = InfFiles.Load(folder.FullName);

        // Specific comes first in the device's ids, so specific.inf wins though both generic files
        // carry higher versions.
        var specific = infs.FindFor(Device([Specific, Generic]))!;
        Assert.Equal(("specific.inf", new Version(1, 0, 0, 0), new DateTime(2021, 3, 4)),
            (Path.GetFileName(specific.Path), specific.Version, specific.Date));

        // The unreadable date still gives the driver, with no date.
        var generic = infs.FindFor(Device([Generic]))!;
        Assert.Equal(("new.inf", new Version(3, 0, 0, 0), (DateTime?)null),
            (Path.GetFileName(generic.Path), generic.Version, generic.Date));
    }

    [Fact]
    public void LongerIdsClassCodesAndFilesWithoutDriverVerGiveNothing()
    {
        Inf("longer.inf", "DriverVer=01/01/2022,9.0.0.0", Specific);
        Inf("class.inf", "DriverVer=01/01/2022,9.0.0.0", @"PCI\VEN_1022&CC_0600");
        Inf("noversion.inf", "Provider=AMD", Generic);

        // The expected null means a longer id, a class code id, and a file lacking DriverVer each
        // fail to match.
        Assert.Null(InfFiles.Load(folder.FullName).FindFor(Device([Generic], @"PCI\VEN_1022&CC_0600")));
    }
}
