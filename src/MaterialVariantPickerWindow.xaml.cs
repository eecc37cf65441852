using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Cyrera.Mep.Models;

namespace Cyrera.Mep;

public partial class MaterialVariantPickerWindow : Window
{
    /// <summary>
    /// Stays null unless the dialog closes with true, so the caller can rely on it only after a
    /// confirmed choice.
    /// </summary>
    public MaterialVariant? SelectedVariant { get; private set; }

    public MaterialVariantPickerWindow(LibraryMaterial material)
    {
        InitializeComponent();
        MaterialText.Text = material.DisplayTitle;
        VariantsGrid.ItemsSource = material.Variants;
        Loaded += (_, _) => GlobalUiLocalization.ApplyTo(this);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // With no row selected the button does nothing, so the dialog stays open for a choice.
        if (VariantsGrid.SelectedItem is MaterialVariant variant)
        {
            Choose(variant);
        }
    }

    /// <summary>
    /// Hooked on the rows rather than the grid, so a double-click on a header or the scroll bar
    /// chooses nothing.
    /// </summary>
    private void VariantRow_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGridRow { Item: MaterialVariant variant })
        {
            Choose(variant);
            e.Handled = true;
        }
    }

    private void Choose(MaterialVariant variant)
    {
        SelectedVariant = variant;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
