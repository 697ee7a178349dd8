/*
 * Starts the tray-based desktop app. Main forces software rendering and runs with explicit
 * shutdown. OnStartup allows a single instance, loads settings, and wires together the client,
 * main window and tray. The window is shown unless the app was launched with --background and is
 * already configured.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;

namespace StoreStatus.Windows;

public sealed class App : Application
{
    private Mutex? _mutex;
    private TrayService? _tray;

    [STAThread]
    public static void Main()
    {
        RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        // With explicit shutdown, hiding or closing the window does not end the process; it ends
        // only through a Shutdown call, such as ExitApplication.
        var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The named mutex is held for the process lifetime, so a second launch finds it taken and
        // exits at once.
        _mutex = new Mutex(true, "Ralnerio.StoreStatus.Windows", out var created);
        if (!created) { Shutdown(); return; }

        var settings = AppSettings.Load();
        var client = new StoreStatusClient(settings, CredentialStore.Instance);
        var window = new MainWindow(settings, client);
        MainWindow = window;
        _tray = new TrayService(window, window.ExitApplication);
        bool background = e.Args.Any(arg => string.Equals(arg, "--background", StringComparison.OrdinalIgnoreCase));
        if (!settings.IsConfigured || !background) window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose(); _mutex?.Dispose(); base.OnExit(e);
    }
}
