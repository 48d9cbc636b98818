using System.Threading;
using System.Windows;
using System.Windows.Threading;
using ZenviVo.Services;

namespace ZenviVo;

public class App : Application
{
    private Mutex? _instanceMutex;

    // There is no App.xaml, so the entry point is written out; WPF hands the command line to OnStartup.
    [STAThread]
    public static void Main() => new App().Run();

    protected override void OnStartup(StartupEventArgs e)
    {
        var updatedRelaunch = e.Args.Contains("--updated");

        _instanceMutex = new Mutex(false, @"Local\ZenviVo.SingleInstance");
        if (!AcquireInstance(updatedRelaunch ? TimeSpan.FromSeconds(15) : TimeSpan.Zero))
        {
            MessageBox.Show("The launcher is already running.", "Vice City Roleplay",
                MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        DispatcherUnhandledException += OnUnhandledException;
        base.OnStartup(e);

        Log.Info($"Launcher {UpdateService.CurrentVersion} started{(updatedRelaunch ? " after update" : "")} on {Environment.OSVersion}");
        UpdateService.CleanupPreviousVersion();
        new MainWindow().Show();
    }

    // WaitOne can throw AbandonedMutexException when the previous instance was killed
    // (e.g. by the updater's process shutdown) — that still means we own the mutex now.
    private bool AcquireInstance(TimeSpan timeout)
    {
        try { return _instanceMutex!.WaitOne(timeout); }
        catch (AbandonedMutexException) { return true; }
    }

    public void ReleaseInstance()
    {
        try { _instanceMutex?.ReleaseMutex(); } catch { }
    }

    private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error("Unhandled exception", e.Exception);
        MessageBox.Show($"An unexpected error occurred:\n{e.Exception.Message}",
            "Vice City Roleplay", MessageBoxButton.OK, MessageBoxImage.Error);
        e.Handled = true;
    }
}
