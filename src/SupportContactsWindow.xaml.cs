/*
 * Shows support contact details, opens email or WhatsApp through the operating system's handler,
 * and copies all contacts to the clipboard as plain text.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Windows;

namespace Cyrera.Mep;

public partial class SupportContactsWindow : Window
{
    private const string ContactEmail = "support@contacts.example";
    private const string UkrainePhone = "+380 00 123 45 67";
    private const string GermanyPhone = "01500 0000000";
    private const string WhatsAppUkrainePhone = "+380001234567";

    public SupportContactsWindow()
    {
        InitializeComponent();
        EmailText.Text = ContactEmail;
        UkrainePhoneText.Text = UkrainePhone;
        GermanyPhoneText.Text = GermanyPhone;
        WhatsAppText.Text = UkrainePhone;
    }

    /// <summary>
    /// The subject is already URL-encoded: %20 stands for the space.
    /// </summary>
    private void Email_Click(object sender, RoutedEventArgs e) =>
        OpenExternal($"mailto:{ContactEmail}?subject=CYRERA%20MEP");

    /// <summary>
    /// wa.me links take the number as digits only, so the leading '+' is removed.
    /// </summary>
    private void WhatsApp_Click(object sender, RoutedEventArgs e) =>
        OpenExternal($"https://wa.me/{WhatsAppUkrainePhone.TrimStart('+')}");

    private void CopyContacts_Click(object sender, RoutedEventArgs e)
    {
        var content = new StringBuilder();
        content.AppendLine("CYRERA MEP — контакти");
        content.AppendLine($"Email: {ContactEmail}");
        content.AppendLine($"Україна: {UkrainePhone}");
        content.AppendLine($"Німеччина: {GermanyPhone}");
        content.AppendLine($"WhatsApp: {UkrainePhone}");
        // TrimEnd removes the line break left by the final AppendLine.
        Clipboard.SetText(content.ToString().TrimEnd());
        MessageBox.Show(GlobalUiLocalization.Translate("Контактні дані скопійовано."), "CYRERA MEP",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// UseShellExecute lets the operating system open the mailto or https target with its
    /// registered handler. Any failure is shown as a warning and not rethrown.
    /// </summary>
    private static void OpenExternal(string target)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = target,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(GlobalUiLocalization.Translate("Не вдалося відкрити посилання.\n\n") + ex.Message,
                "CYRERA MEP", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
