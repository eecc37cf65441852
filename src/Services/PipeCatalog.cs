/*
 * Holds a fixed, in-code catalog of ten pipe systems, each with its ordered list of sizes, and
 * hands it out read-only to the rest of the program. The list is built once when the class is
 * first used, and nothing in this class changes it afterwards. Callers take the whole list through
 * Systems, a starting choice through DefaultSystem, or one entry by manufacturer and system name
 * through FindSystem. All three return the same shared entries, not copies. The description string
 * of each system is what LocalizedDisplayNames uses to pick a translated label.
 */
using Cyrera.Mep.Models;

namespace Cyrera.Mep.Services;

/// <summary>
/// Has no instance state and reads nothing from disk; adding or changing a system means editing the
/// list below and rebuilding.
/// </summary>
public static class PipeCatalog
{
    /// <summary>
    /// Each entry gives manufacturer, system name, a short code and a Ukrainian description, then
    /// its sizes; the eight descriptions used here are exactly the eight cases
    /// LocalizedDisplayNames.PipeDescription translates. Every size row repeats its system's three
    /// strings by hand, so a rename must touch the header and each row to keep them alike. Rows
    /// then hold an integer and two decimals in ascending order of the integer; the steel comment
    /// calls the first two DN and OD, and Silent-PP 100 with 110.0 shows they can differ. aquatherm
    /// rows add "SDR 11" positionally, while standard-based rows set StandardReference by name.
    /// </summary>
    private static readonly IReadOnlyList<PipeSystemDefinition> _systems = new List<PipeSystemDefinition>
    {
        // Geberit Mepla / MLCP. Зовнішні діаметри MLCP-труб.
        new("Geberit", "Mepla", "MLCP", "Металопластикова труба, прес",
            new List<PipeSizeSpec>
            {
                new("Geberit", "Mepla", "MLCP", 12, 16.0, 2.25),
                new("Geberit", "Mepla", "MLCP", 15, 20.0, 2.50),
                new("Geberit", "Mepla", "MLCP", 20, 26.0, 3.00),
                new("Geberit", "Mepla", "MLCP", 25, 32.0, 3.00),
                new("Geberit", "Mepla", "MLCP", 32, 40.0, 3.50),
                new("Geberit", "Mepla", "MLCP", 40, 50.0, 4.50),
                new("Geberit", "Mepla", "MLCP", 50, 63.0, 4.50),
                new("Geberit", "Mepla", "MLCP", 65, 75.0, 4.70)
            }),

        // Geberit Mapress Stainless Steel.
        new("Geberit", "Mapress Stainless Steel", "INOX", "Нержавіюча труба, прес",
            new List<PipeSizeSpec>
            {
                new("Geberit", "Mapress Stainless Steel", "INOX", 10, 12.0, 1.0, StandardReference: "EN 10312"),
                new("Geberit", "Mapress Stainless Steel", "INOX", 12, 15.0, 1.0, StandardReference: "EN 10312"),
                new("Geberit", "Mapress Stainless Steel", "INOX", 15, 18.0, 1.0, StandardReference: "EN 10312"),
                new("Geberit", "Mapress Stainless Steel", "INOX", 20, 22.0, 1.2, StandardReference: "EN 10312"),
                new("Geberit", "Mapress Stainless Steel", "INOX", 25, 28.0, 1.2, StandardReference: "EN 10312"),
                new("Geberit", "Mapress Stainless Steel", "INOX", 32, 35.0, 1.5, StandardReference: "EN 10312"),
                new("Geberit", "Mapress Stainless Steel", "INOX", 40, 42.0, 1.5, StandardReference: "EN 10312"),
                new("Geberit", "Mapress Stainless Steel", "INOX", 50, 54.0, 1.5, StandardReference: "EN 10312"),
                new("Geberit", "Mapress Stainless Steel", "INOX", 65, 76.1, 2.0, StandardReference: "EN 10312"),
                new("Geberit", "Mapress Stainless Steel", "INOX", 80, 88.9, 2.0, StandardReference: "EN 10312"),
                new("Geberit", "Mapress Stainless Steel", "INOX", 100, 108.0, 2.0, StandardReference: "EN 10312")
            }),

        // Viega Sanpress Inox.
        new("Viega", "Sanpress Inox", "INOX", "Нержавіюча труба, прес",
            new List<PipeSizeSpec>
            {
                new("Viega", "Sanpress Inox", "INOX", 12, 15.0, 1.0, StandardReference: "EN 10312"),
                new("Viega", "Sanpress Inox", "INOX", 15, 18.0, 1.0, StandardReference: "EN 10312"),
                new("Viega", "Sanpress Inox", "INOX", 20, 22.0, 1.2, StandardReference: "EN 10312"),
                new("Viega", "Sanpress Inox", "INOX", 25, 28.0, 1.2, StandardReference: "EN 10312"),
                new("Viega", "Sanpress Inox", "INOX", 32, 35.0, 1.5, StandardReference: "EN 10312"),
                new("Viega", "Sanpress Inox", "INOX", 40, 42.0, 1.5, StandardReference: "EN 10312"),
                new("Viega", "Sanpress Inox", "INOX", 50, 54.0, 1.5, StandardReference: "EN 10312"),
                new("Viega", "Sanpress Inox", "INOX", 65, 76.1, 2.0, StandardReference: "EN 10312"),
                new("Viega", "Sanpress Inox", "INOX", 80, 88.9, 2.0, StandardReference: "EN 10312"),
                new("Viega", "Sanpress Inox", "INOX", 100, 108.0, 2.0, StandardReference: "EN 10312")
            }),

        // Uponor Uni Pipe PLUS / MLC.
        new("Uponor", "Uni Pipe PLUS / MLC", "MLCP", "Металопластикова труба, прес",
            new List<PipeSizeSpec>
            {
                new("Uponor", "Uni Pipe PLUS / MLC", "MLCP", 12, 16.0, 2.0),
                new("Uponor", "Uni Pipe PLUS / MLC", "MLCP", 15, 20.0, 2.25),
                new("Uponor", "Uni Pipe PLUS / MLC", "MLCP", 20, 25.0, 2.5),
                new("Uponor", "Uni Pipe PLUS / MLC", "MLCP", 25, 32.0, 3.0),
                new("Uponor", "Uni Pipe PLUS / MLC", "MLCP", 32, 40.0, 4.0),
                new("Uponor", "Uni Pipe PLUS / MLC", "MLCP", 40, 50.0, 4.5),
                new("Uponor", "Uni Pipe PLUS / MLC", "MLCP", 50, 63.0, 6.0),
                new("Uponor", "Uni Pipe PLUS / MLC", "MLCP", 65, 75.0, 7.5),
                new("Uponor", "Uni Pipe PLUS / MLC", "MLCP", 80, 90.0, 8.5),
                new("Uponor", "Uni Pipe PLUS / MLC", "MLCP", 100, 110.0, 10.0)
            }),

        // Uponor MLCP RED Underfloor Heating.
        new("Uponor", "MLCP RED Underfloor Heating", "UFH-MLCP", "Труба для теплої підлоги",
            new List<PipeSizeSpec>
            {
                new("Uponor", "MLCP RED Underfloor Heating", "UFH-MLCP", 10, 14.0, 1.6),
                new("Uponor", "MLCP RED Underfloor Heating", "UFH-MLCP", 12, 16.0, 2.0)
            }),

        // aquatherm green PP-R SDR 11.
        new("aquatherm", "green PP-R SDR 11", "PP-R", "PP-R / екопластикова труба, пайка",
            new List<PipeSizeSpec>
            {
                new("aquatherm", "green PP-R SDR 11", "PP-R", 15, 20.0, 1.9, "SDR 11"),
                new("aquatherm", "green PP-R SDR 11", "PP-R", 20, 25.0, 2.3, "SDR 11"),
                new("aquatherm", "green PP-R SDR 11", "PP-R", 25, 32.0, 2.9, "SDR 11"),
                new("aquatherm", "green PP-R SDR 11", "PP-R", 32, 40.0, 3.7, "SDR 11"),
                new("aquatherm", "green PP-R SDR 11", "PP-R", 40, 50.0, 4.6, "SDR 11"),
                new("aquatherm", "green PP-R SDR 11", "PP-R", 50, 63.0, 5.8, "SDR 11"),
                new("aquatherm", "green PP-R SDR 11", "PP-R", 65, 75.0, 6.8, "SDR 11"),
                new("aquatherm", "green PP-R SDR 11", "PP-R", 80, 90.0, 8.2, "SDR 11"),
                new("aquatherm", "green PP-R SDR 11", "PP-R", 100, 110.0, 10.0, "SDR 11")
            }),

        // Steel. DN -> OD за EN 10255.
        new("EN", "10255 Medium — welded steel", "STEEL-WELDED", "Сталева зварна труба",
            new List<PipeSizeSpec>
            {
                new("EN", "10255 Medium — welded steel", "STEEL-WELDED", 15, 21.3, 2.6, StandardReference: "EN 10255"),
                new("EN", "10255 Medium — welded steel", "STEEL-WELDED", 20, 26.9, 2.6, StandardReference: "EN 10255"),
                new("EN", "10255 Medium — welded steel", "STEEL-WELDED", 25, 33.7, 3.2, StandardReference: "EN 10255"),
                new("EN", "10255 Medium — welded steel", "STEEL-WELDED", 32, 42.4, 3.2, StandardReference: "EN 10255"),
                new("EN", "10255 Medium — welded steel", "STEEL-WELDED", 40, 48.3, 3.2, StandardReference: "EN 10255"),
                new("EN", "10255 Medium — welded steel", "STEEL-WELDED", 50, 60.3, 3.6, StandardReference: "EN 10255"),
                new("EN", "10255 Medium — welded steel", "STEEL-WELDED", 65, 76.1, 3.6, StandardReference: "EN 10255"),
                new("EN", "10255 Medium — welded steel", "STEEL-WELDED", 80, 88.9, 4.0, StandardReference: "EN 10255"),
                new("EN", "10255 Medium — welded steel", "STEEL-WELDED", 100, 114.3, 4.5, StandardReference: "EN 10255")
            }),

        new("EN", "1057 Copper — soldered/brazed", "COPPER", "Мідна труба, пайка",
            new List<PipeSizeSpec>
            {
                new("EN", "1057 Copper — soldered/brazed", "COPPER", 10, 12.0, 1.0, StandardReference: "EN 1057"),
                new("EN", "1057 Copper — soldered/brazed", "COPPER", 12, 15.0, 1.0, StandardReference: "EN 1057"),
                new("EN", "1057 Copper — soldered/brazed", "COPPER", 15, 18.0, 1.0, StandardReference: "EN 1057"),
                new("EN", "1057 Copper — soldered/brazed", "COPPER", 20, 22.0, 1.0, StandardReference: "EN 1057"),
                new("EN", "1057 Copper — soldered/brazed", "COPPER", 25, 28.0, 1.0, StandardReference: "EN 1057"),
                new("EN", "1057 Copper — soldered/brazed", "COPPER", 32, 35.0, 1.2, StandardReference: "EN 1057"),
                new("EN", "1057 Copper — soldered/brazed", "COPPER", 40, 42.0, 1.2, StandardReference: "EN 1057"),
                new("EN", "1057 Copper — soldered/brazed", "COPPER", 50, 54.0, 1.5, StandardReference: "EN 1057")
            }),

        // Geberit Silent-PP drainage pipes.
        new("Geberit", "Silent-PP drainage", "DRAIN-PP", "Пластикова каналізація",
            new List<PipeSizeSpec>
            {
                new("Geberit", "Silent-PP drainage", "DRAIN-PP", 30, 32.0, 2.0),
                new("Geberit", "Silent-PP drainage", "DRAIN-PP", 40, 40.0, 2.0),
                new("Geberit", "Silent-PP drainage", "DRAIN-PP", 50, 50.0, 2.0),
                new("Geberit", "Silent-PP drainage", "DRAIN-PP", 70, 75.0, 2.6),
                new("Geberit", "Silent-PP drainage", "DRAIN-PP", 90, 90.0, 3.1),
                new("Geberit", "Silent-PP drainage", "DRAIN-PP", 100, 110.0, 3.6),
                new("Geberit", "Silent-PP drainage", "DRAIN-PP", 125, 125.0, 4.2),
                new("Geberit", "Silent-PP drainage", "DRAIN-PP", 150, 160.0, 5.2)
            }),

        // Cast iron SML by EN 877.
        new("Düker", "SML EN 877", "SML", "Чавунна каналізація SML",
            new List<PipeSizeSpec>
            {
                new("Düker", "SML EN 877", "SML", 50, 58.0, 3.5, StandardReference: "EN 877"),
                new("Düker", "SML EN 877", "SML", 70, 78.0, 3.5, StandardReference: "EN 877"),
                new("Düker", "SML EN 877", "SML", 80, 83.0, 3.5, StandardReference: "EN 877"),
                new("Düker", "SML EN 877", "SML", 100, 110.0, 3.5, StandardReference: "EN 877"),
                new("Düker", "SML EN 877", "SML", 125, 135.0, 4.0, StandardReference: "EN 877"),
                new("Düker", "SML EN 877", "SML", 150, 160.0, 4.0, StandardReference: "EN 877"),
                new("Düker", "SML EN 877", "SML", 200, 210.0, 5.0, StandardReference: "EN 877")
            })
    };

