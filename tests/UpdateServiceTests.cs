/*
 * Checks that UpdateService offers a release only when latest.json names a newer version whose
 * download lies on the expected downloads host. Requests go to the DownloadsServer stub instead of
 * the network.
 */
using DRALATO.Passkey.Services;
using Stubs.Downloads;

namespace DRALATO.Passkey.Tests;

public class UpdateServiceTests
{
    private static readonly DownloadsServer Downloads = new();

    /// <summary>
    /// The static constructor runs once, so all rows share one stub and change only its LatestJson.
    /// </summary>
    static UpdateServiceTests() => UpdateService.Http = new HttpClient(Downloads);

    private static string Latest(string version, string url) => $$"""
        {"version": "{{version}}", "notes": "Faster look-ups.",
         "app": {"url": "{{url}}", "sha256": "{{new string('A', 64)}}", "size": 1234} }
        """;

    [Theory]
    [InlineData("9.0.0", "https://downloads.contoso.example/passkey/9.0.0/Passkey.exe", true)]
    [InlineData("1.4.0", "https://downloads.contoso.example/passkey/1.4.0/Passkey.exe", false)]
    [InlineData("9.0.0", "https://elsewhere.example/Passkey.exe", false)]
    public async Task CheckForUpdates_OffersOnlyANewerReleaseOnTheDownloadsHost(string version, string url, bool offered)
    {
        Downloads.LatestJson = Latest(version, url);

        var release = await new UpdateService().CheckAsync();

        Assert.Equal(offered, release is not null);
        if (release is null) return;
        Assert.Equal(new Version(9, 0, 0), release.Version);
        // The upper-case hash in the file comes back in lower case.
        Assert.Equal(new string('a', 64), release.Sha256);
        Assert.Equal(1234, release.Size);
        Assert.Equal("Faster look-ups.", release.Notes);
    }
}
