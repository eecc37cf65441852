using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using Cyrera.Mep.Models;
using Cyrera.Mep.Services;
using Microsoft.Win32;

namespace Cyrera.Mep;

public partial class AddMaterialWindow : Window
{
    private const string ImageExtensions = "*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff";

    private readonly MaterialLibraryService _libraryService = new();
    private readonly MaterialCategoryService _categoryService;
    /// <summary>
    /// The instance the caller holds, or null when adding. It is written only after a successful
    /// save, because the caller passes this same instance on to the drawing.
    /// </summary>
    private readonly LibraryMaterial? _original;
    /// <summary>
    /// Every editor writes here, so cancelling leaves the caller's instance untouched.
    /// </summary>
    private readonly LibraryMaterial _draft;
    private readonly ObservableCollection<MaterialConnector> _connectors;
    private readonly ObservableCollection<MaterialVariant> _variants;
    /// <summary>
    /// Empty until the window has loaded; it only feeds the subcategory suggestions.
    /// </summary>
    private EditableLibraryCatalog _userCatalog = new();

    public AddMaterialWindow() : this(null, new LibraryMaterial())
    {
    }

    public AddMaterialWindow(LibraryMaterial material) : this(material, CloneMaterial(material))
    {
    }

    private AddMaterialWindow(LibraryMaterial? original, LibraryMaterial draft)
    {
        InitializeComponent();
        _original = original;
        _draft = draft;
        _categoryService = new MaterialCategoryService(_libraryService);
        Title = original == null ? "Новий матеріал" : "Редагування матеріалу";

        NameBox.Text = draft.Name;
        CategoryBox.Text = draft.CategoryName;
        SubcategoryBox.Text = draft.Subcategory;
        ManufacturerBox.Text = draft.Manufacturer;
        ModelBox.Text = draft.Model;
        ArticleBox.Text = draft.Article;
        DescriptionBox.Text = draft.Description;

        DomainColumn.ItemsSource = Options<ConnectorDomain>(MaterialDisplayNames.ConnectorDomainName);
        KindColumn.ItemsSource = Options<ConnectorKind>(MaterialDisplayNames.ConnectorKindName);
        RoleColumn.ItemsSource = Options<ConnectorRole>(MaterialDisplayNames.ConnectorRoleName);
        ElectricalRoleColumn.ItemsSource = Options<ElectricalRole>(MaterialDisplayNames.ElectricalRoleName);

        _connectors = new ObservableCollection<MaterialConnector>(draft.Connectors);
        _variants = new ObservableCollection<MaterialVariant>(draft.Variants);
        ConnectorsGrid.ItemsSource = _connectors;
        VariantsGrid.ItemsSource = _variants;

        UpdateImages();
        Loaded += AddMaterialWindow_Loaded;
    }

    /// <summary>
    /// A JSON round trip copies exactly what the library stores, including connector and variant
    /// ids and the property dictionary, so the copy saves as the same material.
    /// </summary>
    private static LibraryMaterial CloneMaterial(LibraryMaterial material)
        => JsonSerializer.Deserialize<LibraryMaterial>(JsonSerializer.Serialize(material)) ?? new LibraryMaterial();

    private static List<KeyValuePair<T, string>> Options<T>(Func<T, string> displayName) where T : struct, Enum
        => Enum.GetValues<T>().Select(x => new KeyValuePair<T, string>(x, displayName(x))).ToList();

    /// <summary>
    /// Localization runs before the category lists are filled, so stored category names are never
    /// replaced by translated text.
    /// </summary>
    private async void AddMaterialWindow_Loaded(object sender, RoutedEventArgs e)
    {
        GlobalUiLocalization.ApplyTo(this);
        try
        {
            var userCategories = await _categoryService.LoadAsync();
            _userCatalog = await new EditableLibraryCatalogService().LoadAsync();

            // Adding items can make the editable box match or drop its text, so the text is put
            // back afterwards.
            var text = CategoryBox.Text;
            foreach (var name in MaterialCatalog.All.Select(x => x.Name)
                         .Concat(userCategories)
                         .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                CategoryBox.Items.Add(name);
            }
            CategoryBox.Text = text;
            RebuildSubcategories();
        }
        catch (Exception ex)
        {
            ShowError("Не вдалося завантажити категорії.", ex);
        }
    }

