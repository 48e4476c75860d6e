using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace DriverUpdater;

// The driver inf files under a folder. Each carries a DriverVer line naming the driver's version
// and the day it was written, and the hardware ids of the devices it installs for.
internal sealed partial class InfFiles
{
    private readonly List<(string Path, string Text)> infs;

    private InfFiles(List<(string Path, string Text)> infs) => this.infs = infs;

    /// <summary>
    /// Files are sorted by path so MaxBy, which keeps the first of equal versions, picks the same
    /// file on every run.
    /// </summary>
    public static InfFiles Load(string folder) =>
        new(Directory.EnumerateFiles(folder, "*.inf", SearchOption.AllDirectories)
                     .Order(StringComparer.OrdinalIgnoreCase)
                     .Select(path => (path, text: ReadInf(path)))
                     .ToList());

    // The newest driver these inf files carry for a device, by the first of its ids, in the order
    // the device lists them, that any file names. Class-code ids are skipped.
    public DriverInf? FindFor(InstalledDevice device)
    {
        // Ids are tried in the device's own order, so a match on an earlier, more specific id wins
        // even when a later id has a newer driver.
        foreach (var id in device.AllIds.Where(NamesTheDevice))
        {
            var found = infs
                .Where(inf => ListsId(inf.Text, id))
                .Select(inf => ParseDriverVer(inf.Path, inf.Text, id))
                .OfType<DriverInf>()
                .MaxBy(inf => inf.Version);
            // Null means no file both lists this id and carries a readable DriverVer line, so the
            // next id is tried.
            if (found is not null) return found;
        }
        return null;
    }

    /// <summary>
    /// Class-code ids would match inf files for unrelated devices of the same class.
    /// </summary>
    private static bool NamesTheDevice(string id) =>
        !id.Contains("CC_", StringComparison.OrdinalIgnoreCase)
        && !id.Contains("Class_", StringComparison.OrdinalIgnoreCase);

    // Whether an inf's text lists the id as a whole hardware id rather than one embedded in a longer
    // one.
    private static bool ListsId(string text, string id)
    {
        // The search restarts one character past each hit, so a rejected embedded occurrence does
        // not hide a whole one later in the text.
        for (var at = text.IndexOf(id, StringComparison.OrdinalIgnoreCase);
             at >= 0; at = text.IndexOf(id, at + 1, StringComparison.OrdinalIgnoreCase))
        {
            // A match counts only with no id character on either side, so "PCI\VEN_10DE&DEV_1347"
            // does not match inside "PCI\VEN_10DE&DEV_1347&SUBSYS_E002152D".
            var before = at > 0 && IsIdCharacter(text[at - 1]);
            var after = at + id.Length < text.Length && IsIdCharacter(text[at + id.Length]);
            if (!before && !after) return true;
        }
        return false;
    }

    private static bool IsIdCharacter(char c) =>
        char.IsLetterOrDigit(c) || c is '\\' or '_' or '&';

    private static DriverInf? ParseDriverVer(string path, string text, string id)
    {
        var match = DriverVerLine().Match(text);
        // Only the first DriverVer line in the file is read; a file without one, or with an
        // unparsable version, gives no driver.
        if (!match.Success || !Version.TryParse(match.Groups["version"].Value, out var version))
            return null;
        // An unreadable date still yields the driver, just with no date.
        return new(path, id, version,
            DateTime.TryParseExact(match.Groups["date"].Value, "MM/dd/yyyy",
                                   CultureInfo.InvariantCulture,
                                   DateTimeStyles.None, out var date)
                ? date : null);
    }

    // Latin-1 rather than ASCII: the inf files may name devices in characters beyond ASCII. The match
    // is on hardware ids, which are ASCII whatever else the text holds.
    private static string ReadInf(string path)
    {
        using var stream = new StreamReader(path, Encoding.Latin1);
        return stream.ReadToEnd();
    }

    [GeneratedRegex(
        @"^\s*DriverVer\s*=\s*(?<date>[\d/]+)\s*,\s*(?<version>[\d.]+)",
        RegexOptions.IgnoreCase
            | RegexOptions.Multiline)]
    private static partial Regex DriverVerLine();
}
