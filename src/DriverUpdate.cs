/*
 * Holds one device's available update for a view row, with the objects an install needs. Only
 * IsSelected and Status can change after creation, and each raises PropertyChanged only when its
 * value actually differs.
 */
namespace DriverUpdater;

// One available update for one device, as a View row.
internal sealed class DriverUpdate : System.ComponentModel.INotifyPropertyChanged
{
    public required string Device { get; init; }
    public string InstalledVersion { get; init; } = "";
    public string AvailableVersion { get; init; } = "";
    public required string Source { get; init; }
    public DateTime? ReleaseDate { get; init; }
    public long? SizeBytes { get; init; }
    /// <summary>
    /// Converts bytes to mebibytes with at most one decimal, e.g. 1572864 gives "1.5 MB"; an
    /// unknown size shows as empty.
    /// </summary>
    public string SizeText => SizeBytes is { } size ? $"{size / 1048576.0:0.#} MB" : "";
    public Uri? NotesUrl { get; init; }

    // What Install hands the work to.
    public object? WindowsUpdateItem { get; init; }
    public VendorPackage? Package { get; init; }
    public InstalledDevice? TargetDevice { get; init; }
    /// <summary>
    /// True if either install route is present.
    /// </summary>
    public bool CanInstall => WindowsUpdateItem is not null || Package is not null;

    private bool isSelected;
    public bool IsSelected
    {
        get => isSelected;
        set { if (isSelected != value) { isSelected = value; Changed(); } }
    }

    private string status = "";
    // Empty until an install is asked for.
    public string Status
    {
        get => status;
        set { if (status != value) { status = value; Changed(); } }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Called from a setter, the property name arrives as "IsSelected" or "Status".
    /// </summary>
    private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? property = null) =>
        PropertyChanged?.Invoke(this, new(property));
}
