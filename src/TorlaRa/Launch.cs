/*
 * Starts the application. It logs unhandled exceptions, runs a smoke-test mode, and exits during
 * an update or when another instance already runs. Otherwise it opens the main window, which
 * connects clients once loaded. A later launch makes the running instance restore its window, and
 * an update signal closes it. On exit, the update listener and the single-instance handle are
 * disposed.
 */
using System.IO;
using System.Windows;

namespace TorlaRa;

public partial class App : Application
{
    SingleInstance? _instance;
    private Core.InstanceControl? _control;

    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += (_, error) => CrashLog.Write(error.Exception, "UI exception");
        AppDomain.CurrentDomain.UnhandledException += (_, error) => CrashLog.Write(error.ExceptionObject, "Unhandled exception");
        base.OnStartup(e);
        if (e.Args.FirstOrDefault() == "--smoke-test")
        {
            // With no directory argument the smoke test uses "work/smoke". A failure is written to
            // smoke-error.txt in the current directory, and the app exits with code 1.
            try { SmokeTest.Run(e.Args.Length > 1 ? e.Args[1] : "work/smoke"); Shutdown(0); }
            catch (Exception error) { File.WriteAllText("smoke-error.txt", error.ToString()); Shutdown(1); }
            return;
        }
        // While an update is in progress, exit without claiming the single-instance mutex.
        if (Core.InstanceControl.UpdateInProgress) { Shutdown(1618); return; }
        // The name includes the user name, so each user gets one instance. The callback restores
        // the window through the dispatcher unless shutdown has started.
        _instance = new SingleInstance("Local\\TorlaRa-" + Environment.UserName, () =>
        {
            if (!Dispatcher.HasShutdownStarted)
                Dispatcher.BeginInvoke(() => (MainWindow as MainWindow)?.Restore());
        });
        if (!_instance.IsFirst) { Shutdown(); return; }
        try
        {
            var window = new MainWindow(Core.UserStorage.Open());
            window.Loaded += async (_, _) => await window.ConnectClients(false);
            MainWindow = window;
            window.Show();
            _control = new Core.InstanceControl(() => Dispatcher.BeginInvoke(window.CloseForUpdate));
            // Checked again once _control exists, closing the window if an update was flagged
            // after the earlier check.
            if (Core.InstanceControl.UpdateInProgress) window.CloseForUpdate();
        }
        catch (Exception error)
        {
            var diagnostic = CrashLog.Write(error, "Startup exception");
            MessageBox.Show(error.Message + (diagnostic == null ? "" : "\n\nDiagnostic log: " + diagnostic), "TorlaRa could not start", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _control?.Dispose();
        _instance?.Dispose();
        base.OnExit(e);
    }
}
