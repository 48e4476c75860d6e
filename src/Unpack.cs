/*
 * Runs external extractors as hidden processes and waits until they and the processes they start
 * have finished. RunAsync puts the started process in a new job object and reads its output and
 * error streams. It then waits for the process to exit and polls the job's active process count
 * until it reaches zero, giving up after ten minutes. Only then does it check the exit code.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace DriverUpdater;

internal static class Unpack
{
	private const int JobObjectBasicAccountingInformation = 1;
	private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);

	[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern SafeFileHandle CreateJobObjectW(IntPtr attributes, string? name);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern bool AssignProcessToJobObject(SafeFileHandle job, IntPtr process);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern bool QueryInformationJobObject(SafeFileHandle job, int infoClass, out JobAccounting info, int length, IntPtr returnLength);

	[StructLayout(LayoutKind.Sequential)]
	private struct JobAccounting
	{
		public long TotalUserTime, TotalKernelTime;
		public long ThisPeriodTotalUserTime, ThisPeriodTotalKernelTime;
		public uint TotalPageFaultCount, TotalProcesses, ActiveProcesses, TotalTerminatedProcesses;
	}

	// tar.exe is built into Windows and unpacks .cab and .zip files.
	public static Task WithTarAsync(string package, string folder)
	{
		Directory.CreateDirectory(folder);
		return RunAsync(Path.Combine(Environment.SystemDirectory, "tar.exe"), $"-xf \"{package}\" -C \"{folder}\"");
	}

	public static string? SevenZipPath()
	{
		using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
		using var key7 = key.OpenSubKey(@"SOFTWARE\7-Zip");
		// Reads the 64-bit registry view and prefers Path64 over Path; a missing key, missing
		// values or a non-string value return null.
		if ((key7?.GetValue("Path64") ?? key7?.GetValue("Path")) is not string folder)
		{
			return null;
		}

		var path = Path.Combine(folder, "7z.exe");
		return File.Exists(path) ? path : null;
	}

	// A failure keeps the tool's own error output in its message.
	public static async Task RunAsync(string exe, string arguments)
	{
		var start = new ProcessStartInfo(exe, arguments){ UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
		using var job = CreateJobObjectW(IntPtr.Zero, null);
		using var process = Process.Start(start)!;
		if (job.IsInvalid || !AssignProcessToJobObject(job, process.Handle))
		{
			throw new InvalidOperationException("Couldn't track the processes " + Path.GetFileName(exe) + " starts");
		}

		// The extractor may spawn child processes that outlive it. Waiting only for the main
		// process would leave those children with the archive or driver tree still open.
		var output = process.StandardOutput.ReadToEndAsync();
		// Standard output is drained concurrently, so neither redirected pipe can fill up and
		// stall the tool.
		var errors = await process.StandardError.ReadToEndAsync();
		await output;
		await process.WaitForExitAsync();
		// The exit code is checked only after the job empties, so a failing tool's children are
		// still waited for.
		await WaitUntilEmptyAsync(job, Path.GetFileName(exe));
		if (process.ExitCode != 0)
		{
			throw new InvalidOperationException($"{Path.GetFileName(exe)} failed with exit code {process.ExitCode}. {errors.Trim()}".Trim());
		}
	}

	private static async Task WaitUntilEmptyAsync(SafeFileHandle job, string tool)
	{
		var watch = Stopwatch.StartNew();
		// Polls every 250 ms; the limit counts from the main process's exit.
		while (ActiveProcesses(job) > 0)
		{
			if (watch.Elapsed > Timeout)
			{
				throw new TimeoutException($"{tool} was still running after {Timeout.TotalMinutes} minutes");
			}

			await Task.Delay(250);
		}
	}

	private static uint ActiveProcesses(SafeFileHandle job)
	{
		// A failed query throws; returning zero would end the wait early.
		return !QueryInformationJobObject(job, JobObjectBasicAccountingInformation, out var info, Marshal.SizeOf<JobAccounting>(), IntPtr.Zero)
			? throw new InvalidOperationException("Couldn't read the tool's process list")
			: info.ActiveProcesses;
	}
}
