// Stand-in for the downloads server (downloads.contoso.example), which can't be reached here: an HttpMessageHandler
// that serves the latest.json a test gives it.
using System.Net;

namespace Stubs.Downloads;

public sealed class DownloadsServer : HttpMessageHandler
{
    public string LatestJson { get; set; } = "";

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
        Task.FromResult(request.RequestUri is { Host: "downloads.contoso.example", AbsolutePath: "/passkey/latest.json" }
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(LatestJson) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));
}