    private void CategoryBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        RebuildSubcategories();
    }

    /// <summary>
    /// Suggests the built-in subcategories of the typed category plus those the user's materials
    /// already use under it; the subcategory text itself is kept, whatever it is.
    /// </summary>
    private void RebuildSubcategories()
    {
        var category = CategoryBox.Text.Trim();
        var text = SubcategoryBox.Text;
        IReadOnlyList<string> builtIn = MaterialCatalog.All
            .FirstOrDefault(x => string.Equals(x.Name, category, StringComparison.OrdinalIgnoreCase))?.Subcategories ?? [];
        IEnumerable<string> user = _userCatalog.Categories
            .FirstOrDefault(x => string.Equals(x.Name?.Trim(), category, StringComparison.OrdinalIgnoreCase))?
            .Subcategories.Select(x => x.Name) ?? [];

        SubcategoryBox.Items.Clear();
        foreach (var name in builtIn.Concat(user)
                     .Where(x => !string.IsNullOrWhiteSpace(x))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            SubcategoryBox.Items.Add(name);
        }
        SubcategoryBox.Text = text;
    }

    private void ChooseImage_Click(object sender, RoutedEventArgs e)
    {
        var file = PickImage("Виберіть зображення");
        if (file == null)
            return;

        try
        {
            // Decoding first rejects a file that is not a readable image before it is copied into
            // the library.
            LoadBitmap(file);
            _draft.ImagePath = _libraryService.ImportImage(file);
            // The cut-away was fitted to the old picture, so it is fitted again to the new one.
            if (_draft.HasInnerView())
                SetInnerImage(_draft.GetInnerImagePath());
        }
        catch (Exception ex)
        {
            ShowError("Не вдалося додати зображення.", ex);
        }
        UpdateImages();
    }

    private void ChooseInnerImage_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_draft.ImagePath))
            return;

        var file = PickImage("Виберіть фото розрізу");
        if (file == null)
            return;

        SetInnerImage(file);
        UpdateImages();
    }

    /// <summary>
    /// The cut-away photo is stretched onto the exterior photo's visible box first, so the drawing
    /// can swap the two images without the item jumping.
    /// </summary>
    private void SetInnerImage(string file)
    {
        try
        {
            var normalized = new ImagePairNormalizationService().NormalizeInnerToOuter(_draft.ImagePath, file);
            _draft.SetInnerImagePath(_libraryService.ImportImage(normalized));
        }
        catch (Exception ex)
        {
            ShowError("Не вдалося додати фото розрізу.", ex);
        }
    }

    private void ClearInnerImage_Click(object sender, RoutedEventArgs e)
    {
        _draft.SetInnerImagePath("");
        UpdateImages();
    }

    private string? PickImage(string title)
    {
        var dialog = new OpenFileDialog
        {
            Title = GlobalUiLocalization.Translate(title),
            Filter = $"{GlobalUiLocalization.Translate("Зображення")} ({ImageExtensions})|{ImageExtensions}"
        };
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// The cut-away section is offered only once there is an exterior image to align it to.
    /// </summary>
    private void UpdateImages()
    {
        ImagePreview.Source = TryLoadBitmap(_draft.ImagePath);
        InnerImagePreview.Source = TryLoadBitmap(_draft.GetInnerImagePath());
        InnerImagePanel.Visibility = string.IsNullOrWhiteSpace(_draft.ImagePath) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// A missing or unreadable stored image shows an empty preview rather than an error, since the
    /// user can simply choose another.
    /// </summary>
    private static BitmapImage? TryLoadBitmap(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;

        try
        {
            return LoadBitmap(path);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// OnLoad reads the whole file now, so the preview does not keep the image file open.
    /// </summary>
    private static BitmapImage LoadBitmap(string path)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(path, UriKind.Absolute);
        image.EndInit();
        image.Freeze();
        return image;
    }

    private void AddConnector_Click(object sender, RoutedEventArgs e)
    {
        if (!CommitGrids())
            return;

        // A new point starts in the middle of the image with a usable role, so it can be dragged
        // from at once and then adjusted.
        var connector = new MaterialConnector { Role = ConnectorRole.Generic, X = 0.5, Y = 0.5 };
        _connectors.Add(connector);
        ConnectorsGrid.SelectedItem = connector;
        ConnectorsGrid.ScrollIntoView(connector);
    }

    /// <summary>
    /// The pending edit is cancelled first, because the grid's view refuses to remove an item that
    /// is being edited.
    /// </summary>
    private void RemoveConnector_Click(object sender, RoutedEventArgs e)
    {
        if (ConnectorsGrid.SelectedItem is not MaterialConnector connector)
            return;

        ConnectorsGrid.CancelEdit(DataGridEditingUnit.Row);
        _connectors.Remove(connector);
    }

    private void AddVariant_Click(object sender, RoutedEventArgs e)
    {
        if (!CommitGrids())
            return;

        var variant = new MaterialVariant();
        _variants.Add(variant);
        VariantsGrid.SelectedItem = variant;
        VariantsGrid.ScrollIntoView(variant);
    }

    private void RemoveVariant_Click(object sender, RoutedEventArgs e)
    {
        if (VariantsGrid.SelectedItem is not MaterialVariant variant)
            return;

        VariantsGrid.CancelEdit(DataGridEditingUnit.Row);
        _variants.Remove(variant);
    }

    /// <summary>
    /// A cell still in edit mode has not reached its item yet, and a cell holding an unreadable
    /// number refuses to commit; in that case the user is told and nothing proceeds.
    /// </summary>
    private bool CommitGrids()
    {
        if (ConnectorsGrid.CommitEdit(DataGridEditingUnit.Row, true) &&
            VariantsGrid.CommitEdit(DataGridEditingUnit.Row, true))
        {
            return true;
        }

        MessageBox.Show(
            GlobalUiLocalization.Translate("Виправте значення, позначені червоним: потрібне число, а X і Y — від 0 до 1."),
            "CYRERA MEP",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// The handler is async void, so every failure is caught and shown here; the window then stays
    /// open with the user's input.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!CommitGrids())
            return;

        var name = NameBox.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(GlobalUiLocalization.Translate("Введіть назву матеріалу."), "CYRERA MEP", MessageBoxButton.OK, MessageBoxImage.Information);
            NameBox.Focus();
            return;
        }

        _draft.Name = name;
        // The category goes into CategoryName; EffectiveCategoryName is derived from it and never
        // stored.
        _draft.CategoryName = CategoryBox.Text.Trim();
        _draft.Subcategory = SubcategoryBox.Text.Trim();
        _draft.Manufacturer = ManufacturerBox.Text.Trim();
        _draft.Model = ModelBox.Text.Trim();
        _draft.Article = ArticleBox.Text.Trim();
        _draft.Description = DescriptionBox.Text.Trim();
        _draft.Connectors = _connectors.ToList();
        _draft.Variants = _variants.ToList();

        // Disabled while saving, so a second click cannot add the same new material twice.
        SaveButton.IsEnabled = false;
        try
        {
            // Built-in catalog names are not user categories; AddAsync itself skips names the user
            // already has.
            if (_draft.CategoryName.Length > 0 &&
                !MaterialCatalog.All.Any(x => string.Equals(x.Name, _draft.CategoryName, StringComparison.OrdinalIgnoreCase)))
            {
                await _categoryService.AddAsync(_draft.CategoryName);
            }

            if (_original == null)
            {
                await _libraryService.AddAsync(_draft);
            }
            else
            {
                // The copy carries the same Id, so it replaces the stored material; the caller's
                // instance gets the values only once they are saved.
                await _libraryService.UpdateAsync(_draft);
                CopyEditedValues(_draft, _original);
            }

            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            SaveButton.IsEnabled = true;
            ShowError("Не вдалося зберегти матеріал.", ex);
        }
    }

    /// <summary>
    /// Copies the fields this form edits; the inner image path lives in Properties, so that
    /// dictionary is copied whole.
    /// </summary>
    private static void CopyEditedValues(LibraryMaterial source, LibraryMaterial target)
    {
        target.Name = source.Name;
        target.CategoryName = source.CategoryName;
        target.Subcategory = source.Subcategory;
        target.Manufacturer = source.Manufacturer;
        target.Model = source.Model;
        target.Article = source.Article;
        target.Description = source.Description;
        target.ImagePath = source.ImagePath;
        target.Properties = source.Properties;
        target.Connectors = source.Connectors;
        target.Variants = source.Variants;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private static void ShowError(string message, Exception ex)
    {
        MessageBox.Show(
            GlobalUiLocalization.Translate(message) + "\n\n" + ex.Message,
            "CYRERA MEP",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }
}

/// <summary>
/// Number cells accept a dot or a comma whatever the system culture, and a blank cell means "no
/// value" for the nullable DN and diameter fields. Unreadable text, or with the "Fraction"
/// parameter a value outside 0..1, becomes a conversion error, so the cell turns red and refuses
/// to commit.
/// </summary>
public sealed class LenientNumberConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        double number => number.ToString("0.####", CultureInfo.CurrentCulture),
        int number => number.ToString(CultureInfo.CurrentCulture),
        _ => ""
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var text = (value as string ?? "").Trim();
        var underlying = Nullable.GetUnderlyingType(targetType);
        if (text.Length == 0)
            return underlying != null ? null : DependencyProperty.UnsetValue;

        if ((underlying ?? targetType) == typeof(int))
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole) ||
                   int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out whole)
                ? whole
                : DependencyProperty.UnsetValue;
        }

        if (!TryParseDouble(text, out var number) ||
            ("Fraction".Equals(parameter) && (number < 0 || number > 1)))
        {
            return DependencyProperty.UnsetValue;
        }

        return number;
    }

    /// <summary>
    /// Invariant first, then the current culture, then with the comma read as a decimal point, so
    /// "0.25" and "0,25" both give 0.25 on any system.
    /// </summary>
    private static bool TryParseDouble(string text, out double value)
    {
        var parsed = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                     double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) ||
                     double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        return parsed && double.IsFinite(value);
    }
}
