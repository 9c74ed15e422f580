using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Text.Json;

namespace DRALATO.Passkey.Services;

/// <summary>
/// Friendly model names for the AAGUID of the key provisioned, from a community list.
/// Cached locally so this isn't fetched all the time.
/// </summary>
public static class KeyModels
{
    private const string ListUrl = "https://raw.githubusercontent.com/passkeydeveloper/passkey-authenticator-aaguids/main/combined_aaguid.json";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private static string CacheFile => Path.Combine(Helpers.AppPaths.Root, "aaguid-names.json");

    private static Dictionary<string, string>? _names;

    /// <summary>The model name, or "unknown model" if it isn't known or the list can't be loaded.</summary>
    public static async Task<string> NameAsync(string aaguid)
    {
        try
        {
            // Loaded once per process and kept; a failed load leaves it null, so the next call
            // tries again.
            _names ??= await LoadAsync();
            // Keys are stored lower-cased by Parse, so the lookup must lower-case too or
            // mixed-case AAGUIDs would miss.
            if (_names.TryGetValue(aaguid.ToLowerInvariant(), out var name)) return name;
        }
        catch (Exception ex) { Helpers.Logger.Debug("Key model names not available: " + ex.Message); }
        return "unknown model";
    }

    /// <summary>The model name from the names already loaded by NameAsync; false when it isn't known yet.</summary>
    public static bool TryLookup(string aaguid, [NotNullWhen(true)] out string? model)
    {
        model = null;
        return _names?.TryGetValue(aaguid.ToLowerInvariant(), out model) == true;
    }

    /// <summary>
    /// A cache younger than 30 days is used without touching the network; an older one is still the
    /// fallback when the fetch fails.
    /// </summary>
    private static async Task<Dictionary<string, string>> LoadAsync()
    {
        // Refresh from the network at most every 30 days.
        if (File.Exists(CacheFile) && File.GetLastWriteTimeUtc(CacheFile) > DateTime.UtcNow.AddDays(-30))
        {
            // A damaged cache counts as stale, so the list is fetched again.
            try { return Parse(await File.ReadAllTextAsync(CacheFile)); }
            catch { }
        }
        try
        {
            var json = await Http.GetStringAsync(ListUrl);
            // Parsed before writing, so a reply that isn't the expected JSON array throws here and
            // never replaces the cache.
            var names = Parse(json);
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFile)!);
            await File.WriteAllTextAsync(CacheFile, json);
            return names;
        }
        catch (Exception ex)
        {
            Helpers.Logger.Debug("Couldn't fetch AAGUID names (" + ex.Message + "); " + (File.Exists(CacheFile) ? "using the cache" : "none cached"));
            if (File.Exists(CacheFile)) return Parse(await File.ReadAllTextAsync(CacheFile));
            // An empty map is returned rather than null, so every lookup answers "unknown model"
            // until the process restarts.
            return new Dictionary<string, string>();
        }
    }

    private static Dictionary<string, string> Parse(string json)
    {
        var names = new Dictionary<string, string>();
        using var doc = JsonDocument.Parse(json);
        foreach (var entry in doc.RootElement.EnumerateArray())
        {
            var aaguid = entry.GetProperty("aaguid").GetString();
            // Entries with a null aaguid are skipped; a missing "aaguid" or "name" property throws
            // and fails the whole parse.
            if (aaguid is null) continue;
            var name = entry.GetProperty("name").GetString();
            // A later duplicate AAGUID overwrites the earlier one.
            names[aaguid.ToLowerInvariant()] = string.IsNullOrWhiteSpace(name) ? "unnamed model" : name;
        }
        return names;
    }
}
