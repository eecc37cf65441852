/*
 * Shows the licence status and this computer's hardware ID and lets the user activate a code. The
 * window returns DialogResult true only for a full licence or a continued runnable trial. _status
 * is replaced by each activation result, and RefreshStatus redraws the message and demo button
 * from it.
 */
using System;
using System.Windows;
using Cyrera.Mep.Models;
using Cyrera.Mep.Services;

namespace Cyrera.Mep;

public partial class LicenseWindow : Window
{
    private LicenseStatus _status;

    public LicenseWindow(LicenseStatus status)
    {
        InitializeComponent();
        _status = status;
        HardwareIdBox.Text = LicenseService.Current.GetHardwareId();
        RefreshStatus();
        Loaded += LicenseWindow_Loaded;
    }

    private void RefreshStatus()
    {
        StatusText.Text = _status.Message;
        // The demo button shows only for a trial that can still run, the same rule
        // ContinueDemo_Click checks.
        ContinueDemoButton.Visibility = _status.CanRun && _status.IsTrial ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CopyHardwareId_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(HardwareIdBox.Text);
        MessageBox.Show(LocalizationService.Text("License.HwidCopied", "ID комп'ютера скопійовано."), "CYRERA MEP", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        var code = LicenseCodeBox.Text.Trim();
        var result = LicenseService.Current.Activate(code);
        // The status is stored even when activation fails, so a rejected code can hide the demo
        // button.
        _status = result;
        RefreshStatus();

        // A runnable trial result still counts as failure here; only a full licence closes the
        // window.
        if (!result.CanRun || !result.IsFull)
        {
            MessageBox.Show(result.Message, "CYRERA MEP", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        MessageBox.Show(LocalizationService.Text("License.Activated", "Ліцензію активовано."), "CYRERA MEP", MessageBoxButton.OK, MessageBoxImage.Information);
        DialogResult = true;
        Close();
    }

    private void ContinueDemo_Click(object sender, RoutedEventArgs e)
    {
        if (!_status.CanRun || !_status.IsTrial)
        {
            return;
        }

        DialogResult = true;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void LicenseWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Moves the window 70 units down, capped so its bottom stays inside the work area and its
        // top not above it: work area 0–1040, height 600, Top 400 gives shifted 470, maxTop 440,
        // so Top becomes 440.
        double shiftedTop = Top + 70;
        double maxTop = SystemParameters.WorkArea.Bottom - ActualHeight;
        Top = Math.Min(shiftedTop, Math.Max(SystemParameters.WorkArea.Top, maxTop));
    }
}
