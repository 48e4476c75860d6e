using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace DriverUpdater;

// The program's one window: every source's updates in one grid, and the install of the ticked rows.
internal partial class MainWindow : Window
{
    private readonly ObservableCollection<DriverUpdate> updates = [];

    public MainWindow()
    {
        InitializeComponent();
        Rows.ItemsSource = updates;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        List<InstalledDevice> devices;
        try
        {
            devices = await Task.Run(InstalledDevices.Read);
        }
        catch (Exception error)
        {
            updates.Add(Failed("Installed devices", "WMI", error));
            return;
        }
        // Task.Run keeps each check's blocking work (COM, registry, files) off the UI thread, and
        // each check's rows are listed as soon as it finishes.
        await Task.WhenAll(
            ListAsync("Windows Update", Task.Run(() => WindowsUpdate.Search(devices))),
            ListAsync("AMD", Task.Run(() => Amd.CheckGraphicsAsync(devices))),
            ListAsync("AMD chipset", Task.Run(() => Amd.CheckChipsetAsync(devices))),
            ListAsync("Intel", Task.Run(() => Intel.CheckAsync(devices))));
    }

    // A check that throws stops only itself and shows as one row of its source.
    private async Task ListAsync(string source, Task<List<DriverUpdate>> check)
    {
        try
        {
            foreach (var update in await check) updates.Add(update);
        }
        catch (Exception error)
        {
            updates.Add(Failed(source + " drivers", source, error));
        }
    }

    private static DriverUpdate Failed(string device, string source, Exception error) =>
        new() { Device = device, Source = source, Status = error.Message };

    private void OnNotes(object sender, RequestNavigateEventArgs e) =>
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });

    // Rows install one after another; a failed row shows why, and the next one goes on.
    private async void OnInstallSelected(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        button.IsEnabled = false;
        foreach (var row in updates.Where(u => u.IsSelected && u.CanInstall).ToList())
        {
            try
            {
                row.Status = await InstallAsync(row);
            }
            catch (Exception error)
            {
                row.Status = error.Message;
            }
        }
        button.IsEnabled = true;
    }

    // Status is set from worker threads too: the binding carries a property change to the UI
    // thread by itself.
    private static async Task<string> InstallAsync(DriverUpdate row)
    {
        if (row.WindowsUpdateItem is { } item)
        {
            row.Status = "Downloading";
            await Task.Run(() => WindowsUpdate.Download(item));
            row.Status = "Installing";
            return await Task.Run(() => WindowsUpdate.Install(item)) ? "Installed, restart needed" : "Installed";
        }

        var package = row.Package!;
        var folder = await Task.Run(() => package.UnpackAsync(status => row.Status = status));
        try
        {
            // Reading every inf file of the package is file work, so it stays off the UI thread too.
            var inf = await Task.Run(() => InfFiles.Load(folder).FindFor(row.TargetDevice!))
                ?? throw new InvalidOperationException("The package has no driver for " + row.Device);
            row.Status = "Creating a restore point";
            var restoreError = await Task.Run(() => RestorePoint.Create("Driver update: " + row.Device));
            row.Status = "Installing";
            var result = await AddDriverAsync(inf.Path);
            return restoreError is null ? result : $"{result} (no restore point: {restoreError})";
        }
        finally
        {
            // The chipset package stays cached for the next check.
            if (!package.KeepAfterInstall) package.Delete();
        }
    }

    private static async Task<string> AddDriverAsync(string inf)
    {
        using var process = Process.Start(new ProcessStartInfo(
            Path.Combine(Environment.SystemDirectory, "pnputil.exe"), $"/add-driver \"{inf}\" /install")
            { CreateNoWindow = true })!;
        await process.WaitForExitAsync();
        return process.ExitCode switch
        {
            0 => "Installed",
            3010 => "Installed, restart needed",
            var code => throw new InvalidOperationException("pnputil failed with exit code " + code),
        };
    }
}
