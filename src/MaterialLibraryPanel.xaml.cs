/*
 * Loads the material library through a service, fills three filter combo boxes and shows the
 * filtered, sorted materials with a count. ReloadAsync is the main path: load the list, rebuild
 * the category combo, then the subcategory and manufacturer combos narrowed to that category, then
 * apply every filter and the search text. _updatingFilters mutes the selection-change handlers
 * while combos are refilled, so each user change applies the filter once. Clicking a material
 * raises MaterialSelected, after a variant picker when it has variants. Edit and delete go through
 * dialogs and then reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Cyrera.Mep.Models;

namespace Cyrera.Mep;

public partial class MaterialLibraryPanel : UserControl
{
    private readonly Services.MaterialLibraryService _service = new();
    /// <summary>
    /// True while combo items are being replaced; the handlers check it. It is reset in finally
    /// blocks so an exception cannot leave the filters unresponsive.
    /// </summary>
    private bool _updatingFilters;
    /// <summary>
    /// The full unfiltered list, replaced on each reload; its count is the total shown in
    /// CountText.
    /// </summary>
    private List<LibraryMaterial> _all = [];

    public event Action<LibraryMaterial>? MaterialSelected;
    public event Action<LibraryMaterial>? MaterialUpdated;

    /// <summary>
    /// These texts are the index-0 "all" entries, and the filters recognise them only by exact
    /// string equality with the text added to the combo.
    /// </summary>
    private string AllCategoriesText => GlobalUiLocalization.Translate("Усі категорії");
    private string AllSubcategoriesText => GlobalUiLocalization.Translate("Усі підкатегорії");
    private string AllManufacturersText => GlobalUiLocalization.Translate("Усі виробники");

    public MaterialLibraryPanel()
    {
        InitializeComponent();
        // Loaded can fire again when the panel re-enters the visual tree, so the library is
        // reloaded each time.
        Loaded += async (_, _) =>
        {
            await ReloadAsync();
            GlobalUiLocalization.ApplyTo(this);
        };
    }

    public async System.Threading.Tasks.Task ReloadAsync()
    {
        _all = await _service.LoadAsync();
        // Filters must be built before ApplyFilter, which reads the combo selections.
        BuildFilters();
        ApplyFilter();
        GlobalUiLocalization.ApplyTo(this);
    }

    private void BuildFilters()
    {
        _updatingFilters = true;
        try
        {
            // The previous selection is read before Clear, which empties SelectedItem. It is
            // restored only if a case-insensitive match is still listed, otherwise the "all" entry
            // is chosen.
            var selectedCategory = CategoryCombo.SelectedItem?.ToString();
            CategoryCombo.Items.Clear();
            CategoryCombo.Items.Add(AllCategoriesText);
            // Blank names are skipped and case variants merge to their first spelling. Sorting
            // uses the untranslated names, so the displayed order follows the source values.
            foreach (var category in _all
                         .Select(x => x.EffectiveCategoryName)
                         .Where(x => !string.IsNullOrWhiteSpace(x))
                         .Distinct(StringComparer.OrdinalIgnoreCase)
                         .OrderBy(x => x))
            {
                CategoryCombo.Items.Add(GlobalUiLocalization.Translate(category));
            }
            if (!string.IsNullOrWhiteSpace(selectedCategory) &&
                CategoryCombo.Items.Cast<object>().Any(x => string.Equals(x.ToString(), selectedCategory, StringComparison.OrdinalIgnoreCase)))
            {
                CategoryCombo.SelectedItem = selectedCategory;
            }
            else
            {
                CategoryCombo.SelectedIndex = 0;
            }
            // Runs inside the guard, so the dependent combos' selection changes do not each
            // trigger a filter pass.
            RebuildDependentFilters();
        }
        finally
        {
            _updatingFilters = false;
        }
    }

    private void RebuildDependentFilters()
    {
        var category = CategoryCombo.SelectedItem?.ToString() ?? "";
        IEnumerable<LibraryMaterial> categoryRows = _all;
        if (!string.IsNullOrWhiteSpace(category) && category != AllCategoriesText)
        {
            var canonicalCategory = GlobalUiLocalization.CanonicalizeKnownValue(category);
            // The combo holds translated text while rows hold their own names, so both sides go
            // through CanonicalizeKnownValue before the case-insensitive comparison.
            categoryRows = categoryRows.Where(x => string.Equals(GlobalUiLocalization.CanonicalizeKnownValue(x.EffectiveCategoryName), canonicalCategory, StringComparison.OrdinalIgnoreCase));
        }

        var selectedSubcategory = SubcategoryCombo.SelectedItem?.ToString();
        var selectedManufacturer = ManufacturerCombo.SelectedItem?.ToString();
        SubcategoryCombo.Items.Clear();
        SubcategoryCombo.Items.Add(AllSubcategoriesText);
        foreach (var subcategory in categoryRows
                     .Select(x => x.Subcategory)
                     .Where(x => !string.IsNullOrWhiteSpace(x))
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(x => x))
        {
            SubcategoryCombo.Items.Add(GlobalUiLocalization.Translate(subcategory));
        }
        if (!string.IsNullOrWhiteSpace(selectedSubcategory) &&
            SubcategoryCombo.Items.Cast<object>().Any(x => string.Equals(x.ToString(), selectedSubcategory, StringComparison.OrdinalIgnoreCase)))
        {
            SubcategoryCombo.SelectedItem = selectedSubcategory;
        }
        else
        {
            SubcategoryCombo.SelectedIndex = 0;
        }

        // Manufacturers come from the category's rows, not from the chosen subcategory, and are
        // added untranslated.
        ManufacturerCombo.Items.Clear();
        ManufacturerCombo.Items.Add(AllManufacturersText);
        foreach (var manufacturer in categoryRows
                     .Select(x => x.Manufacturer)
                     .Where(x => !string.IsNullOrWhiteSpace(x))
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(x => x))
        {
            ManufacturerCombo.Items.Add(manufacturer);
        }
        if (!string.IsNullOrWhiteSpace(selectedManufacturer) &&
            ManufacturerCombo.Items.Cast<object>().Any(x => string.Equals(x.ToString(), selectedManufacturer, StringComparison.OrdinalIgnoreCase)))
        {
            ManufacturerCombo.SelectedItem = selectedManufacturer;
            // Returning here skips the reset to the "all" entry below.
            return;
        }

        ManufacturerCombo.SelectedIndex = 0;
    }

    private void ApplyFilter()
    {
        // Named elements can still be unassigned when a handler fires early, hence this return and
        // the null-conditional reads.
        if (MaterialsItems == null) return;
        var q = SearchText?.Text?.Trim() ?? "";
        var category = CategoryCombo?.SelectedItem?.ToString() ?? "";
        var subcategory = SubcategoryCombo?.SelectedItem?.ToString() ?? "";
        var manufacturer = ManufacturerCombo?.SelectedItem?.ToString() ?? "";

        IEnumerable<LibraryMaterial> filtered = _all;

        if (!string.IsNullOrWhiteSpace(category) && category != AllCategoriesText)
        {
            var canonicalCategory = GlobalUiLocalization.CanonicalizeKnownValue(category);
            filtered = filtered.Where(x => string.Equals(GlobalUiLocalization.CanonicalizeKnownValue(x.EffectiveCategoryName), canonicalCategory, StringComparison.OrdinalIgnoreCase));
        }

        // The filters are applied one after another, so a row must match every active one.
        if (!string.IsNullOrWhiteSpace(subcategory) && subcategory != AllSubcategoriesText)
        {
            var canonicalSubcategory = GlobalUiLocalization.CanonicalizeKnownValue(subcategory);
            filtered = filtered.Where(x => string.Equals(GlobalUiLocalization.CanonicalizeKnownValue(x.Subcategory), canonicalSubcategory, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(manufacturer) && manufacturer != AllManufacturersText)
        {
            // Compared directly, without canonicalizing, because manufacturer items are added
            // untranslated.
            filtered = filtered.Where(x => string.Equals(x.Manufacturer, manufacturer, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(q))
        {
            // A row matches if any own field or any variant field contains the text. For example,
            // a variant with DN 50 yields "DN50", so the search "dn5" matches it.
            filtered = filtered.Where(x =>
                Contains(x.Name, q) || Contains(x.Manufacturer, q) || Contains(x.Model, q) ||
                Contains(x.EffectiveCategoryName, q) || Contains(x.Subcategory, q) || Contains(x.Description, q) ||
                x.Variants.Any(v => Contains(v.DisplayName, q) || Contains(v.Model, q) ||
                                    Contains(v.Article, q) || Contains(v.Size, q) ||
                                    (v.DN.HasValue && Contains($"DN{v.DN.Value}", q))));
        }

        var results = filtered
            .OrderBy(x => x.EffectiveCategoryName)
            .ThenBy(x => x.Subcategory)
            .ThenBy(x => x.Manufacturer)
            .ThenBy(x => x.Name)
            .ToList();

        MaterialsItems.ItemsSource = results;
        // The rows are generated only at layout, so their tooltips are translated after it.
        Dispatcher.InvokeAsync(() => GlobalUiLocalization.ApplyTo(MaterialsItems), System.Windows.Threading.DispatcherPriority.Loaded);
        // The interpolated string, such as 12 of 40, is filled in before the lookup, so Translate
        // receives the numbers too.
        CountText.Text = GlobalUiLocalization.Translate($"{results.Count} з {_all.Count} матеріалів");
        EmptyPanel.Visibility = results.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Null or blank values never match. The search text is already trimmed and non-blank here.
    /// </summary>
    private static bool Contains(string? value, string search)
        => !string.IsNullOrWhiteSpace(value) && value.Contains(search, StringComparison.OrdinalIgnoreCase);

    private void SearchText_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (MaterialsItems == null) return;
        ApplyFilter();
    }

    private void ClearSearch_Click(object sender, RoutedEventArgs e)
    {
        // Clearing raises TextChanged, which reapplies the filter.
        SearchText.Clear();
        SearchText.Focus();
    }

    private void CategoryCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingFilters)
        {
            return;
        }
        // The dependent combos are rebuilt under the guard and the filter is applied once
        // afterwards, rather than once per refilled combo.
        _updatingFilters = true;
        try
        {
            RebuildDependentFilters();
        }
        finally
        {
            _updatingFilters = false;
        }
        ApplyFilter();
    }

    private void FilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingFilters)
        {
            return;
        }
        // Skipped while a rebuild is in progress; the code that started the rebuild applies the
        // filter itself.
        ApplyFilter();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await ReloadAsync();
    }

    private void MaterialButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: LibraryMaterial material }) return;

        // Without variants the material itself is raised. Otherwise a cancelled picker, or one
        // with no variant chosen, raises nothing.
        if (material.Variants.Count == 0)
        {
            MaterialSelected?.Invoke(material);
            return;
        }

        var pickerWindow = new MaterialVariantPickerWindow(material) { Owner = Window.GetWindow(this) };
        if (pickerWindow.ShowDialog() != true || pickerWindow.SelectedVariant == null)
            return;

        // A snapshot built from the chosen variant is raised instead of the library entry.
        var snapshot = material.CreateVariantSnapshot(pickerWindow.SelectedVariant);
        MaterialSelected?.Invoke(snapshot);
    }

    private async void EditMaterial_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: LibraryMaterial material }) return;
        // Handled is set before the first await, while the click is still routing, so it does not go
        // on to trigger other click handling in the row.
        e.Handled = true;

        // After a confirmed edit the list is reloaded, but MaterialUpdated receives the instance
        // that was passed to the dialog, not a reloaded one.
        var win = new AddMaterialWindow(material) { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() == true)
        {
            await ReloadAsync();
            MaterialUpdated?.Invoke(material);
        }
    }

    private async void DeleteMaterial_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: LibraryMaterial material }) return;
        e.Handled = true;

        var template = GlobalUiLocalization.Translate("Видалити матеріал «{0}»?");
        // If the translated template has no {0} placeholder, the message is built by concatenation
        // instead, so the title is still shown.
        var message = template.Contains("{0}", StringComparison.Ordinal)
            ? string.Format(template, material.DisplayTitle)
            : GlobalUiLocalization.Translate("Видалити матеріал") + " «" + material.DisplayTitle + "»?";
        if (MessageBox.Show(message, "CYRERA MEP", MessageBoxButton.YesNo, MessageBoxImage.Warning)
            == MessageBoxResult.Yes)
        {
            // Deletion and reload happen only on Yes.
            await _service.DeleteAsync(material.Id);
            await ReloadAsync();
        }
    }

    /// <summary>
    /// Lets outside callers reload the panel and then raise MaterialUpdated, in that order.
    /// </summary>
    public async Task NotifyMaterialUpdatedAsync(LibraryMaterial material)
    {
        await ReloadAsync();
        MaterialUpdated?.Invoke(material);
    }
}
