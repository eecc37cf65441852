using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Cyrera.Mep.Services;

namespace Cyrera.Mep;

/// <summary>
/// Translates the Ukrainian texts written directly in XAML and code, which the string dictionaries
/// do not cover. Only German and English are kept here; Polish and Czech show the English text.
/// It reads only LocalizationService.CurrentLanguage and never Application.Current, so it can be
/// called before the application object exists.
/// </summary>
public static class GlobalUiLocalization
{
    /// <summary>
    /// One row of the text table. Uk is the text as written in XAML or code and is the key;
    /// De and En are its translations and keep every {n} placeholder of Uk.
    /// </summary>
    private readonly record struct UiText(string Uk, string De, string En);

    /// <summary>
    /// A table row whose texts hold {n} placeholders, with one pattern per language, so a sentence
    /// that already has its numbers filled in can still be recognised.
    /// </summary>
    private sealed record UiTemplate(UiText Text, Regex Uk, Regex De, Regex En);

    private static readonly Regex PlaceholderRegex = new(@"\{(\d+)\}", RegexOptions.CultureInvariant);

    /// <summary>
    /// Case is ignored because the library panel compares category names ignoring case, so a
    /// category stored as "труби" still finds its translation.
    /// </summary>
    private static readonly Dictionary<string, UiText> ByUk;

    /// <summary>
    /// Maps the text in any of the three languages back to Uk. Ukrainian texts are added first,
    /// so a Ukrainian text always maps to itself.
    /// </summary>
    private static readonly Dictionary<string, string> UkByAnyText;

    private static readonly List<UiTemplate> Templates;

    /// <summary>
    /// The lookups are built here rather than in field initialisers because the table is declared
    /// at the end of the file, and static fields are initialised in declaration order. TryAdd is
    /// used so that a repeated row appended later keeps the first one instead of failing the type
    /// initialiser.
    /// </summary>
    static GlobalUiLocalization()
    {
        ByUk = new Dictionary<string, UiText>(StringComparer.OrdinalIgnoreCase);
        UkByAnyText = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Templates = [];

        foreach (UiText text in Texts)
        {
            if (!ByUk.TryAdd(text.Uk, text))
                continue;

            UkByAnyText.TryAdd(text.Uk, text.Uk);
            if (PlaceholderRegex.IsMatch(text.Uk))
                Templates.Add(new UiTemplate(text, BuildPattern(text.Uk), BuildPattern(text.De), BuildPattern(text.En)));
        }

        foreach (UiText text in Texts)
        {
            UkByAnyText.TryAdd(text.De, text.Uk);
            UkByAnyText.TryAdd(text.En, text.Uk);
        }
    }

    /// <summary>
    /// Returns the text for LocalizationService.CurrentLanguage. A sentence that matches a
    /// template row, such as "3 з 40 матеріалів", is translated with its values carried over; any
    /// other unknown text comes back unchanged.
    /// </summary>
    public static string Translate(string ukText)
    {
        if (string.IsNullOrEmpty(ukText) || IsUkrainian)
            return ukText;

        if (ByUk.TryGetValue(ukText, out UiText text))
            return Pick(text);

        foreach (UiTemplate template in Templates)
        {
            Match match = template.Uk.Match(ukText);
            if (match.Success)
                return Fill(Pick(template.Text), match);
        }

        return ukText;
    }

    /// <summary>
    /// Gives the Ukrainian original of a known text written in any of the languages, so texts
    /// shown in different languages can be compared with stored Ukrainian names.
    /// </summary>
    public static string CanonicalizeKnownValue(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        // A Ukrainian text that differs from the table only in case is returned as given, so
        // ApplyTo does not rewrite its case when the language is Ukrainian.
        if (UkByAnyText.TryGetValue(text, out string? uk))
            return string.Equals(uk, text, StringComparison.OrdinalIgnoreCase) ? text : uk;

        foreach (UiTemplate template in Templates)
        {
            foreach (Regex pattern in new[] { template.Uk, template.De, template.En })
            {
                Match match = pattern.Match(text);
                if (match.Success)
                    return Fill(template.Text.Uk, match);
            }
        }

        return text;
    }

    /// <summary>
    /// For texts built in code with their values already in place, where a table lookup cannot
    /// work. Polish and Czech get the English text.
    /// </summary>
    public static string Localized(string uk, string de, string en)
    {
        if (IsUkrainian)
            return uk;

        return string.Equals(LocalizationService.CurrentLanguage, "de", StringComparison.OrdinalIgnoreCase) ? de : en;
    }

    /// <summary>
    /// Translates the texts written in a window or control. Each text is canonicalized before it is
    /// translated, so calling this again after a language switch turns German into English and
    /// back. Text boxes are not entered, because they hold user input, and of a combo box only the
    /// ComboBoxItem entries are, because its other items are data.
    /// </summary>
    public static void ApplyTo(DependencyObject root) => ApplyTo(root, []);

