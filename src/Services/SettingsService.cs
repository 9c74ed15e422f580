/*
 * Holds the user's preferences and stores them as indented JSON in the app's settings file. Load
 * replaces Current from that file. Save writes Current back. Neither call throws, because failures
 * are logged as warnings.
 */
using System.IO;
using System.Text.Json;

namespace DRALATO.Passkey.Services;

/// <summary>The small JSON file under LocalAppData; nothing secret lives in it.</summary>
public sealed class AppSettings
{
    public string TenantId { get; set; } = "";
    public bool SecurityKeyOnly { get; set; } = true;
    public int SuggestedPinLength { get; set; } = 8;
    public bool CheckForUpdatesAtStart { get; set; } = true;
    public int KeepLogsDays { get; set; } = 30;
}

public sealed class SettingsService
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public AppSettings Current { get; private set; } = new();

    public void Load()
    {
        try
        {
            // With no file, Current keeps its existing value, which is defaults on first run.
            // Properties missing from the file keep their initialiser defaults.
            if (File.Exists(Helpers.AppPaths.SettingsFile))
            {
                Current = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Helpers.AppPaths.SettingsFile), Options) ?? new AppSettings();
            }
            // This also runs after defaults, so a hand-edited length of 4 becomes 6 and 20 becomes
            // 12, the same range SuggestPin clamps to.
            Current.SuggestedPinLength = Math.Clamp(Current.SuggestedPinLength, 6, 12);
        }
        catch (Exception ex)
        {
            // A corrupt file isn't a reason to block sign-in; start from defaults.
            Helpers.Logger.Warning("Settings couldn't be read (" + ex.Message + "); using defaults");
            Current = new AppSettings();
        }
    }

    public void Save()
    {
        try
        {
            // Creates the folder first, since it may not exist yet on first run.
            Helpers.AppPaths.EnsureCreated();
            File.WriteAllText(Helpers.AppPaths.SettingsFile, JsonSerializer.Serialize(Current, Options));
        }
        catch (Exception ex)
        {
            Helpers.Logger.Warning("Settings couldn't be saved: " + ex.Message);
        }
    }
}
