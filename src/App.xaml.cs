using System.Windows;
using Cyrera.Mep.Services;

namespace Cyrera.Mep;

public partial class App : Application
{
    /// <summary>
    /// Language and theme come first so the licence dialog already shows them. Only a full licence
    /// skips the dialog, and only the dialog's own true result (activation, or "continue demo" for
    /// a runnable trial) opens the main window; nothing else can pass the gate.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        LocalizationService.Initialize();
        ThemeService.Initialize();

        // Closing the licence dialog must not end the application before the main window exists.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var status = LicenseService.Current.Check();
        if (!(status.CanRun && status.IsFull) && ShowLicenseDialog(status) != true)
        {
            Shutdown();
            return;
        }

        // The licence dialog was the first window, so the main window is named explicitly.
        var window = new MainWindow();
        MainWindow = window;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
    }

    private static bool? ShowLicenseDialog(Models.LicenseStatus status)
    {
        var dialog = new LicenseWindow(status);
        GlobalUiLocalization.ApplyTo(dialog);
        return dialog.ShowDialog();
    }
}
