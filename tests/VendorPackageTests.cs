using System.Net;
using System.Net.Sockets;
using System.Text;
using DriverUpdater;
using Xunit;

// The download step of installing a vendor package.
public sealed class VendorPackageTests : IDisposable
{
    readonly DirectoryInfo folder = Directory.CreateTempSubdirectory();

    public void Dispose() => folder.Delete(recursive: true);

    [Fact]
    public async Task ADownloadCutOffPartwayIsRetried()
    {
        using var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var requests = 0;
        // The first response ends after 4 of its 10 bytes; the next one is whole.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await server.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var reader = new StreamReader(stream);
                while (await reader.ReadLineAsync() is { Length: > 0 }) { }
                var body = ++requests == 1 ? "MZ01" : "MZ01234567";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(
                    "HTTP/1.1 200 OK\r\nContent-Length: 10\r\nConnection: close\r\n\r\n" + body));
            }
        });
        var url = new Uri($"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/package.exe");
        var package = new VendorPackage(url, url, "AMD", Path.Combine(folder.FullName, "package"),
            (_, _) => Task.CompletedTask);
        var statuses = new List<string>();

        // The test file is unsigned, so the signature check fails after the download.
        await Assert.ThrowsAnyAsync<Exception>(() => package.UnpackAsync(statuses.Add));
        Assert.Equal(2, requests);
        Assert.Contains("Checking signature", statuses);
    }
}
