/*
 * Shows a finished project specification in four grids (pipes, fittings, electrical wiring,
 * equipment) with a one-line summary, and can export it to PDF. The constructor turns each pipe,
 * fitting and wire entry into a display row with localized names and formatted sizes. The
 * equipment list is bound as it is. The save handler loads the company profile, asks for a target
 * file and passes the specification, profile and project to the PDF service.
 */
using System;
using System.IO;
using System.Linq;
using Cyrera.Mep.Models;
using Cyrera.Mep.Services;

namespace Cyrera.Mep;

public partial class SpecificationWindow
{
    /// <summary>
    /// Each window creates its own service instances and holds them only while it is open.
    /// </summary>
    private readonly CompanyProfileService _companyProfileService = new();
    private readonly ProfessionalPdfService _pdfService = new();
    private readonly ProjectSpecification _specification;
    private readonly ProjectDocument _project;

    /// <summary>
    /// Project.Info may be null. In that case, or when the object name is blank, the project name
    /// is shown instead; BuildFileName uses the same rule.
    /// </summary>
    public SpecificationWindow(ProjectSpecification specification, ProjectDocument project)
    {
        InitializeComponent();
        _specification = specification;
        _project = project;
        ProjectText.Text = !string.IsNullOrWhiteSpace(project.Info?.ObjectName) ? project.Info.ObjectName : project.ProjectName;

        // Diameters use "0.##": 32.0 shows as "32" and 20.125 as "20.13". Each item becomes one
        // row carrying its segment count.
        PipesGrid.ItemsSource = specification.Pipes.Select(x => new
        {
            System = SystemDisplayName(x.SystemKind),
            Manufacturer = x.Manufacturer,
            Material = x.SystemName,
            DN = x.DN,
            Diameter = $"{x.OutsideDiameterMm:0.##}",
            Segments = x.SegmentCount
        }).ToList();

        // Fittings with no second size (SizeB of 0 or less) show "—" in that column.
        FittingsGrid.ItemsSource = specification.Fittings.Select(x => new
        {
            Kind = FittingDisplayName(x.Kind),
            Material = x.Material,
            SizeA = $"{x.SizeA:0.##}",
            SizeB = x.SizeB > 0 ? $"{x.SizeB:0.##}" : "—",
            Quantity = x.Quantity
        }).ToList();

        WiresGrid.ItemsSource = specification.Wires.Select(x => new
        {
            Kind = ElectricalWireNames.DisplayName(x.Kind),
            Section = $"{x.CrossSectionMm2:0.##} мм²",
            Cable = x.CableName,
            Segments = x.SegmentCount
        }).ToList();

        EquipmentGrid.ItemsSource = specification.Equipment;
        // Pipes and wires are counted by rows, while fittings and equipment are summed by
        // Quantity. So two fitting rows with quantities 3 and 4 show 7. Localized receives the
        // same text in Ukrainian, German and English.
        SummaryText.Text = GlobalUiLocalization.Localized(
            $"Трубних позицій: {specification.Pipes.Count}   |   " +
            $"Фітингів: {specification.Fittings.Sum(x => x.Quantity)}   |   " +
            $"Електрика: {specification.Wires.Count}   |   " +
            $"Обладнання: {specification.Equipment.Sum(x => x.Quantity)} шт.",
            $"Rohrpositionen: {specification.Pipes.Count}   |   " +
            $"Formstücke: {specification.Fittings.Sum(x => x.Quantity)}   |   " +
            $"Elektrik: {specification.Wires.Count}   |   " +
            $"Ausrüstung: {specification.Equipment.Sum(x => x.Quantity)} Stk.",
            $"Pipe items: {specification.Pipes.Count}   |   " +
            $"Fittings: {specification.Fittings.Sum(x => x.Quantity)}   |   " +
            $"Electrical: {specification.Wires.Count}   |   " +
            $"Equipment: {specification.Equipment.Sum(x => x.Quantity)} pcs.");

        // Localization runs again once the window has loaded, so that texts set in XAML are
        // translated as well.
        Loaded += (_, _) => GlobalUiLocalization.ApplyTo(this);
    }