    /// <summary>
    /// Hands out the same instance on each call, holding the ten systems in their declared order
    /// from Geberit Mepla to Düker SML.
    /// </summary>
    public static IReadOnlyList<PipeSystemDefinition> Systems => _systems;

    /// <summary>
    /// Picks the first entry by position, which is Geberit Mepla as listed; moving another system
    /// to the top changes the default with no other edit. Geberit also leads two later entries, so
    /// the default is tied to position, not to the manufacturer name.
    /// </summary>
    public static PipeSystemDefinition DefaultSystem => _systems[0];

    /// <summary>
    /// Looks up by manufacturer and system name together, ignoring case, because neither alone is
    /// unique: Geberit has three systems, Uponor two and EN two. The short code takes no part and
    /// is not unique either, since Mapress and Sanpress both use INOX. For example, ("uponor",
    /// "MLCP RED UNDERFLOOR HEATING") returns the underfloor system, while ("Uponor", "MLCP")
    /// returns null because MLCP is a code, not a system name.
    /// </summary>
    public static PipeSystemDefinition? FindSystem(string manufacturer, string systemName)
    {
        // Scans in list order and returns the first match, or null when nothing matches, which
        // callers must handle. Names are compared in full with ordinal rules, so extra spaces, a
        // missing " / MLC" suffix or a plain hyphen in place of the dash in "10255 Medium — welded
        // steel" give no match, and a null argument matches nothing.
        return _systems.FirstOrDefault(x =>
            string.Equals(x.Manufacturer, manufacturer, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.SystemName, systemName, StringComparison.OrdinalIgnoreCase));
    }
}
