/*
 * Puts one vendor package into an unpacked folder and reuses that folder. UnpackAsync caches the
 * running task, so repeated calls share one download, and a failed task is dropped so a later call
 * can retry. The task skips all work if the folder exists. Otherwise it downloads with retries,
 * checks the signature, unpacks into a sibling .partial folder and renames that folder. The
 * downloaded file is deleted whether or not these steps succeed.
 */
using System.IO;
using System.Net.Http;

namespace DriverUpdater;

// Downloads, verifies and unpacks one vendor's driver package.
internal sealed class VendorPackage
{
	private readonly Uri _url;
	private readonly Uri _referrer;
	private readonly string _signer;
	private readonly string _folder;
	private readonly Func<string, string, Task> _unpack;
	private Task<string>? _unpacked;

	public bool KeepAfterInstall { get; init; }

	public VendorPackage(Uri url, Uri referrer, string signer, string folder, Func<string, string, Task> unpack)
	{
		_url = url;
		_referrer = referrer;
		_signer = signer;
		_folder = folder;
		_unpack = unpack;
	}

	/// <summary>
	/// A URL ending in /files/pkg.cab maps to DriverUpdater\pkg under the temp folder.
	/// </summary>
	public static string TempFolderFor(Uri url)
	{
		return Path.Combine(Path.GetTempPath(), "DriverUpdater", Path.GetFileNameWithoutExtension(url.LocalPath));
	}

	public async Task<string> UnpackAsync(Action<string> status)
	{
		// Only the first caller's status callback gets progress from the shared task.
		_unpacked ??= DownloadAndUnpackAsync(status);
		try
		{
			return await _unpacked;
		}
		catch
		{
			_unpacked = null;
			throw;
		}
	}

	public void Delete()
	{
		_unpacked = null;
		if (Directory.Exists(_folder))
		{
			Directory.Delete(_folder, true);
		}
	}

	private async Task<string> DownloadAndUnpackAsync(Action<string> status)
	{
		if (Directory.Exists(_folder))
		{
			return _folder;
		}

		var parent = Path.GetDirectoryName(_folder)!;
		Directory.CreateDirectory(parent);
		var download = Path.Combine(parent, Path.GetFileName(_url.LocalPath));
		var partial = _folder + ".partial";
		try
		{
			await DownloadAsync(download, status);
			status("Checking signature");
			if (!await Task.Run(() => Authenticode.IsSignedBy(download, _signer)))
			{
				throw new InvalidOperationException("The download isn't signed by " + _signer + ", so it was deleted");
			}

			status("Unpacking");
			if (Directory.Exists(partial))
			{
				Directory.Delete(partial, true);
			}

			// Work in a separate folder, so a cancelled unpack can't be mistaken for a
			// finished one the next time the folder is checked.
			await _unpack(download, partial);
			Directory.Move(partial, _folder);
			return _folder;
		}
		finally
		{
			// Runs on success and failure, including a rejected signature, so the archive is
			// removed either way.
			File.Delete(download);
			if (Directory.Exists(partial))
			{
				Directory.Delete(partial, true);
			}
		}
	}

	private async Task DownloadAsync(string path, Action<string> status)
	{
		// A download that fails partway through is retried a few times; a connection lost while
		// the body is read surfaces as an IOException rather than an HttpRequestException.
		for (var attempt = 1; ; attempt++)
		{
			try
			{
				await DownloadOnceAsync(path, status);
				return;
			}
			catch (Exception e) when (e is HttpRequestException or IOException && attempt < 3)
			{
				// The first two attempts wait 2 and 4 seconds before retrying; a third failure, or
				// any other exception type, propagates. A failed status code also throws
				// HttpRequestException and is retried.
				await Task.Delay(attempt * 2000);
			}
		}
	}

	private async Task DownloadOnceAsync(string path, Action<string> status)
	{
		using var request = new HttpRequestMessage(HttpMethod.Get, _url);
		request.Headers.Referrer = _referrer;
		using var response = await Web.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
		response.EnsureSuccessStatusCode();
		var totalBytes = response.Content.Headers.ContentLength;
		await using var source = await response.Content.ReadAsStreamAsync();
		// File.Create truncates, so a retry starts the file over.
		await using var target = File.Create(path);
		var buffer = new byte[1024 * 1024];
		long receivedBytes = 0;
		int read;
		while ((read = await source.ReadAsync(buffer)) > 0)
		{
			await target.WriteAsync(buffer.AsMemory(0, read));
			receivedBytes += read;
			// With a known length, 5 MB of 20 MB shows 25%; a missing or zero length shows whole
			// megabytes.
			status(totalBytes > 0
				? $"Downloading {receivedBytes * 100 / totalBytes.Value}%"
				: $"Downloading {receivedBytes / 1048576} MB");
		}
	}
}
