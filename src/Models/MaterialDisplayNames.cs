/*
 * Turns the material, connector and wire enums into labels shown to the user. Each mapping
 * switches on the enum value and, for most values, looks up a localization key through one shared
 * helper, passing a Ukrainian fallback. A few values return fixed text, and any value not listed
 * falls back to its enum name.
 */
using Cyrera.Mep.Services;

namespace Cyrera.Mep.Models;

public static class MaterialDisplayNames
{
    /// <summary>
    /// Every localized label passes through here: the key selects the translation, and the fallback
    /// string is handed to LocalizationService.Text along with it.
    /// </summary>
    private static string T(string key, string fallback) => LocalizationService.Text(key, fallback);

    /// <summary>
    /// Each category maps to a key of the form "MaterialCategory.&lt;Name&gt;". The discard arm
    /// covers values outside the listed ones, such as a number cast to the enum, by returning
    /// ToString(), which gives the member name or its digits.
    /// </summary>
    public static string Category(MaterialCategory value) => value switch
    {
        MaterialCategory.Pipe => T("MaterialCategory.Pipe", "Труба"),
        MaterialCategory.Fitting => T("MaterialCategory.Fitting", "Фітинг"),
        MaterialCategory.Valve => T("MaterialCategory.Valve", "Арматура / кран"),
        MaterialCategory.Filter => T("MaterialCategory.Filter", "Фільтр"),
        MaterialCategory.Pump => T("MaterialCategory.Pump", "Насос"),
        MaterialCategory.Boiler => T("MaterialCategory.Boiler", "Бойлер"),
        MaterialCategory.HeatingBoiler => T("MaterialCategory.HeatingBoiler", "Котел опалення"),
        MaterialCategory.HeatPump => T("MaterialCategory.HeatPump", "Тепловий насос"),
        MaterialCategory.ExpansionVessel => T("MaterialCategory.ExpansionVessel", "Розширювальний бак"),
        MaterialCategory.Collector => T("MaterialCategory.Collector", "Колектор"),
        MaterialCategory.Radiator => T("MaterialCategory.Radiator", "Радіатор"),
        MaterialCategory.UnderfloorHeating => T("MaterialCategory.UnderfloorHeating", "Тепла підлога"),
        MaterialCategory.SanitaryFixture => T("MaterialCategory.SanitaryFixture", "Сантехнічний прилад"),
        MaterialCategory.Drainage => T("MaterialCategory.Drainage", "Каналізація"),
        MaterialCategory.Meter => T("MaterialCategory.Meter", "Лічильник"),
        MaterialCategory.Separator => T("MaterialCategory.Separator", "Сепаратор"),
        MaterialCategory.HydraulicSeparator => T("MaterialCategory.HydraulicSeparator", "Гідравлічний розділювач"),
        MaterialCategory.MixingGroup => T("MaterialCategory.MixingGroup", "Змішувальна група"),
        MaterialCategory.Other => T("MaterialCategory.Other", "Інше"),
        _ => value.ToString()
    };

    /// <summary>
    /// Push-fit is returned as fixed text with no lookup, so it reads the same in every language.
    /// Other reuses the "MaterialCategory.Other" key, so it shows the same translated word as the
    /// Other material category.
    /// </summary>
    public static string ConnectorKindName(ConnectorKind value) => value switch
    {
        ConnectorKind.Thread => T("ConnectorKind.Thread", "Різьба"),
        ConnectorKind.Press => T("ConnectorKind.Press", "Прес"),
        ConnectorKind.Solder => T("ConnectorKind.Solder", "Пайка"),
        ConnectorKind.Weld => T("ConnectorKind.Weld", "Зварювання"),
        ConnectorKind.Compression => T("ConnectorKind.Compression", "Компресійне"),
        ConnectorKind.Flange => T("ConnectorKind.Flange", "Фланець"),
        ConnectorKind.Socket => T("ConnectorKind.Socket", "Розтруб"),
        ConnectorKind.PushFit => "Push-fit",
        ConnectorKind.Glue => T("ConnectorKind.Glue", "Клейове"),
        ConnectorKind.SMLClamp => T("ConnectorKind.SMLClamp", "SML-хомут"),
        ConnectorKind.Other => T("MaterialCategory.Other", "Інше"),
        _ => value.ToString()
    };

