namespace DRALATO.Passkey.Helpers;

/// <summary>Where this app keeps its files, always under the user's LocalAppData, never elsewhere on disk.</summary>
public static class AppPaths
{
    /// <summary>&lt;LocalAppData&gt;\DRALATO\Passkey\</summary>
    public static string Root { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRALATO", "Passkey");

    public static string SettingsFile => Path.Combine(Root, "settings.json");

    public static string Logs => Path.Combine(Root, "Logs");

    /// <summary>
    /// Creating existing folders is harmless, so this can be called before every write.
    /// </summary>
    public static void EnsureCreated()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(Logs);
    }
}
