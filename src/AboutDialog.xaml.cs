using DRALATO.Passkey.Helpers;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Navigation;

namespace DRALATO.Passkey;

/// <summary>
/// The About box: shows the version, the app's folder and credits. Links go to the
/// website and the manual.
/// </summary>
public partial class AboutDialog : Window
{
    public AboutDialog()
    {
        InitializeComponent();
        // The version line and folder path are filled in only after InitializeComponent, since the
        // named text blocks don't exist before it.
        txtVersion.Text = "Version " + Links.VersionDisplay;
        txtFolder.Text = AppPaths.Root;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Website_Click(object sender, RoutedEventArgs e) => Links.Open("https://www.passkey-vendor.example");

    private void Docs_Click(object sender, RoutedEventArgs e) => Links.Open("https://docs.passkey-vendor.example/passkey/");

    /// <summary>Hyperlinks in the dialog open in the user's browser.</summary>
    private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        Links.Open(e.Uri.AbsoluteUri);
        // Marking the event handled stops the dialog's Hyperlink from trying to navigate inside
        // the window itself.
        e.Handled = true;
    }

    /// <summary>
    /// Opens the app's folder in Explorer so the user can see where logs, settings and
    /// the README actually live without having to type the path.
    /// </summary>
    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Root);
            // Explorer is given the folder quoted so a path with spaces stays one argument; the
            // folder is created first because the app may not have written anything there yet.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{AppPaths.Root}\"")
            { UseShellExecute = true });
        }
        catch { MessageBox.Show("Could not open " + AppPaths.Root, Links.ProductName, MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
}
