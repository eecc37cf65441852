using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Cyrera.Mep.Models;
using Cyrera.Mep.Services;
using Microsoft.Win32;

namespace Cyrera.Mep;

public partial class MainWindow : Window
{
    private const string ProjectFilter = "CYRERA MEP (*.cmep)|*.cmep";
    private const string LibraryFilter = "CYRERA MEP Library (*.cmeplib)|*.cmeplib";

    private readonly ProjectService _projectService = new();
    private ProjectDocument _document = new();
    private string? _projectPath;
    /// <summary>
    /// Raised while the pickers are filled from the surface, so their change handlers do not write
    /// half-updated selections back into it.
    /// </summary>
    private bool _syncing;

    public MainWindow()
    {
        InitializeComponent();
        ProjectPanel.DataContext = _document;
        GridSizeBox.ItemsSource = new[] { 5d, 10d, 20d, 50d };
        FillNamedCombos();

        Surface.CursorWorldChanged += p => CursorText.Text = $"X: {p.X:0}  Y: {p.Y:0}";
        Surface.ZoomChanged += zoom => ZoomText.Text = $"{zoom * 100:0}%";
        Surface.PipeCountChanged += count => PipeCountText.Text = count.ToString();
        Surface.ElementCountChanged += count => ElementCountText.Text = count.ToString();
        Surface.FittingCountChanged += count => FittingCountText.Text = count.ToString();
        // A quick start from a pipe end or a connector changes the surface's system, size and wire
        // settings itself; the pickers only follow.
        Surface.PipeQuickPicked += _ => SyncPickers();
        Surface.WireQuickPicked += _ => SyncPickers();
        Surface.PlumbingConnectorQuickPicked += _ => SyncPickers();
        Surface.ElectricalConnectorQuickPicked += _ => SyncPickers();
        Surface.TextSelectionChanged += ShowSelectedText;
        Surface.TextPlacementCompleted += () =>
        {
            Surface.StopTextPlacement();
            Surface.Tool = EditorTool.Select;
        };

        LibraryPanel.MaterialSelected += material =>
        {
            Surface.CancelCurrentAction();
            Surface.StartPlacingLibraryMaterial(material);
        };
        LibraryPanel.MaterialUpdated += Surface.RefreshPlacedLibraryMaterial;

        // The language event is static, so the window unsubscribes when it closes.
        LocalizationService.LanguageChanged += OnLanguageChanged;
        Closed += (_, _) => LocalizationService.LanguageChanged -= OnLanguageChanged;
        Loaded += (_, _) => GlobalUiLocalization.ApplyTo(this);
    }

    private static string T(string uk) => GlobalUiLocalization.Translate(uk);

    private static string TagOf(object sender) => (string)((FrameworkElement)sender).Tag;

    private static string SystemName(MepSystemKind kind) => T(ProfessionalPdfService.SystemDisplayName(kind));

    /// <summary>
    /// The item lists hold localized names in enum or catalogue order, so a combo index is the enum
    /// value or the catalogue position. They are rebuilt after a language switch.
    /// </summary>
    private void FillNamedCombos()
    {
        _syncing = true;
        SystemKindBox.ItemsSource = Enum.GetValues<MepSystemKind>().Select(SystemName).ToList();
        WireKindBox.ItemsSource = Enum.GetValues<ElectricalWireKind>().Select(ElectricalWireNames.DisplayName).ToList();
        PipeSystemBox.ItemsSource = PipeCatalog.Systems.Select(LocalizedDisplayNames.PipeSystem).ToList();
        _syncing = false;
        SyncPickers();
    }

    private void SyncPickers()
    {
        _syncing = true;
        var size = Surface.SelectedPipeSize;
        var system = PipeCatalog.FindSystem(size.Manufacturer, size.SystemName) ?? PipeCatalog.DefaultSystem;
        SystemKindBox.SelectedIndex = (int)Surface.SystemKind;
        PipeSystemBox.SelectedIndex = PipeCatalog.Systems.ToList().IndexOf(system);
        PipeSizeBox.ItemsSource = system.Sizes.Select(s => $"DN{s.DN} / Ø{s.OutsideDiameterMm:0.##}").ToList();
        PipeSizeBox.SelectedIndex = system.Sizes.ToList().IndexOf(size);
        WireKindBox.SelectedIndex = (int)Surface.WireKind;
        WireSectionBox.Text = Surface.WireCrossSectionMm2.ToString("0.##", CultureInfo.InvariantCulture);
        WireCableBox.Text = Surface.WireCableName;
        GridSizeBox.SelectedItem = Surface.GridSize;
        SizeModeBox.SelectedIndex = (int)Surface.PipeSizeDisplayMode;
        _syncing = false;
    }

