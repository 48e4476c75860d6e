/*
 * One shared client sends this User-Agent with each request.
 */
using System.Net.Http;

namespace DriverUpdater;

internal static class Web
{
	public static readonly HttpClient Client = new()
	{
		DefaultRequestHeaders = { { "User-Agent", "DriverUpdater/0.1" } }
	};
}
