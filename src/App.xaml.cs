using DRALATO.Passkey.Helpers;
using DRALATO.Passkey.Services;
using Microsoft.Win32;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DRALATO.Passkey;

public partial class App : Application
{
    private readonly SettingsService _settings = new();
    private SplashScreen? _splash;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Every Window picks up the DralatoWindow style as its default, including the ones
        // rendered to PNG below, so this has to come before the render loop.
        FrameworkElement.StyleProperty.OverrideMetadata(typeof(Window),
            new FrameworkPropertyMetadata(FindResource("DralatoWindow")));

        // Each of these renders a window to a PNG and exits, so documentation pictures
        // are taken from the real windows. None of them needs a sign-in.
        foreach (var (flag, make) in new (string Flag, Func<Window> Make)[]
        {
            ("--render-splash", () => new SplashScreen()),
            ("--render-main",   () => new MainWindow(_settings, preview: true)),
            ("--render-about",  () => new AboutDialog()),
        })
        {
            int renderAt = Array.IndexOf(e.Args, flag);
            // A render flag counts only when a path follows it; a flag given as the last argument
            // is ignored and start-up goes on normally.
            if (renderAt < 0 || renderAt + 1 >= e.Args.Length) continue;

            string png = e.Args[renderAt + 1];
            // The process exits right after rendering, so no splash, settings load or handlers are
            // set up in render mode. Any failure is written beside the target as "<png>.error.txt"
            // and the exit code is 1.
            try   { RenderToPng(make(), png); Environment.Exit(0); }
            catch (Exception ex) { try { File.WriteAllText(png + ".error.txt", ex.ToString()); } catch { } Environment.Exit(1); }
            return;
        }

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        { if (args.ExceptionObject is Exception ex) Logger.Exception(ex, "Unhandled"); };
        DispatcherUnhandledException += (_, args) =>
        {
            Logger.Exception(args.Exception, "Unhandled on the UI thread");
            MessageBox.Show(
                $"Something went wrong:\n\n{args.Exception.Message}\n\nThe details are in the log (Tools, Open the logs folder).",
                Links.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the app running after the message instead of
            // letting WPF end the process.
            args.Handled = true;
        };

        _splash = new SplashScreen();
        _splash.Show();

        _ = StartAsync();
    }

    private async Task StartAsync()
    {
        try
        {
            _splash?.UpdateStatus("Loading settings…");
            AppPaths.EnsureCreated();
            _settings.Load();
            Logger.Info($"=== {Links.ProductName} {Links.VersionDisplay} started ===");
            Logger.CleanupOldLogs(_settings.Current.KeepLogsDays);
            UpdateService.CleanUpAfterUpdateAsync();

            // A short beat so the splash doesn't feel like a flash — purely cosmetic, and
            // a few hundred milliseconds is the difference between "is it loading?" and
            // "it always looks like that".
            await Task.Delay(700);

            var window = new MainWindow(_settings, preview: false);
            // The main window becomes the app's main window and the app shuts down when it
            // closes — otherwise closing the splash (or the main window) leaves stray processes.
            MainWindow = window;
            // The shutdown mode is switched only now; until the main window exists, the splash is
            // the only window open.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            window.Show();
            // The splash closes after the main window is shown, so at least one window stays open
            // throughout.
            _splash?.Close();
            _splash = null;
            window.Activate();

            await window.StartAsync();
        }
        catch (Exception ex)
        {
            Logger.Exception(ex, "Start-up failed");
            // The main window may already be open if window.StartAsync throws; Shutdown(1) then
            // closes it as well.
            _splash?.Close();
            MessageBox.Show($"Passkey Manager couldn't start:\n\n{ex.Message}", Links.ProductName,
                MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Logger.Info("=== Exiting ===");
        base.OnExit(e);
    }

    internal static void RenderToPng(Window window, string path)
    {
        var root = (FrameworkElement)window.Content!;
        // The content is detached from the window so it can be laid out and rendered on
        // its own, without the window ever being shown.
        window.Content = null;

        // Inside a client window the root may be see-through, and a picture you copy out of
        // the README should have its own ground under it rather than inherit the README's.
        if (root is Panel panel && panel.Background is null)
            panel.Background = window.Background ?? Brushes.White;

        // A window without a fixed Height is measured at its Width to find the height its
        // content needs.
        double height = window.Height;
        // Height is NaN when the window uses SizeToContent, as the About box does.
        if (double.IsNaN(height))
        {
            root.Measure(new Size(window.Width, double.PositiveInfinity));
            height = Math.Ceiling(root.DesiredSize.Height);
        }
        var size = new Size(window.Width, height);

        root.Measure(size);
        root.Arrange(new Rect(size));
        // Layout is forced here because the detached root never gets a layout pass from a window.
        root.UpdateLayout();

        const double ScaleFactor = 2;                 // 192 dpi = a crisp rendering on a hi-DPI display
        const double Dpi = ScaleFactor * 96;
        var bitmap = new RenderTargetBitmap(
            (int)(size.Width * ScaleFactor), (int)(size.Height * ScaleFactor), Dpi, Dpi, PixelFormats.Pbgra32);
        bitmap.Render(root);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
