using System;
using System.Windows;
using DRALATO.Passkey.Helpers;

namespace DRALATO.Passkey;

public partial class SplashScreen : Window
{
    public SplashScreen()
    {
        InitializeComponent();

        try
        {
            txtVersion.Text = "Version " + Links.VersionDisplay;
        }
        catch
        {
            // Any failure reading the version still leaves a readable label instead of stopping
            // the window from opening.
            txtVersion.Text = "Version";
        }
    }

    /// <summary>
    /// Shows the updating banner on the splash: the version line shows the jump
    /// and the tagline explains the in-place update.
    /// </summary>
    public void ShowUpdate(string from, string to)
    {
        // Sets controls directly without the dispatcher, so this must be called on the window's
        // own thread.
        Title = "Updating DRALATO Passkey Manager";
        txtUpdating.Visibility      = Visibility.Visible;
        txtVersion.Text             = $"Version {from} → {to}";
        txtTagline.Text             = "The new version is checked against its published SHA-256 before it replaces this one. The app restarts when it's done.";
        // Keeps the banner above other windows while the update runs.
        Topmost                     = true;
    }

    /// <summary>
    /// Switches the bar between indeterminate (no value known) and determinate.
    /// </summary>
    public void SetProgress(double? percent)
    {
        // Invoke blocks the calling thread until the UI thread has applied the change, so progress
        // updates stay in call order.
        Dispatcher.Invoke(() =>
        {
            progressBar.IsIndeterminate = percent is null;
            // Values outside 0–100 are clamped, so 130 shows a full bar and -5 an empty one; null
            // leaves the last value in place and only switches the bar to indeterminate.
            if (percent is { } p) progressBar.Value = Math.Clamp(p, 0, 100);
        });
    }

    /// <summary>
    /// Sets the status line; safe to call from a background thread.
    /// </summary>
    public void UpdateStatus(string status)
    {
        // Invoke waits for the UI thread, so a caller running on the UI thread updates at once and
        // a background caller blocks until the text is set.
        Dispatcher.Invoke(() => txtStatus.Text = status);
    }
}
