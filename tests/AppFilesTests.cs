/*
 * Checks the files the app keeps under AppPaths. Settings must survive a save and a reload, and
 * bad or out-of-range settings files fall back to defaults or are clamped. Log lines reach
 * listeners and a dated file, and old logs are pruned by age. Key-model names come from the cache
 * file that TestSetup writes.
 */
using DRALATO.Passkey.Helpers;
using DRALATO.Passkey.Services;

namespace DRALATO.Passkey.Tests;

/// <summary>The settings file, the log and the key-model cache under AppPaths; one class, so one test at a time.</summary>
public class AppFilesTests
{
    [Fact]
    public void Settings_KeyOnlySaved_ThenLoaded()
    {
        // A second SettingsService reads the values back, so they must come from the file and not
        // from memory.
        var saved = new SettingsService();
        saved.Current.SecurityKeyOnly = false;
        saved.Current.TenantId = "contoso.example";
        saved.Save();

        var loaded = new SettingsService();
        loaded.Load();

        Assert.False(loaded.Current.SecurityKeyOnly);
        Assert.Equal("contoso.example", loaded.Current.TenantId);
    }

    /// <summary>
    /// A length of 20 is clamped down to 12 and 2 up to 6, and unreadable JSON gives the defaults
    /// of 8 with key-only on. The second row also shows that a missing SecurityKeyOnly reads as
    /// true.
    /// </summary>
    [Theory]
    [InlineData("""{"SuggestedPinLength": 20, "SecurityKeyOnly": false}""", 12, false)]
    [InlineData("""{"SuggestedPinLength": 2}""", 6, true)]
    [InlineData("{ not json", 8, true)]
    public void Settings_ClampedOrDefaults(string file, int pinLength, bool keyOnly)
    {
        AppPaths.EnsureCreated();
        File.WriteAllText(AppPaths.SettingsFile, file);
        var settings = new SettingsService();
        settings.Load();
        Assert.Equal(pinLength, settings.Current.SuggestedPinLength);
        Assert.Equal(keyOnly, settings.Current.SecurityKeyOnly);
    }

    [Fact]
    public void Log_LineReachesListenersAndTheDaysFile()
    {
        var seen = new List<(string, LogLevel)>();
        Action<string, LogLevel> listener = (line, level) => { lock (seen) seen.Add((line, level)); };
        Logger.LineWritten += listener;
        // Removing the handler in finally stops the static event from reaching this list after the
        // test ends.
        try { Logger.Warning("a test line"); }
        finally { Logger.LineWritten -= listener; }

        Assert.Contains(("a test line", LogLevel.Warning), seen);
        // Single requires exactly one log file whose name holds today's date.
        var file = Directory.GetFiles(AppPaths.Logs, $"*{DateTime.Now:yyyy-MM-dd}*.log").Single();
        Assert.Contains("a test line", File.ReadAllText(file));
    }

    [Fact]
    public void Log_CleanupRemovesOnlyOldFiles()
    {
        AppPaths.EnsureCreated();
        var old = Path.Combine(AppPaths.Logs, "passkey-2020-01-01.log");
        var recent = Path.Combine(AppPaths.Logs, "passkey-recent.log");
        File.WriteAllText(old, "old");
        File.WriteAllText(recent, "recent");
        // The write times sit one day on each side of the 30-day limit passed below.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-31));
        File.SetLastWriteTimeUtc(recent, DateTime.UtcNow.AddDays(-29));

        Logger.CleanupOldLogs(30);

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
    }

    [Fact]
    public async Task KeyModels_NamesFromTheCache()
    {
        // The cache spells this AAGUID in upper case, so the mixed-case match shows that lookups
        // ignore case. An AAGUID the cache lacks gets "unknown model" and fails TryLookup.
        Assert.Equal("YubiKey 5 Series", await KeyModels.NameAsync("CB69481E-8ff7-4039-93ec-0a2729a154a8"));
        Assert.Equal("unknown model", await KeyModels.NameAsync("00000000-0000-0000-0000-000000000000"));
        Assert.True(KeyModels.TryLookup("cb69481e-8ff7-4039-93ec-0a2729a154a8", out var model));
        Assert.Equal("YubiKey 5 Series", model);
        Assert.False(KeyModels.TryLookup("00000000-0000-0000-0000-000000000000", out _));
    }
}
