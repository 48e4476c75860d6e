using System.Collections;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace DriverUpdater;

// Drivers delivered through Windows Update, via the Windows Update Agent COM API
// rather than direct HTTP from the manufacturer. Declared late-bound (IDispatch)
// instead of through typed interops.
internal static partial class WindowsUpdate
{
    // ServerSelection.ssWindowsUpdate: search Windows Update, not the configured
    // WSUS source.
    private const int ServerSelectionWindowsUpdate = 2;

    /// <summary>
    /// ResultCode values of the update operation; 2 and 3 are the only ones treated as success.
    /// </summary>
    private const int Succeeded = 2;
    private const int SucceededWithErrors = 3;

    public static List<DriverUpdate> Search(IReadOnlyList<InstalledDevice> installed)
    {
        dynamic session = Com.Create("Microsoft.Update.Session");
        dynamic searcher = session.CreateUpdateSearcher();
        searcher.ServerSelection = ServerSelectionWindowsUpdate;

        // Hidden updates and ones already installed are never returned.
        dynamic result = searcher.Search("IsInstalled=0 and IsHidden=0 and Type='Driver'");

        var updates = new List<DriverUpdate>();
        foreach (dynamic item in (IEnumerable)result.Updates)
        {
            string hardwareId = item.DriverHardwareID;
            string title = item.Title;
            // The first device listing the hardware ID wins; with no match the installed version
            // stays blank.
            InstalledDevice? device = installed.FirstOrDefault(d =>
                d.HardwareIds.Contains(hardwareId, StringComparer.OrdinalIgnoreCase));

            updates.Add(new DriverUpdate
            {
                Device = item.DriverModel,
                Source = "Windows Update",
                InstalledVersion = device?.DriverVersion ?? "",

                // Windows Update's driver titles end in the version itself, e.g.
                // "... - Display - 32.0.101.8628" or "(10.31.2.2601)".
                // Unparseable is left blank.
                AvailableVersion = VersionAtEndOfTitle().Match(title).Groups[1].Value,

                ReleaseDate = item.DriverVerDate,
                SizeBytes = (long)(decimal)item.MaxDownloadSize,
                WindowsUpdateItem = item,
                Status = "Update available",
            });
        }
        return updates;
    }

    /// <summary>
    /// Call this before Install for the same update object.
    /// </summary>
    public static void Download(object update)
    {
        dynamic session = Com.Create("Microsoft.Update.Session");
        dynamic downloader = session.CreateUpdateDownloader();
        downloader.Updates = SingleUpdateCollection(update);
        ThrowIfFailed(downloader.Download());
    }

    // Returns whether the driver requires a reboot to finish installing.
    public static bool Install(object update)
    {
        dynamic item = update;
        if (!item.EulaAccepted)
            item.AcceptEula();

        // The installer object has to belong to an update session, so the
        // session is created here as well as in Download.
        dynamic session = Com.Create("Microsoft.Update.Session");
        dynamic installer = session.CreateUpdateInstaller();
        installer.Updates = SingleUpdateCollection(update);
        var result = installer.Install();
        ThrowIfFailed(result);

        return (bool)result.RebootRequired;
    }

    private static dynamic SingleUpdateCollection(object update)
    {
        dynamic coll = Com.Create("Microsoft.Update.UpdateColl");
        coll.Add(update);
        return coll;
    }

    private static void ThrowIfFailed(object result)
    {
        dynamic r = result;
        int code = r.ResultCode;
        // A partial success is accepted; every other code, including aborted, throws.
        if (code is Succeeded or SucceededWithErrors)
            return;

        // The collection only ever holds one update, so index 0 is that update's own result.
        int hr = r.GetUpdateResult(0).HResult;
        throw new COMException($"Windows Update error 0x{hr:X8}", hr);
    }

    /// <summary>
    /// Needs two to four dotted numbers at the very end, e.g. "(10.31.2.2601)" gives
    /// "10.31.2.2601", while a title ending in a lone "7" gives blank.
    /// </summary>
    [GeneratedRegex(@"(\d+(?:\.\d+){1,3})\)?$")]
    private static partial Regex VersionAtEndOfTitle();
}
