using System.Diagnostics;
using System.Reflection;

namespace DRALATO.Passkey.Helpers;

/// <summary>
/// The download folder, along with the site and help pages.
/// </summary>
public static class Links
{
    public const string ProductName = "DRALATO Passkey Manager";

    public const string Website = "https://www.contoso.example";
    public const string Docs = "https://docs.contoso.example/passkey/";
    public const string WhatsNew = "https://docs.contoso.example/passkey/whats-new/";
    public const string Downloads = "https://downloads.contoso.example/passkey/";
    public const string Contact = "https://www.contoso.example/contact/";

    /// <summary>The Windows setting for security keys, for anyone whose key hasn't shown up.</summary>
    public const string WindowsSecurityKeySettings = "ms-settings:signinoptions-launchsecuritykeyenrollment";

    /// <summary>"" for a stable release; a label such as "preview" otherwise, shown after the version.</summary>
    public const string ReleaseLabel = "preview";

    /// <summary>
    /// Three parts only, with an unset build shown as 0, matching UpdateService.Current.
    /// </summary>
    public static string VersionText => Assembly.GetExecutingAssembly().GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}"
        : "0.0.0";

    /// <summary>
    /// An empty label shows just the number; otherwise e.g. "1.4.0 preview".
    /// </summary>
    public static string VersionDisplay => ReleaseLabel is { Length: > 0 }
        ? VersionText + " " + ReleaseLabel
        : VersionText;

    public static void Open(string url)
    {
        try
        {
            // Shell execution lets the same call open web addresses and ms-settings: URIs.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Logger.Warning("Could not open " + url + ": " + ex.Message);
            // When nothing can open it, the address is shown so it can be copied by hand.
            System.Windows.MessageBox.Show("Couldn't open your browser. The address is:\n\n" + url,
                ProductName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
    }
}