    /// <summary>
    /// Visited holds every element already translated, because an element can be reached both as
    /// a logical and as a visual child.
    /// </summary>
    private static void ApplyTo(DependencyObject root, HashSet<DependencyObject> visited)
    {
        if (!visited.Add(root))
            return;

        if (root is Window)
            LocalizeProperty(root, Window.TitleProperty);
        if (root is TextBlock)
            LocalizeProperty(root, TextBlock.TextProperty);
        if (root is ContentControl)
            LocalizeProperty(root, ContentControl.ContentProperty);
        if (root is HeaderedContentControl)
            LocalizeProperty(root, HeaderedContentControl.HeaderProperty);
        if (root is HeaderedItemsControl)
            LocalizeProperty(root, HeaderedItemsControl.HeaderProperty);
        if (root is FrameworkElement)
            LocalizeProperty(root, FrameworkElement.ToolTipProperty);

        // Columns are not part of the logical tree, so the grid's headers are reached here.
        if (root is DataGrid grid)
        {
            foreach (DataGridColumn column in grid.Columns)
                LocalizeProperty(column, DataGridColumn.HeaderProperty);
        }

        if (root is ComboBox combo)
        {
            foreach (ComboBoxItem item in combo.Items.OfType<ComboBoxItem>().ToList())
                ApplyTo(item, visited);
            return;
        }
        if (root is TextBoxBase)
            return;

        // The children are copied first because changing a Content or Header string replaces a
        // logical child while the collection is being walked. Visual children are walked too, so
        // the rows an ItemsControl generates from its item template are reached.
        var children = LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>().ToList();
        if (root is Visual)
            children.AddRange(Enumerable.Range(0, VisualTreeHelper.GetChildrenCount(root)).Select(i => VisualTreeHelper.GetChild(root, i)));
        foreach (DependencyObject child in children)
            ApplyTo(child, visited);
    }

    private static bool IsUkrainian =>
        string.Equals(LocalizationService.CurrentLanguage, "uk", StringComparison.OrdinalIgnoreCase);

    private static string Pick(UiText text) => Localized(text.Uk, text.De, text.En);

    /// <summary>
    /// Leaves bound values and resource references alone: overwriting them would cut the element
    /// off from its data or from the string dictionary.
    /// </summary>
    private static void LocalizeProperty(DependencyObject element, DependencyProperty property)
    {
        if (BindingOperations.IsDataBound(element, property) || element.ReadLocalValue(property) is Expression)
            return;
        if (element.GetValue(property) is not string text || string.IsNullOrWhiteSpace(text))
            return;

        string localized = Translate(CanonicalizeKnownValue(text));
        if (!string.Equals(localized, text, StringComparison.Ordinal))
            element.SetValue(property, localized);
    }