    private void SystemKind_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_syncing && SystemKindBox.SelectedIndex >= 0)
            Surface.SystemKind = (MepSystemKind)SystemKindBox.SelectedIndex;
    }

    /// <summary>
    /// A new pipe system keeps the current DN when it has one, otherwise starts at its smallest
    /// size; the size list is then refilled for that system.
    /// </summary>
    private void Pipe_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_syncing || PipeSystemBox.SelectedIndex < 0 || (sender == PipeSizeBox && PipeSizeBox.SelectedIndex < 0))
            return;

        var system = PipeCatalog.Systems[PipeSystemBox.SelectedIndex];
        Surface.SelectedPipeSize = sender == PipeSystemBox
            ? system.Sizes.FirstOrDefault(s => s.DN == Surface.SelectedPipeSize.DN) ?? system.Sizes[0]
            : system.Sizes[PipeSizeBox.SelectedIndex];
        Surface.Material = system.MaterialGroup;
        SyncPickers();
    }

    /// <summary>
    /// The cross-section accepts a comma or a point, because the preset values use a point
    /// whatever the system culture; text that is not a positive number keeps the last value.
    /// </summary>
    private void Wire_Changed(object sender, RoutedEventArgs e)
    {
        if (_syncing || WireKindBox.SelectedIndex < 0)
            return;

        Surface.WireKind = (ElectricalWireKind)WireKindBox.SelectedIndex;
        if (double.TryParse(WireSectionBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var section) && section > 0)
            Surface.WireCrossSectionMm2 = section;
        Surface.WireCableName = WireCableBox.Text.Trim();
    }

    private void View_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_syncing)
            return;

        Surface.GridSize = (double)GridSizeBox.SelectedItem;
        Surface.PipeSizeDisplayMode = (PipeSizeDisplayMode)SizeModeBox.SelectedIndex;
        Surface.InvalidateVisual();
    }

    private void Toggle_Click(object sender, RoutedEventArgs e)
    {
        var on = ((MenuItem)sender).IsChecked;
        switch (TagOf(sender))
        {
            case "ShowGrid": Surface.ShowGrid = on; break;
            case "SnapToGrid": Surface.SnapToGrid = on; break;
            case "SnapToConnections": Surface.SnapToConnections = on; break;
            case "AnimateFlow": Surface.AnimateFlow = on; break;
            case "RealisticPipeRendering": Surface.RealisticPipeRendering = on; break;
            case "ShowPipeLabels": Surface.ShowPipeLabels = on; break;
            case "ShowWireLabels": Surface.ShowWireLabels = on; break;
        }
        Surface.InvalidateVisual();
    }

    private void CanvasColor_Click(object sender, RoutedEventArgs e) =>
        Surface.SetCanvasBackground((Color)ColorConverter.ConvertFromString(TagOf(sender)));

    /// <summary>
    /// A half-drawn pipe or a pending text placement is dropped, so the new tool starts clean.
    /// </summary>
    private void Tool_Click(object sender, RoutedEventArgs e)
    {
        Surface.CancelCurrentAction();
        Surface.Tool = Enum.Parse<EditorTool>(TagOf(sender));
        Surface.Focus();
    }

    private void Element_Click(object sender, RoutedEventArgs e)
    {
        Surface.CancelCurrentAction();
        Surface.StartPlacingElement(Enum.Parse<MepElementKind>(TagOf(sender)));
    }

    private void Undo_Click(object sender, RoutedEventArgs e) => Surface.Undo();

    private void Redo_Click(object sender, RoutedEventArgs e) => Surface.Redo();

    private void Zoom_Click(object sender, RoutedEventArgs e)
    {
        switch (TagOf(sender))
        {
            case "In": Surface.SetZoom(Surface.Zoom * 1.2); break;
            case "Out": Surface.SetZoom(Surface.Zoom / 1.2); break;
            default:
                if (Surface.HasPlanImage) Surface.FitPlanToView();
                else Surface.FitHome();
                break;
        }
    }

    /// <summary>
    /// One handler for both text buttons: the "Apply" one restyles the selected text, the other
    /// starts placing a new one. A named colour from the list is used by its tag; anything typed is
    /// read as a colour name or "#RRGGBB".
    /// </summary>
    private void TextTool_Click(object sender, RoutedEventArgs e)
    {
        var colorText = (TextColorBox.SelectedItem as ComboBoxItem)?.Tag as string ?? TextColorBox.Text.Trim();
        if (!double.TryParse(TextSizeBox.Text, out var size) || ParseColor(colorText) is not Color color)
        {
            MessageBox.Show(T("Вкажіть розмір числом, а колір назвою або у форматі #RRGGBB."), "CYRERA MEP", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        bool bold = BoldBox.IsChecked == true, italic = ItalicBox.IsChecked == true, underline = UnderlineBox.IsChecked == true;
        if (TagOf(sender) != "Apply")
            Surface.StartPlacingText(TextContentBox.Text, TextFontBox.Text, size, color, bold, italic, underline);
        else if (!Surface.ApplyTextPropertiesToSelected(TextContentBox.Text, TextFontBox.Text, size, color, bold, italic, underline))
            MessageBox.Show(T("Спочатку виділіть текст на кресленні."), "CYRERA MEP", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private static Color? ParseColor(string text)
    {
        try
        {
            return (Color)ColorConverter.ConvertFromString(text);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private void ShowSelectedText()
    {
        if (Surface.GetSelectedTextState() is not { } state)
            return;

        TextContentBox.Text = state.Text;
        TextFontBox.Text = state.FontFamily;
        TextSizeBox.Text = state.FontSize.ToString("0.#");
        TextColorBox.Text = state.Color;
        BoldBox.IsChecked = state.Bold;
        ItalicBox.IsChecked = state.Italic;
        UnderlineBox.IsChecked = state.Underline;
    }

    private void OpenPlan_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = T("Зображення") + " (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp" };
        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            var data = File.ReadAllBytes(dialog.FileName);
            Surface.SetPlanImage(data);
            _document.PlanData = data;
            _document.PlanFileName = Path.GetFileName(dialog.FileName);
        }
        catch (Exception ex)
        {
            ShowError("Не вдалося відкрити план.", ex);
        }
    }

    private void ClearPlan_Click(object sender, RoutedEventArgs e)
    {
        Surface.ClearPlanImage();
        _document.PlanData = null;
        _document.PlanFileName = "";
    }

    /// <summary>
    /// The project fields are bound to the current document, so swapping the document refills them
    /// and every edit is already in it before a save or an export.
    /// </summary>
    private void ShowDocument(ProjectDocument document, string? path)
    {
        _document = document;
        _projectPath = path;
        ProjectPanel.DataContext = document;
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        Surface.ClearAll();
        Surface.ClearPlanImage();
        ShowDocument(new ProjectDocument(), null);
    }

    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = ProjectFilter };
        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            var document = await _projectService.LoadAsync(dialog.FileName);
            Surface.ImportState(document.Drawing);
            Surface.SetPlanImage(document.PlanData);
            ShowDocument(document, dialog.FileName);
        }
        catch (Exception ex)
        {
            ShowError("Не вдалося відкрити проєкт.", ex);
        }
    }

    /// <summary>
    /// Serves both "Save" and "Save as" (tag "As"); a project that has no file yet is always asked
    /// for one.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var path = _projectPath;
        if (path is null || TagOf(sender) == "As")
        {
            var dialog = new SaveFileDialog { Filter = ProjectFilter };
            if (dialog.ShowDialog(this) != true)
                return;
            path = dialog.FileName;
        }

        try
        {
            _document.Drawing = Surface.ExportState();
            await _projectService.SaveAsync(path, _document);
            _projectPath = path;
        }
        catch (Exception ex)
        {
            ShowError("Не вдалося зберегти проєкт.", ex);
        }
    }

    private ProjectSpecification BuildSpecification() => new SpecificationService().Build(Surface.ExportState());

    private void Specification_Click(object sender, RoutedEventArgs e) =>
        new SpecificationWindow(BuildSpecification(), _document) { Owner = this }.ShowDialog();

    private async void ExportCsv_Click(object sender, RoutedEventArgs e) =>
        await ExportTo("CSV (*.csv)|*.csv", path => new SpecificationExportService().ExportExcelCsvAsync(path, BuildSpecification()));

    private void PrintSpecification_Click(object sender, RoutedEventArgs e) =>
        new SpecificationExportService().PrintOrSavePdf(this, BuildSpecification(), _document.ProjectName);

    private async void ExportPdf_Click(object sender, RoutedEventArgs e)
    {
        var pageSize = Enum.Parse<DrawingPdfPageSize>(TagOf(sender));
        await ExportTo("PDF (*.pdf)|*.pdf", async path =>
            new ProfessionalPdfService().ExportDrawingPdf(path, Surface.CreateProfessionalPdfSnapshot(), await new CompanyProfileService().LoadAsync(), _document, pageSize));
    }

    private async void ExportPng_Click(object sender, RoutedEventArgs e) =>
        await ExportTo("PNG (*.png)|*.png", path =>
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(Surface.CreateHighQualityImageSnapshot()));
            using var stream = File.Create(path);
            encoder.Save(stream);
            return Task.CompletedTask;
        });

    /// <summary>
    /// Every export ends the same way: the chosen path on success, the reason on failure.
    /// </summary>
    private async Task ExportTo(string filter, Func<string, Task> write)
    {
        var dialog = new SaveFileDialog { Filter = filter };
        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            await write(dialog.FileName);
            MessageBox.Show(T("Файл збережено:") + "\n" + dialog.FileName, "CYRERA MEP", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowError("Не вдалося зберегти файл.", ex);
        }
    }

    private static void ShowError(string uk, Exception ex) =>
        MessageBox.Show(T(uk) + "\n\n" + ex.Message, "CYRERA MEP", MessageBoxButton.OK, MessageBoxImage.Error);

    private void Check_Click(object sender, RoutedEventArgs e)
    {
        var issues = SystemCheckService.Check(Surface.ExportState());
        MessageBox.Show(issues.Count == 0 ? T("Помилок не знайдено.") : string.Join("\n", issues),
            T("Перевірка системи"), MessageBoxButton.OK, issues.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private async void AddMaterial_Click(object sender, RoutedEventArgs e)
    {
        if (new AddMaterialWindow { Owner = this }.ShowDialog() == true)
            await LibraryPanel.ReloadAsync();
    }

    private async void ExportLibrary_Click(object sender, RoutedEventArgs e)
    {
        var nameDialog = new LibraryNameDialog(T("Експорт бібліотеки"), T("Назва пакета бібліотеки:"), "CYRERA MEP Library");
        if (ShowTranslated(nameDialog) != true)
            return;

        await ExportTo(LibraryFilter, path => new LibraryPackageService(new MaterialLibraryService()).ExportAsync(path, nameDialog.Value));
    }

    private async void ImportLibrary_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = LibraryFilter };
        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            var count = await new LibraryPackageService(new MaterialLibraryService()).ImportAsync(dialog.FileName);
            await LibraryPanel.ReloadAsync();
            MessageBox.Show(T("Імпортовано матеріалів:") + " " + count, "CYRERA MEP", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowError("Не вдалося імпортувати бібліотеку.", ex);
        }
    }

    private void Language_Click(object sender, RoutedEventArgs e) => LocalizationService.ApplyLanguage(TagOf(sender));

    /// <summary>
    /// The XAML texts of every open window are translated again; the combos filled in code are
    /// rebuilt from the localized names, keeping the surface's current choices. The library panel
    /// is reloaded, so its filters' "all" entries are in the new language.
    /// </summary>
    private async void OnLanguageChanged()
    {
        foreach (Window window in Application.Current.Windows)
            GlobalUiLocalization.ApplyTo(window);
        FillNamedCombos();
        await LibraryPanel.ReloadAsync();
    }

    private void Theme_Click(object sender, RoutedEventArgs e) => ThemeService.Toggle();

    private void License_Click(object sender, RoutedEventArgs e) =>
        ShowTranslated(new LicenseWindow(LicenseService.Current.Check()));

    private void Support_Click(object sender, RoutedEventArgs e) =>
        ShowTranslated(new SupportContactsWindow());

    /// <summary>
    /// These dialogs do not translate their own texts, so they are translated before they open.
    /// </summary>
    private bool? ShowTranslated(Window dialog)
    {
        dialog.Owner = this;
        GlobalUiLocalization.ApplyTo(dialog);
        return dialog.ShowDialog();
    }
}