    /// <summary>
    /// Pipe-system roles such as cold water or heating supply use keys under "System." rather than
    /// "ConnectorRole.", so they share their entries with any other lookup of those keys. Only
    /// Generic, Condensate and the pump and heat exchanger roles have keys of their own.
    /// </summary>
    public static string ConnectorRoleName(ConnectorRole value) => value switch
    {
        ConnectorRole.Generic => T("ConnectorRole.Generic", "Загальне"),
        ConnectorRole.ColdWater => T("System.ColdWater", "Холодна вода"),
        ConnectorRole.HotWater => T("System.HotWater", "Гаряча вода"),
        ConnectorRole.Circulation => T("System.Circulation", "Циркуляція"),
        ConnectorRole.HeatingSupply => T("System.HeatingSupply", "Опалення — подача"),
        ConnectorRole.HeatingReturn => T("System.HeatingReturn", "Опалення — обратка"),
        ConnectorRole.MixedWater => T("System.MixedWater", "Змішана вода"),
        ConnectorRole.Gas => T("System.Gas", "Газ"),
        ConnectorRole.Drainage => T("System.Drainage", "Каналізація"),
        ConnectorRole.Condensate => T("ConnectorRole.Condensate", "Конденсат"),
        ConnectorRole.PumpInlet => T("ConnectorRole.PumpInlet", "Вхід насоса"),
        ConnectorRole.PumpOutlet => T("ConnectorRole.PumpOutlet", "Вихід насоса"),
        ConnectorRole.HeatExchangerSupply => T("ConnectorRole.HeatExchangerSupply", "Теплообмінник — подача"),
        ConnectorRole.HeatExchangerReturn => T("ConnectorRole.HeatExchangerReturn", "Теплообмінник — обратка"),
        _ => value.ToString()
    };

    /// <summary>
    /// Only the plumbing and electrical domains have labels; any other value falls through to
    /// ToString().
    /// </summary>
    public static string ConnectorDomainName(ConnectorDomain value) => value switch
    {
        ConnectorDomain.Plumbing => T("ConnectorDomain.Plumbing", "Сантехніка"),
        ConnectorDomain.Electrical => T("ConnectorDomain.Electrical", "Електрика"),
        _ => value.ToString()
    };

    /// <summary>
    /// None returns a bare em dash without a lookup, marking that no role is set. The protective
    /// earth key is "Wire.ProtectiveEarth", shorter than the member name, so a translation file
    /// must use that exact key.
    /// </summary>
    public static string ElectricalRoleName(ElectricalRole value) => value switch
    {
        ElectricalRole.None => "—",
        ElectricalRole.PhaseL => T("Wire.PhaseL", "Фаза L"),
        ElectricalRole.PhaseL1 => T("Wire.PhaseL1", "Фаза L1"),
        ElectricalRole.PhaseL2 => T("Wire.PhaseL2", "Фаза L2"),
        ElectricalRole.PhaseL3 => T("Wire.PhaseL3", "Фаза L3"),
        ElectricalRole.NeutralN => T("Wire.NeutralN", "Нуль N"),
        ElectricalRole.ProtectiveEarthPE => T("Wire.ProtectiveEarth", "Заземлення PE"),
        ElectricalRole.Control => T("Wire.Control", "Керування"),
        ElectricalRole.Signal => T("Wire.Signal", "Сигнал"),
        ElectricalRole.Bus => T("Wire.Bus", "Шина BUS"),
        ElectricalRole.Cable => T("Wire.Cable", "Кабель"),
        _ => value.ToString()
    };
}
