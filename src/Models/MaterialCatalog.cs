/*
 * Defines a fixed two-level catalog of material categories, each with its subcategory names, and a
 * check of whether a category/subcategory pair exists in it. Both levels are plain Ukrainian
 * strings, held in declaration order in one static list that is built once, when the class is
 * first used.
 */
namespace Cyrera.Mep.Models;

/// <summary>
/// One top-level catalog entry: its display name and the names of the subcategories that belong to
/// it. The same subcategory name may appear under several entries.
/// </summary>
public sealed record MaterialCatalogCategory(string Name, IReadOnlyList<string> Subcategories);

/// <summary>
/// Static lookup over the catalog, with no state beyond the list below.
/// </summary>
public static class MaterialCatalog
{
    /// <summary>
    /// Returns true only when some category matches by name and that same category lists the
    /// subcategory, both compared ordinally while ignoring case. For example, ("труби", "pp-r") is
    /// true, while ("Колектори", "Колектор") is false because "Колектор" is listed only under
    /// "Тепла підлога". A null or unmatched argument gives false.
    /// </summary>
    public static bool Contains(string category, string subcategory) =>
        All.Any(c => string.Equals(c.Name, category, StringComparison.OrdinalIgnoreCase)
            && c.Subcategories.Any(s => string.Equals(s, subcategory, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// An array exposed read-only, so anything enumerating it sees categories and subcategories in
    /// this order. A name repeated across categories, such as "Сервопривід" under both "Колектори"
    /// and "Тепла підлога", is a separate entry, so Contains checks each pair on its own.
    /// </summary>
    public static IReadOnlyList<MaterialCatalogCategory> All { get; } = new[]
    {
        new MaterialCatalogCategory("Труби", new[] { "PP-R", "PP-R Fiber", "Металопластик", "PEX", "PE-RT", "Мідь", "Нержавійка", "Сталь", "ПНД", "Каналізаційна PVC/PP" }),
        new MaterialCatalogCategory("Фітинги", new[] { "Відвід 90°", "Відвід 45°", "Трійник", "Редукційний трійник", "Муфта", "Редукція", "Американка", "Ніпель", "Футорка", "Заглушка", "Перехід на різьбу", "Настінне коліно", "Подвійна настінна планка", "Каналізаційні відводи/трійники/редукції" }),
        new MaterialCatalogCategory("Крани", new[] { "Кульовий", "Кульовий з американкою", "Кутовий", "Приладовий", "Водорозбірний", "Садовий", "Для пральної машини", "Для посудомийної машини", "Радіаторний", "Термостатичний", "Зливний" }),
        new MaterialCatalogCategory("Клапани", new[] { "Зворотний", "Запобіжний", "Редукційний", "Балансувальний", "Перепускний", "Триходовий", "Змішувальний", "Підживлювальний", "Автоматичний повітровідвідник" }),
        new MaterialCatalogCategory("Колектори", new[] { "Колектор води", "Колектор опалення", "Колектор теплої підлоги", "З витратомірами", "З кранами", "Витратомір", "Сервопривід" }),
        new MaterialCatalogCategory("Котли", new[] { "Газовий двоконтурний", "Газовий одноконтурний", "Газовий конденсаційний", "Електричний", "Твердопаливний", "Пелетний" }),
        new MaterialCatalogCategory("Теплові насоси", new[] { "Повітря–вода Monoblock", "Повітря–вода Split", "Ґрунт–вода", "Внутрішній блок", "Зовнішній блок" }),
        new MaterialCatalogCategory("Бойлери та баки", new[] { "Електробойлер", "Бойлер непрямого нагріву", "Комбінований", "Буферна ємність", "Розширювальний бак", "Гідроакумулятор" }),
        new MaterialCatalogCategory("Насоси", new[] { "Циркуляційний", "Рециркуляційний ГВП", "Свердловинний", "Поверхневий", "Насосна станція", "Дренажний", "Фекальний" }),
        new MaterialCatalogCategory("Радіатори", new[] { "Панельний", "Секційний", "Трубчастий", "Вертикальний", "Рушникосушка", "Конвектор" }),
        new MaterialCatalogCategory("Тепла підлога", new[] { "Контур теплої підлоги", "Колектор", "Насосно-змішувальний вузол", "RTL", "Термостат", "Сервопривід" }),
        new MaterialCatalogCategory("Фільтри", new[] { "Косий", "Магістральний", "Самопромивний", "Магнітний", "Шламоуловлювач", "Пом'якшувач", "Зворотний осмос" }),
        new MaterialCatalogCategory("Лічильники та контроль", new[] { "Лічильник ХВП", "Лічильник ГВП", "Теплолічильник", "Манометр", "Термометр", "Термоманометр", "Реле тиску" }),
        new MaterialCatalogCategory("Умивальники та мийки", new[] { "Умивальник", "Подвійний умивальник", "Кухонна мийка", "Господарська мийка" }),
        new MaterialCatalogCategory("Унітази та біде", new[] { "Підлоговий унітаз", "Підвісний унітаз", "Біде", "Пісуар", "Інсталяція" }),
        new MaterialCatalogCategory("Ванни та душ", new[] { "Ванна", "Душова кабіна", "Душовий піддон", "Лінійний трап", "Точковий трап", "Душова система" }),
        new MaterialCatalogCategory("Змішувачі", new[] { "Для умивальника", "Для кухні", "Для ванни", "Для душу", "Термостатичний", "Прихованого монтажу", "Гігієнічний душ" }),
        new MaterialCatalogCategory("Каналізація", new[] { "Труба", "Відвід 15/30/45/67/87°", "Трійник 45/87°", "Хрестовина", "Редукція", "Муфта", "Ревізія", "Заглушка", "Сифон", "Трап", "Повітряний клапан" }),
        new MaterialCatalogCategory("Водопостачання", new[] { "Ввід води", "Свердловина", "Криниця", "Насос", "Гідроакумулятор", "Вузол вводу", "Лічильник", "Фільтрація" }),
        new MaterialCatalogCategory("Готові вузли", new[] { "Вузол вводу води", "Насосна група", "Група безпеки котла", "Група безпеки бойлера", "Підключення радіатора", "Підключення бойлера", "Змішувальний вузол теплої підлоги", "Колекторний вузол" })
    };
}