    /// <summary>
    /// Each {n} becomes a named group, so a translation may put the values in another order.
    /// </summary>
    private static Regex BuildPattern(string template)
    {
        var pattern = new StringBuilder("^");
        int last = 0;
        foreach (Match placeholder in PlaceholderRegex.Matches(template))
        {
            pattern.Append(Regex.Escape(template[last..placeholder.Index]));
            string name = "p" + placeholder.Groups[1].Value;
            // A placeholder used twice must capture the same text twice.
            pattern.Append(pattern.ToString().Contains($"(?<{name}>", StringComparison.Ordinal)
                ? $@"\k<{name}>"
                : $"(?<{name}>.+?)");
            last = placeholder.Index + placeholder.Length;
        }

        pattern.Append(Regex.Escape(template[last..])).Append('$');
        return new Regex(pattern.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// A placeholder the match has no value for stays as it is.
    /// </summary>
    private static string Fill(string template, Match match) =>
        PlaceholderRegex.Replace(template, placeholder =>
        {
            Group value = match.Groups["p" + placeholder.Groups[1].Value];
            return value.Success ? value.Value : placeholder.Value;
        });

    /// <summary>
    /// Every Ukrainian UI text with its German and English form. Rows are looked up by Uk, so each
    /// Uk text appears once; De and En texts should also be unique, because a German or English
    /// text is mapped back to the first row that has it. Latin names that read the same in every
    /// language (PP-R, PEX, RTL, DN, WhatsApp) are left out, and so are the language names in the
    /// language menu, which each stay in their own language.
    /// </summary>
    private static readonly UiText[] Texts =
    [
        // MaterialLibraryPanel
        new("Оновити", "Aktualisieren", "Refresh"),
        new("Усі категорії", "Alle Kategorien", "All categories"),
        new("Усі підкатегорії", "Alle Unterkategorien", "All subcategories"),
        new("Усі виробники", "Alle Hersteller", "All manufacturers"),
        new("Матеріали не знайдено", "Keine Materialien gefunden", "No materials found"),
        new("Редагувати", "Bearbeiten", "Edit"),
        new("Видалити", "Löschen", "Delete"),
        new("Видалити матеріал", "Material löschen", "Delete material"),
        new("Видалити матеріал «{0}»?", "Material „{0}“ löschen?", "Delete material “{0}”?"),
        new("{0} з {1} матеріалів", "{0} von {1} Materialien", "{0} of {1} materials"),

        // SpecificationWindow
        new("Специфікація", "Stückliste", "Specification"),
        new("Специфікація матеріалів", "Materialstückliste", "Bill of materials"),
        new("Фітинги", "Formstücke", "Fittings"),
        new("Електрика", "Elektrik", "Electrical"),
        new("Обладнання", "Ausrüstung", "Equipment"),
        new("Система", "System", "System"),
        new("Виробник", "Hersteller", "Manufacturer"),
        new("Матеріал", "Material", "Material"),
        new("Діаметр, мм", "Durchmesser, mm", "Diameter, mm"),
        new("Сегментів", "Segmente", "Segments"),
        new("Тип", "Typ", "Type"),
        new("Розмір A", "Größe A", "Size A"),
        new("Розмір B", "Größe B", "Size B"),
        new("Кількість", "Menge", "Quantity"),
        new("Переріз", "Querschnitt", "Cross-section"),
        new("Кабель", "Kabel", "Cable"),
        new("Зберегти PDF", "PDF speichern", "Save PDF"),
        new("Закрити", "Schließen", "Close"),
        new("Зберегти специфікацію у PDF", "Stückliste als PDF speichern", "Save specification as PDF"),
        new("PDF специфікації збережено.", "PDF der Stückliste wurde gespeichert.", "Specification PDF was saved."),
        new("Не вдалося створити PDF специфікації.\n\n", "Die PDF-Stückliste konnte nicht erstellt werden.\n\n", "Could not create the specification PDF.\n\n"),
        new("Перехід", "Reduzierung", "Reducer"),
        new("Опалення — подача", "Heizung — Vorlauf", "Heating — supply"),
        new("Опалення — обратка", "Heizung — Rücklauf", "Heating — return"),
        new("Змішана вода", "Mischwasser", "Mixed water"),
        new("Холодна вода", "Kaltwasser", "Cold water"),
        new("Гаряча вода", "Warmwasser", "Hot water"),
        new("Циркуляція", "Zirkulation", "Circulation"),
        new("Газ", "Gas", "Gas"),

        // LicenseWindow
        new("ID комп'ютера:", "Computer-ID:", "Computer ID:"),
        new("Копіювати", "Kopieren", "Copy"),
        new("Код ліцензії:", "Lizenzcode:", "License code:"),
        new("Продовжити демо", "Demo fortsetzen", "Continue demo"),
        new("Активувати", "Aktivieren", "Activate"),

        // SupportContactsWindow
        new("Контакти підтримки", "Support-Kontakte", "Support contacts"),
        new("Україна:", "Ukraine:", "Ukraine:"),
        new("Німеччина:", "Deutschland:", "Germany:"),
        new("Написати email", "E-Mail schreiben", "Write an email"),
        new("Копіювати контакти", "Kontakte kopieren", "Copy contacts"),
        new("CYRERA MEP — контакти", "CYRERA MEP — Kontakte", "CYRERA MEP — contacts"),
        new("Контактні дані скопійовано.", "Die Kontaktdaten wurden kopiert.", "Contact details copied."),
        new("Не вдалося відкрити посилання.\n\n", "Der Link konnte nicht geöffnet werden.\n\n", "Could not open the link.\n\n"),

        // LibraryNameDialog
        new("Зберегти", "Speichern", "Save"),
        new("Введіть назву.", "Geben Sie einen Namen ein.", "Enter a name."),

        // MainWindow: menu
        new("Файл", "Datei", "File"),
        new("Новий проєкт", "Neues Projekt", "New project"),
        new("Відкрити проєкт…", "Projekt öffnen…", "Open project…"),
        new("Зберегти як…", "Speichern unter…", "Save as…"),
        new("Креслення в PDF A3…", "Zeichnung als PDF A3…", "Drawing to PDF A3…"),
        new("Креслення в PDF A2…", "Zeichnung als PDF A2…", "Drawing to PDF A2…"),
        new("Креслення в PNG…", "Zeichnung als PNG…", "Drawing to PNG…"),
        // "Bearbeiten" and "Edit" already belong to "Редагувати", so the menu takes other words.
        new("Правка", "Bearbeitung", "Editing"),
        new("Скасувати", "Abbrechen", "Cancel"),
        new("Скасувати дію", "Rückgängig", "Undo"),
        new("Повторити", "Wiederholen", "Redo"),
        new("Вигляд", "Ansicht", "View"),
        new("Показувати сітку", "Raster anzeigen", "Show grid"),
        new("Прив'язка до сітки", "Am Raster fangen", "Snap to grid"),
        new("Прив'язка до з'єднань", "An Anschlüssen fangen", "Snap to connections"),
        new("Анімація потоку", "Flussanimation", "Flow animation"),
        new("Реалістичні труби", "Realistische Rohre", "Realistic pipes"),
        new("Підписи труб", "Rohrbeschriftungen", "Pipe labels"),
        new("Підписи проводів", "Leitungsbeschriftungen", "Wire labels"),
        new("Колір полотна", "Farbe der Zeichenfläche", "Canvas color"),
        new("Сірий", "Grau", "Gray"),
        new("Білий", "Weiß", "White"),
        new("Кремовий", "Creme", "Cream"),
        new("Темний", "Dunkel", "Dark"),
        new("Збільшити", "Vergrößern", "Zoom in"),
        new("Зменшити", "Verkleinern", "Zoom out"),
        new("Вмістити", "Einpassen", "Fit"),
        new("Світла / темна тема", "Helles / dunkles Design", "Light / dark theme"),
        new("План", "Grundriss", "Plan"),
        new("Відкрити план…", "Grundriss öffnen…", "Open plan…"),
        new("Прибрати план", "Grundriss entfernen", "Remove plan"),
        new("Показати специфікацію", "Stückliste anzeigen", "Show specification"),
        new("Специфікація в CSV…", "Stückliste als CSV…", "Specification to CSV…"),
        new("Друк специфікації…", "Stückliste drucken…", "Print specification…"),
        new("Перевірка системи", "Systemprüfung", "System check"),
        new("Бібліотека", "Bibliothek", "Library"),
        new("Додати матеріал", "Material hinzufügen", "Add material"),
        new("Експорт бібліотеки…", "Bibliothek exportieren…", "Export library…"),
        new("Імпорт бібліотеки…", "Bibliothek importieren…", "Import library…"),
        new("Мова", "Sprache", "Language"),
        new("Довідка", "Hilfe", "Help"),
        new("Ліцензія", "Lizenz", "License"),

        // MainWindow: tool bars
        new("Виділення", "Auswahl", "Select"),
        new("Панорама", "Verschieben", "Pan"),
        new("Провід", "Leitung", "Wire"),
        new("Котел", "Kessel", "Boiler"),
        new("Кран", "Ventil", "Valve"),
        new("Система:", "System:", "System:"),
        new("Труба:", "Rohr:", "Pipe:"),
        new("Провід:", "Leitung:", "Wire:"),
        new("Переріз, мм²", "Querschnitt, mm²", "Cross-section, mm²"),
        new("мм²", "mm²", "mm²"),
        new("Кабель:", "Kabel:", "Cable:"),
        new("Сітка:", "Raster:", "Grid:"),
        new("Підпис труб:", "Rohrbeschriftung:", "Pipe label:"),
        new("Зовнішній діаметр", "Außendurchmesser", "Outside diameter"),
        new("Текст:", "Text:", "Text:"),
        new("Текст", "Text", "Text"),
        new("Шрифт", "Schriftart", "Font"),
        new("Розмір", "Größe", "Size"),
        new("Колір: назва або #RRGGBB", "Farbe: Name oder #RRGGBB", "Color: name or #RRGGBB"),
        new("Чорний", "Schwarz", "Black"),
        new("Червоний", "Rot", "Red"),
        new("Синій", "Blau", "Blue"),
        new("Зелений", "Grün", "Green"),
        new("Ж", "F", "B"),
        new("Жирний", "Fett", "Bold"),
        new("К", "K", "I"),
        new("Курсив", "Kursiv", "Italic"),
        new("П", "U", "U"),
        new("Підкреслений", "Unterstrichen", "Underline"),
        new("Розмістити текст на кресленні", "Text in der Zeichnung platzieren", "Place text on the drawing"),
        new("Застосувати", "Anwenden", "Apply"),
        new("Застосувати до виділеного тексту", "Auf den ausgewählten Text anwenden", "Apply to the selected text"),

        // MainWindow: status bar labels, followed by their counts in separate text blocks
        new("Масштаб:", "Zoom:", "Zoom:"),
        new("Труб:", "Rohre:", "Pipes:"),
        new("Елементів:", "Elemente:", "Elements:"),
        new("Фітингів:", "Formstücke:", "Fittings:"),

        // MainWindow: project panel
        new("Ревізія креслення", "Zeichnungsrevision", "Drawing revision"),
        new("Проєкт", "Projekt", "Project"),
        new("Назва проєкту", "Projektname", "Project name"),
        new("Об'єкт", "Objekt", "Site"),
        new("Адреса об'єкта", "Objektadresse", "Site address"),
        new("Замовник", "Auftraggeber", "Client"),
        new("Номер проєкту", "Projektnummer", "Project number"),
        new("Назва креслення", "Zeichnungstitel", "Drawing title"),
        new("Проєктувальник", "Planer", "Designer"),
        new("Дата", "Datum", "Date"),
        new("Аркуш", "Blatt", "Sheet"),
        new("Аркушів", "Blätter", "Sheets"),
        new("Примітка", "Anmerkung", "Note"),

        // MainWindow: messages; the prefixes ending in ":" are followed by a path or a count
        new("Вкажіть розмір числом, а колір назвою або у форматі #RRGGBB.", "Geben Sie die Größe als Zahl und die Farbe als Namen oder im Format #RRGGBB an.", "Enter the size as a number and the color as a name or in the #RRGGBB format."),
        new("Спочатку виділіть текст на кресленні.", "Wählen Sie zuerst einen Text in der Zeichnung aus.", "First select a text on the drawing."),
        new("Зображення", "Bild", "Image"),
        new("Не вдалося відкрити план.", "Der Grundriss konnte nicht geöffnet werden.", "Could not open the plan."),
        new("Не вдалося відкрити проєкт.", "Das Projekt konnte nicht geöffnet werden.", "Could not open the project."),
        new("Не вдалося зберегти проєкт.", "Das Projekt konnte nicht gespeichert werden.", "Could not save the project."),
        new("Файл збережено:", "Datei gespeichert:", "File saved:"),
        new("Не вдалося зберегти файл.", "Die Datei konnte nicht gespeichert werden.", "Could not save the file."),
        new("Помилок не знайдено.", "Keine Fehler gefunden.", "No errors found."),
        new("Експорт бібліотеки", "Bibliothek exportieren", "Export library"),
        new("Назва пакета бібліотеки:", "Name des Bibliothekspakets:", "Library package name:"),
        new("Імпортовано матеріалів:", "Importierte Materialien:", "Materials imported:"),
        new("Не вдалося імпортувати бібліотеку.", "Die Bibliothek konnte nicht importiert werden.", "Could not import the library."),

        // AddMaterialWindow
        new("Новий матеріал", "Neues Material", "New material"),
        new("Редагування матеріалу", "Material bearbeiten", "Edit material"),
        new("Основне", "Grunddaten", "General"),
        new("Назва:", "Name:", "Name:"),
        new("Категорія:", "Kategorie:", "Category:"),
        new("Підкатегорія:", "Unterkategorie:", "Subcategory:"),
        new("Виробник:", "Hersteller:", "Manufacturer:"),
        new("Модель:", "Modell:", "Model:"),
        new("Артикул:", "Artikelnummer:", "Article number:"),
        new("Опис:", "Beschreibung:", "Description:"),
        new("Вибрати зображення…", "Bild auswählen…", "Choose image…"),
        new("Фото в розрізі", "Schnittfoto", "Cut-away photo"),
        new("Вибрати фото розрізу…", "Schnittfoto auswählen…", "Choose cut-away photo…"),
        new("Очистити", "Leeren", "Clear"),
        new("Підключення", "Anschlüsse", "Connections"),
        new("X і Y — положення точки на зображенні від лівого верхнього кута: 0 — лівий або верхній край, 1 — правий або нижній.", "X und Y — Lage des Punkts im Bild, gemessen von der linken oberen Ecke: 0 — linker oder oberer Rand, 1 — rechter oder unterer Rand.", "X and Y — position of the point on the image from the top left corner: 0 — left or top edge, 1 — right or bottom edge."),
        new("Додати підключення", "Anschluss hinzufügen", "Add connection"),
        new("Видалити підключення", "Anschluss löschen", "Delete connection"),
        new("Назва", "Name", "Name"),
        new("Тип мережі", "Netzart", "Network type"),
        new("З'єднання", "Verbindungsart", "Joint type"),
        new("Призначення", "Funktion", "Purpose"),
        new("Електрична роль", "Elektrische Funktion", "Electrical role"),
        new("Зовн. Ø, мм", "Außen-Ø, mm", "Outside Ø, mm"),
        new("Напрям, °", "Richtung, °", "Direction, °"),
        new("Варіанти", "Varianten", "Variants"),
        new("Додати варіант", "Variante hinzufügen", "Add variant"),
        new("Видалити варіант", "Variante löschen", "Delete variant"),
        new("Модель", "Modell", "Model"),
        new("Артикул", "Artikelnummer", "Article number"),
        new("Опис", "Beschreibung", "Description"),
        new("Не вдалося завантажити категорії.", "Die Kategorien konnten nicht geladen werden.", "Could not load the categories."),
        new("Виберіть зображення", "Bild auswählen", "Choose an image"),
        new("Не вдалося додати зображення.", "Das Bild konnte nicht hinzugefügt werden.", "Could not add the image."),
        new("Виберіть фото розрізу", "Schnittfoto auswählen", "Choose a cut-away photo"),
        new("Не вдалося додати фото розрізу.", "Das Schnittfoto konnte nicht hinzugefügt werden.", "Could not add the cut-away photo."),
        new("Виправте значення, позначені червоним: потрібне число, а X і Y — від 0 до 1.", "Korrigieren Sie die rot markierten Werte: Es wird eine Zahl benötigt, X und Y liegen zwischen 0 und 1.", "Correct the values marked in red: a number is required, and X and Y must be from 0 to 1."),
        new("Введіть назву матеріалу.", "Geben Sie den Namen des Materials ein.", "Enter the material name."),
        new("Не вдалося зберегти матеріал.", "Das Material konnte nicht gespeichert werden.", "Could not save the material."),

        // MaterialVariantPickerWindow
        new("Вибір варіанту", "Variante wählen", "Choose variant"),
        new("Виберіть варіант матеріалу:", "Wählen Sie eine Materialvariante:", "Choose a material variant:"),
        new("Вибрати", "Auswählen", "Choose"),

        // Material categories of the enum (MaterialDisplayNames), as stored in EffectiveCategoryName
        new("Труба", "Rohr", "Pipe"),
        new("Фітинг", "Formstück", "Fitting"),
        new("Арматура / кран", "Armatur / Ventil", "Valve / tap"),
        new("Фільтр", "Filter", "Filter"),
        new("Насос", "Pumpe", "Pump"),
        new("Бойлер", "Warmwasserspeicher", "Water heater"),
        new("Котел опалення", "Heizungskessel", "Heating boiler"),
        new("Тепловий насос", "Wärmepumpe", "Heat pump"),
        new("Розширювальний бак", "Ausdehnungsgefäß", "Expansion vessel"),
        new("Колектор", "Verteiler", "Manifold"),
        new("Радіатор", "Radiator", "Radiator"),
        new("Тепла підлога", "Fußbodenheizung", "Underfloor heating"),
        new("Сантехнічний прилад", "Sanitärobjekt", "Sanitary fixture"),
        new("Каналізація", "Abwasser", "Drainage"),
        new("Лічильник", "Zähler", "Meter"),
        new("Сепаратор", "Abscheider", "Separator"),
        new("Гідравлічний розділювач", "Hydraulische Weiche", "Hydraulic separator"),
        new("Змішувальна група", "Mischergruppe", "Mixing group"),
        new("Інше", "Sonstiges", "Other"),

        // MaterialCatalog categories
        new("Труби", "Rohre", "Pipes"),
        new("Крани", "Hähne", "Taps"),
        new("Клапани", "Ventile", "Valves"),
        new("Колектори", "Verteilersysteme", "Manifolds"),
        new("Котли", "Heizkessel", "Boilers"),
        new("Теплові насоси", "Wärmepumpen", "Heat pumps"),
        new("Бойлери та баки", "Speicher und Behälter", "Water heaters and tanks"),
        new("Насоси", "Pumpen", "Pumps"),
        new("Радіатори", "Heizkörper", "Radiators"),
        new("Фільтри", "Filteranlagen", "Filters"),
        new("Лічильники та контроль", "Zähler und Kontrolle", "Meters and controls"),
        new("Умивальники та мийки", "Waschtische und Spülen", "Washbasins and sinks"),
        new("Унітази та біде", "WCs und Bidets", "Toilets and bidets"),
        new("Ванни та душ", "Wannen und Duschen", "Baths and showers"),
        new("Змішувачі", "Mischbatterien", "Mixer taps"),
        new("Водопостачання", "Wasserversorgung", "Water supply"),
        new("Готові вузли", "Fertige Baugruppen", "Pre-assembled units"),

        // MaterialCatalog subcategories: Труби
        new("Металопластик", "Mehrschichtverbund", "Multilayer composite"),
        new("Мідь", "Kupfer", "Copper"),
        new("Нержавійка", "Edelstahl", "Stainless steel"),
        new("Сталь", "Stahl", "Steel"),
        new("ПНД", "PE-HD", "HDPE"),
        new("Каналізаційна PVC/PP", "Abwasser PVC/PP", "Drainage PVC/PP"),

        // Фітинги
        new("Відвід 90°", "Bogen 90°", "Elbow 90°"),
        new("Відвід 45°", "Bogen 45°", "Elbow 45°"),
        new("Трійник", "T-Stück", "Tee"),
        new("Редукційний трійник", "Reduzier-T-Stück", "Reducing tee"),
        new("Муфта", "Muffe", "Coupling"),
        new("Редукція", "Reduzierstück", "Reducing coupling"),
        new("Американка", "Verschraubung", "Union"),
        new("Ніпель", "Nippel", "Nipple"),
        new("Футорка", "Reduzierbuchse", "Bushing"),
        new("Заглушка", "Stopfen", "Plug"),
        new("Перехід на різьбу", "Gewindeübergang", "Threaded adapter"),
        new("Настінне коліно", "Wandscheibe", "Wall elbow"),
        new("Подвійна настінна планка", "Doppel-Wandscheibe", "Double wall plate"),
        new("Каналізаційні відводи/трійники/редукції", "Abwasserbögen/-abzweige/-reduzierungen", "Drainage bends/tees/reducers"),

        // Крани
        new("Кульовий", "Kugelhahn", "Ball valve"),
        new("Кульовий з американкою", "Kugelhahn mit Verschraubung", "Ball valve with union"),
        new("Кутовий", "Eckventil", "Angle valve"),
        new("Приладовий", "Geräteanschlussventil", "Appliance valve"),
        new("Водорозбірний", "Auslaufventil", "Draw-off tap"),
        new("Садовий", "Gartenventil", "Garden tap"),
        new("Для пральної машини", "Für Waschmaschine", "For washing machine"),
        new("Для посудомийної машини", "Für Geschirrspüler", "For dishwasher"),
        new("Радіаторний", "Heizkörperventil", "Radiator valve"),
        new("Термостатичний", "Thermostatisch", "Thermostatic"),
        new("Зливний", "Entleerungshahn", "Drain valve"),

        // Клапани
        new("Зворотний", "Rückschlagventil", "Check valve"),
        new("Запобіжний", "Sicherheitsventil", "Safety valve"),
        new("Редукційний", "Druckminderer", "Pressure reducing valve"),
        new("Балансувальний", "Strangregulierventil", "Balancing valve"),
        new("Перепускний", "Überströmventil", "Bypass valve"),
        new("Триходовий", "Dreiwegeventil", "Three-way valve"),
        new("Змішувальний", "Mischventil", "Mixing valve"),
        new("Підживлювальний", "Nachfüllventil", "Filling valve"),
        new("Автоматичний повітровідвідник", "Automatischer Entlüfter", "Automatic air vent"),

        // Колектори
        new("Колектор води", "Wasserverteiler", "Water manifold"),
        new("Колектор опалення", "Heizungsverteiler", "Heating manifold"),
        new("Колектор теплої підлоги", "Fußbodenheizungsverteiler", "Underfloor heating manifold"),
        new("З витратомірами", "Mit Durchflussmessern", "With flow meters"),
        new("З кранами", "Mit Absperrventilen", "With shut-off valves"),
        new("Витратомір", "Durchflussmesser", "Flow meter"),
        new("Сервопривід", "Stellantrieb", "Actuator"),

        // Котли
        new("Газовий двоконтурний", "Gas-Kombitherme", "Gas combi boiler"),
        new("Газовий одноконтурний", "Gas-Heiztherme", "Gas heat-only boiler"),
        new("Газовий конденсаційний", "Gas-Brennwertkessel", "Gas condensing boiler"),
        new("Електричний", "Elektrokessel", "Electric boiler"),
        new("Твердопаливний", "Festbrennstoffkessel", "Solid fuel boiler"),
        new("Пелетний", "Pelletkessel", "Pellet boiler"),

        // Теплові насоси
        new("Повітря–вода Monoblock", "Luft-Wasser Monoblock", "Air-to-water monoblock"),
        new("Повітря–вода Split", "Luft-Wasser Split", "Air-to-water split"),
        new("Ґрунт–вода", "Sole-Wasser", "Ground-to-water"),
        new("Внутрішній блок", "Inneneinheit", "Indoor unit"),
        new("Зовнішній блок", "Außeneinheit", "Outdoor unit"),

        // Бойлери та баки
        new("Електробойлер", "Elektro-Warmwasserspeicher", "Electric water heater"),
        new("Бойлер непрямого нагріву", "Indirekt beheizter Speicher", "Indirect cylinder"),
        new("Комбінований", "Kombispeicher", "Combination cylinder"),
        new("Буферна ємність", "Pufferspeicher", "Buffer tank"),
        new("Гідроакумулятор", "Druckbehälter", "Pressure tank"),

        // Насоси
        new("Циркуляційний", "Umwälzpumpe", "Circulation pump"),
        new("Рециркуляційний ГВП", "Warmwasser-Zirkulationspumpe", "Hot water recirculation pump"),
        new("Свердловинний", "Brunnenpumpe", "Borehole pump"),
        new("Поверхневий", "Oberflächenpumpe", "Surface pump"),
        new("Насосна станція", "Hauswasserwerk", "Pumping station"),
        new("Дренажний", "Drainagepumpe", "Drainage pump"),
        new("Фекальний", "Fäkalienpumpe", "Sewage pump"),

        // Радіатори
        new("Панельний", "Flachheizkörper", "Panel radiator"),
        new("Секційний", "Gliederheizkörper", "Sectional radiator"),
        new("Трубчастий", "Röhrenheizkörper", "Tubular radiator"),
        new("Вертикальний", "Vertikalheizkörper", "Vertical radiator"),
        new("Рушникосушка", "Handtuchheizkörper", "Towel warmer"),
        new("Конвектор", "Konvektor", "Convector"),

        // Тепла підлога
        new("Контур теплої підлоги", "Fußbodenheizkreis", "Underfloor heating loop"),
        new("Насосно-змішувальний вузол", "Pumpen-Mischgruppe", "Pump mixing unit"),
        new("Термостат", "Thermostat", "Thermostat"),

        // Фільтри
        new("Косий", "Schrägsitzfilter", "Y-strainer"),
        new("Магістральний", "Hauptleitungsfilter", "Main line filter"),
        new("Самопромивний", "Rückspülfilter", "Backwash filter"),
        new("Магнітний", "Magnetfilter", "Magnetic filter"),
        new("Шламоуловлювач", "Schlammabscheider", "Dirt separator"),
        new("Пом'якшувач", "Enthärtungsanlage", "Water softener"),
        new("Зворотний осмос", "Umkehrosmose", "Reverse osmosis"),

        // Лічильники та контроль
        new("Лічильник ХВП", "Kaltwasserzähler", "Cold water meter"),
        new("Лічильник ГВП", "Warmwasserzähler", "Hot water meter"),
        new("Теплолічильник", "Wärmemengenzähler", "Heat meter"),
        new("Манометр", "Manometer", "Pressure gauge"),
        new("Термометр", "Thermometer", "Thermometer"),
        new("Термоманометр", "Thermomanometer", "Temperature and pressure gauge"),
        new("Реле тиску", "Druckschalter", "Pressure switch"),

        // Умивальники та мийки
        new("Умивальник", "Waschtisch", "Washbasin"),
        new("Подвійний умивальник", "Doppelwaschtisch", "Double washbasin"),
        new("Кухонна мийка", "Küchenspüle", "Kitchen sink"),
        new("Господарська мийка", "Ausgussbecken", "Utility sink"),

        // Унітази та біде
        new("Підлоговий унітаз", "Stand-WC", "Floor-standing toilet"),
        new("Підвісний унітаз", "Wand-WC", "Wall-hung toilet"),
        new("Біде", "Bidet", "Bidet"),
        new("Пісуар", "Urinal", "Urinal"),
        new("Інсталяція", "Vorwandelement", "Installation frame"),

        // Ванни та душ
        new("Ванна", "Badewanne", "Bathtub"),
        new("Душова кабіна", "Duschkabine", "Shower cabin"),
        new("Душовий піддон", "Duschwanne", "Shower tray"),
        new("Лінійний трап", "Duschrinne", "Linear drain"),
        new("Точковий трап", "Punktablauf", "Point drain"),
        new("Душова система", "Duschsystem", "Shower system"),

        // Змішувачі
        new("Для умивальника", "Für Waschtisch", "For washbasin"),
        new("Для кухні", "Für Küche", "For kitchen"),
        new("Для ванни", "Für Badewanne", "For bathtub"),
        new("Для душу", "Für Dusche", "For shower"),
        new("Прихованого монтажу", "Unterputz", "Concealed"),
        new("Гігієнічний душ", "Hygienedusche", "Bidet shower"),

        // Каналізація
        new("Відвід 15/30/45/67/87°", "Bogen 15/30/45/67/87°", "Bend 15/30/45/67/87°"),
        new("Трійник 45/87°", "Abzweig 45/87°", "Branch 45/87°"),
        new("Хрестовина", "Doppelabzweig", "Double branch"),
        new("Ревізія", "Reinigungsöffnung", "Cleanout"),
        new("Сифон", "Siphon", "Siphon"),
        new("Трап", "Bodenablauf", "Floor drain"),
        new("Повітряний клапан", "Belüftungsventil", "Air admittance valve"),

        // Водопостачання
        new("Ввід води", "Wassereinführung", "Water inlet"),
        new("Свердловина", "Bohrbrunnen", "Borehole"),
        new("Криниця", "Schachtbrunnen", "Well"),
        new("Вузол вводу", "Hausanschlussgruppe", "Entry unit"),
        new("Фільтрація", "Filtration", "Filtration"),

        // Готові вузли
        new("Вузол вводу води", "Wasser-Hausanschlussgruppe", "Water entry unit"),
        new("Насосна група", "Pumpengruppe", "Pump group"),
        new("Група безпеки котла", "Kesselsicherheitsgruppe", "Boiler safety group"),
        new("Група безпеки бойлера", "Speichersicherheitsgruppe", "Water heater safety group"),
        new("Підключення радіатора", "Heizkörperanschluss", "Radiator connection"),
        new("Підключення бойлера", "Speicheranschluss", "Water heater connection"),
        new("Змішувальний вузол теплої підлоги", "Fußbodenheizungs-Mischgruppe", "Underfloor heating mixing unit"),
        new("Колекторний вузол", "Verteilergruppe", "Manifold unit"),
    ];
}
