/*
 * Turns the Ukrainian pipe descriptions stored in the catalog into strings for the current
 * language, and builds the full label shown for a pipe system.
 */
using Cyrera.Mep.Models;

namespace Cyrera.Mep.Services;

public static class LocalizedDisplayNames
{
    private static string T(string key, string fallback) => LocalizationService.Text(key, fallback);

    /// <summary>
    /// Matching is exact and case-sensitive; text with no case comes back unchanged, and so does a
    /// known description whose resource key is missing.
    /// </summary>
    public static string PipeDescription(string description) => description switch
    {
        "Металопластикова труба, прес" => T("Pipe.Description.MLCPPress", description),
        "Нержавіюча труба, прес" => T("Pipe.Description.InoxPress", description),
        "Труба для теплої підлоги" => T("Pipe.Description.Underfloor", description),
        "PP-R / екопластикова труба, пайка" => T("Pipe.Description.PPR", description),
        "Сталева зварна труба" => T("Pipe.Description.WeldedSteel", description),
        "Мідна труба, пайка" => T("Pipe.Description.Copper", description),
        "Пластикова каналізація" => T("Pipe.Description.PlasticDrainage", description),
        "Чавунна каналізація SML" => T("Pipe.Description.SML", description),
        _ => description
    };

    /// <summary>
    /// For Geberit Mepla this gives "Geberit Mepla — " followed by the translated press-pipe
    /// description.
    /// </summary>
    public static string PipeSystem(PipeSystemDefinition system)
    {
        return system.Manufacturer + " " + system.SystemName + " — " + PipeDescription(system.Description);
    }
}
