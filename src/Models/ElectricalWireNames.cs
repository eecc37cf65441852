/*
 * Maps each wire kind to a label through LocalizationService, with a fixed Ukrainian text as the
 * fallback for its key.
 */
using Cyrera.Mep.Services;

namespace Cyrera.Mep.Models;

/// <summary>
/// Wire kind labels, with the same "Wire.*" keys and Ukrainian fallbacks as MaterialDisplayNames.
/// </summary>
public static class ElectricalWireNames
{
    private static string T(string key, string fallback) => LocalizationService.Text(key, fallback);

    /// <summary>
    /// A value outside the six named kinds, such as a cast integer, is shown by its enum name, e.g.
    /// "7".
    /// </summary>
    public static string DisplayName(ElectricalWireKind kind) => kind switch
    {
        ElectricalWireKind.PhaseL => T("Wire.PhaseL", "Фаза L"),
        ElectricalWireKind.NeutralN => T("Wire.NeutralN", "Нуль N"),
        ElectricalWireKind.ProtectiveEarthPE => T("Wire.ProtectiveEarth", "Заземлення PE"),
        ElectricalWireKind.Control => T("Wire.Control", "Керування"),
        ElectricalWireKind.Signal => T("Wire.Signal", "Сигнал"),
        ElectricalWireKind.Bus => T("Wire.Bus", "Шина BUS"),
        _ => kind.ToString()
    };
}
