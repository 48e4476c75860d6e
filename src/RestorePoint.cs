using System.ComponentModel;

namespace DriverUpdater;

// Installing a driver package with pnputil doesn't make Windows take a restore point, so one is
// made here.
internal static class RestorePoint
{
	private const int DeviceDriverInstall = 10;  // Reasons for SRSetRestorePoint
	private const int BeginSystemChange = 100;   // Start of the change

	/// Returns an error message instead of throwing, so a blocked restore can't hide a driver
	/// that already installed fine.
	public static string? Create(string description)
	{
		// WMI's SystemRestore class is reached through late-bound COM, so every member name below
		// is checked only at run time.
		dynamic locator = Com.Create("WbemScripting.SWbemLocator");
		int error = locator.ConnectServer(".", @"root\default").Get("SystemRestore").CreateRestorePoint(description, DeviceDriverInstall, BeginSystemChange);
		// A nonzero result is a Win32 error code, turned into its system message.
		return error == 0 ? null : new Win32Exception(error).Message;
	}
}
