using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using DRALATO.Passkey.Helpers;

namespace DRALATO.Passkey.Services;

/// <summary>
/// Update check against the published latest.json. The install swaps the running file for the
/// download once its SHA-256 checks out.
/// </summary>
public sealed class UpdateService
{
    private static HttpClient CreateClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("DRALATO-Passkey/" + Links.VersionText);
        return c;
    }

    // Settable so a test can hand the check a stand-in for the downloads server.
    internal static HttpClient Http { get; set; } = CreateClient();

    private const string LatestUrl = "https://downloads.contoso.example/passkey/latest.json";

    /// <summary>Set by machine policy: turns off the update check, for a machine that's updated by an
    /// organisation's own tooling.</summary>
    public static bool ManagedByOrganisation
    {
        get
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Contoso\Passkey Manager");
                // Only a DWORD of exactly 1 counts; a string "1" or a missing key leaves updates
                // on.
                return key?.GetValue("ManagedUpdates") is int v && v == 1;
            }
            catch { return false; }
        }
    }

    public static Version Current
    {
        get
        {
            var v = typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0);
            // Build is -1 when unset; clamping to 0 keeps the three-part comparison with
            // latest.json consistent.
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0));
        }
    }

    /// <summary>
    /// The release on offer, or null if there isn't one or the check can't be done. Never throws, because this
    /// runs at start-up and from a network that may not be there. CT lets an in-flight check be stopped at close.
    /// </summary>
    public async Task<ReleaseInfo?> CheckAsync(CancellationToken ct = default)
    {
        if (ManagedByOrganisation) { Logger.Info("Updates are managed by the organisation; not checking"); return null; }
        try
        {
            // The timestamp query keeps caches between here and the server from returning a stale
            // latest.json.
            var json = await Http.GetStringAsync(LatestUrl + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var app = root.GetProperty("app");
            var release = new ReleaseInfo
            {
                Version = Version.Parse(root.GetProperty("version").GetString() ?? "0.0.0"),
                Url = app.GetProperty("url").GetString() ?? "",
                Sha256 = (app.GetProperty("sha256").GetString() ?? "").ToLowerInvariant(),
                Size = app.TryGetProperty("size", out var size) && size.TryGetInt64(out var bytes) ? bytes : 0,
                Notes = root.TryGetProperty("notes", out var notes) ? notes.GetString() ?? "" : ""
            };

            // Belt and braces against a bad latest.json: only take URLs on our own downloads host.
            if (!release.Url.StartsWith("https://downloads.contoso.example/", StringComparison.OrdinalIgnoreCase) || release.Sha256.Length != 64)
            {
                Logger.Warning("latest.json doesn't point at downloads.contoso.example with a SHA-256; ignoring it");
                return null;
            }

            Logger.Info($"Latest release {release.Version}, running {Current}");
            // Only a strictly newer version is offered; equal or older returns null.
            return release.Version > Current ? release : null;
        }
        catch (Exception ex)
        {
            Logger.Info("Update check skipped: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Swaps in a downloaded release once its SHA-256 checks out. Windows won't overwrite a running exe,
    /// but it will rename one, so the new file is staged, verified, and then the running one is moved
    /// aside; if the swap fails, it's moved back. Returns the new path to relaunch, or null if this
    /// folder isn't writable (then the caller should hand over to the browser).
    /// </summary>
    public async Task<string?> ApplyAsync(ReleaseInfo release, IProgress<string>? progress, CancellationToken ct = default)
    {
        var exe = Environment.ProcessPath;
        // Only a real .exe path can be swapped; otherwise the caller falls back to the browser.
        if (string.IsNullOrEmpty(exe) || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return null;

        // Staged beside the running exe so the later moves stay in one folder.
        var incoming = exe + ".new";
        var old = exe + ".old";

        try
        {
            progress?.Report($"Downloading {release.Version}…");
            using (var resp = await Http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                resp.EnsureSuccessStatusCode();
                await using var input = await resp.Content.ReadAsStreamAsync(ct);
                await using var output = new FileStream(incoming, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
                await input.CopyToAsync(output, ct);
            }
        }
        catch (UnauthorizedAccessException)
        {
            Logger.Info("Can't write to " + Path.GetDirectoryName(exe));
            return null;
        }

        progress?.Report("Checking the SHA-256…");
        await using (var stream = File.OpenRead(incoming))
        {
            var hash = await SHA256.HashDataAsync(stream, ct);
            var actual = Convert.ToHexString(hash).ToLowerInvariant();
            if (actual != release.Sha256)
            {
                // A mismatched download is deleted so it can never be moved into place. It is closed
                // first, because Windows won't delete a file that is still open.
                await stream.DisposeAsync();
                File.Delete(incoming);
                throw new InvalidDataException("The download didn't match the published checksum, so it wasn't installed. Try again later.");
            }
        }

        progress?.Report("Installing…");
        // A stale .old left by an earlier update may still be locked; its removal failing is
        // ignored because the next move overwrites it.
        try { if (File.Exists(old)) File.Delete(old); } catch { }
        // A running exe can be renamed though not overwritten, which frees its name for the new
        // file.
        File.Move(exe, old, overwrite: true);
        try
        {
            File.Move(incoming, exe);
        }
        catch
        {
            File.Move(old, exe);    // put the old one back so there's something that runs
            throw;
        }
        Logger.Info($"Updated in place to {release.Version}");
        return exe;
    }

    /// <summary>Deletes the renamed previous version left behind by an update. Anything here that fails
    /// must never block the app, so every attempt has its own catch.</summary>
    public static async Task CleanUpAfterUpdateAsync()
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return;
        // Up to five tries a second apart, since the previous process may still hold the file just
        // after relaunch.
        for (var i = 0; i < 5; i++)
        {
            try
            {
                if (File.Exists(exe + ".old")) File.Delete(exe + ".old");
                return;
            }
            catch { await Task.Delay(1000); }
        }
    }
}

/// <summary>A release offered by latest.json.</summary>
public sealed class ReleaseInfo
{
    public Version Version { get; init; } = new(0, 0, 0);
    public string Url { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public long Size { get; init; }
    public string Notes { get; init; } = "";
}