    /// <summary>
    /// An async void event handler. All work sits inside the try block so that no exception escapes
    /// the handler; every failure is shown as an error message instead. The profile is loaded
    /// before the dialog opens, so a failure there shows an error before any dialog appears.
    /// </summary>
    private async void SavePdf_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            var profile = await _companyProfileService.LoadAsync();
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = GlobalUiLocalization.Localized("Зберегти специфікацію у PDF", "Stückliste als PDF speichern", "Save specification as PDF"),
                Filter = "PDF (*.pdf)|*.pdf",
                DefaultExt = ".pdf",
                AddExtension = true,
                FileName = BuildFileName()
            };

            // ShowDialog returns a nullable bool; both cancel (false) and null leave without
            // exporting.
            if (dialog.ShowDialog(this) != true)
                return;

            // The export runs synchronously on the UI thread, and the window waits until the file
            // is written.
            _pdfService.ExportSpecificationPdf(dialog.FileName, _specification, profile, _project);
            System.Windows.MessageBox.Show(
                GlobalUiLocalization.Localized("PDF специфікації збережено.", "PDF der Stückliste wurde gespeichert.", "Specification PDF was saved."),
                "CYRERA MEP",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                GlobalUiLocalization.Localized("Не вдалося створити PDF специфікації.\n\n", "Die PDF-Stückliste konnte nicht erstellt werden.\n\n", "Could not create the specification PDF.\n\n") + ex.Message,
                "CYRERA MEP",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Builds a file name suggestion; for example "Block A/B" becomes "Block A_B_Specification",
    /// and a blank name becomes "CYRERA_MEP_Specification".
    /// </summary>
    private string BuildFileName()
    {
        string baseName = !string.IsNullOrWhiteSpace(_project.Info?.ObjectName)
            ? _project.Info.ObjectName
            : _project.ProjectName;
        if (string.IsNullOrWhiteSpace(baseName))
            baseName = "CYRERA_MEP";
        // Every character that is not allowed in a file name is replaced with '_'.
        foreach (char invalid in Path.GetInvalidFileNameChars())
            baseName = baseName.Replace(invalid, '_');
        return baseName + "_Specification";
    }

    private void Close_Click(object sender, System.Windows.RoutedEventArgs e) => Close();

    /// <summary>
    /// Kinds without a translation fall back to the enum's name; SystemDisplayName below does the
    /// same.
    /// </summary>
    private static string FittingDisplayName(AutoFittingKind kind) => kind switch
    {
        AutoFittingKind.Elbow90 => GlobalUiLocalization.Localized("Відвід 90°", "Bogen 90°", "Elbow 90°"),
        AutoFittingKind.Tee => GlobalUiLocalization.Localized("Трійник", "T-Stück", "Tee"),
        AutoFittingKind.Reducer => GlobalUiLocalization.Localized("Перехід", "Reduzierung", "Reducer"),
        _ => kind.ToString()
    };

    private static string SystemDisplayName(MepSystemKind kind) => kind switch
    {
        MepSystemKind.HeatingSupply => GlobalUiLocalization.Localized("Опалення — подача", "Heizung — Vorlauf", "Heating — supply"),
        MepSystemKind.HeatingReturn => GlobalUiLocalization.Localized("Опалення — обратка", "Heizung — Rücklauf", "Heating — return"),
        MepSystemKind.MixedWater => GlobalUiLocalization.Localized("Змішана вода", "Mischwasser", "Mixed water"),
        MepSystemKind.ColdWater => GlobalUiLocalization.Localized("Холодна вода", "Kaltwasser", "Cold water"),
        MepSystemKind.HotWater => GlobalUiLocalization.Localized("Гаряча вода", "Warmwasser", "Hot water"),
        MepSystemKind.Circulation => GlobalUiLocalization.Localized("Циркуляція", "Zirkulation", "Circulation"),
        MepSystemKind.Drainage => GlobalUiLocalization.Localized("Каналізація", "Abwasser", "Drainage"),
        MepSystemKind.Gas => GlobalUiLocalization.Localized("Газ", "Gas", "Gas"),
        _ => kind.ToString()
    };
}
