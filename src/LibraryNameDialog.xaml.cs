/*
 * Modal prompt for one trimmed name: the caller passes title, prompt and starting text, then reads
 * Value once DialogResult is true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Cyrera.Mep;

public partial class LibraryNameDialog : Window
{
    public string Value => NameBox.Text.Trim();

    public LibraryNameDialog(string title, string prompt, string currentValue = "")
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        NameBox.Text = currentValue;
        // Focus and selection wait for Loaded, so typing immediately replaces the starting text.
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        SaveAndClose();
    }

    private void NameBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        SaveAndClose();
        // Marking Enter handled stops the key press from routing further once the dialog is
        // closing.
        e.Handled = true;
    }

    private void SaveAndClose()
    {
        // Blank or whitespace-only input keeps the dialog open and leaves DialogResult unset.
        if (string.IsNullOrWhiteSpace(Value))
        {
            MessageBox.Show(GlobalUiLocalization.Translate("Введіть назву."), "CYRERA MEP", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        DialogResult = true;
        Close();
    }
}
