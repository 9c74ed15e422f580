/*
 * Shows the offered release's version beside the running one, plus its notes. Update closes the
 * dialog with a true result for the caller to act on, while What's new only opens the browser and
 * leaves the dialog open.
 */
using System.Windows;
using DRALATO.Passkey.Helpers;
using DRALATO.Passkey.Services;

namespace DRALATO.Passkey.Dialogs;

/// <summary>
/// The start-up prompt offering a newer release, with its published notes.
/// </summary>
public partial class UpdatePromptDialog : Window
{
    public UpdatePromptDialog(ReleaseInfo release)
    {
        InitializeComponent();
        // ToString(3) gives major.minor.build, the same three fields that VersionDisplay uses.
        txtSummary.Text = $"Version {release.Version.ToString(3)} is ready. You have {Links.VersionDisplay}.";
        txtNotes.Text = string.IsNullOrWhiteSpace(release.Notes) ? "See What's new for the details." : release.Notes;
    }

    private void Update_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void WhatsNew_Click(object sender, RoutedEventArgs e) => Links.Open(Links.WhatsNew);
}
