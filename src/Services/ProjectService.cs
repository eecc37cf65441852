/*
 * Saves a project document to a JSON file and loads it back, using one shared set of serializer
 * options so that indented output is read back with case-insensitive property names. Saving stamps
 * the current format version and the UTC modification time onto the caller's document before
 * writing. Loading rejects files whose version is zero or below, or newer than
 * CurrentFormatVersion.
 */
using System.IO;
using System.Text.Json;
using Cyrera.Mep.Models;

namespace Cyrera.Mep.Services
{
    /// <summary>
    /// Локальне збереження проєкту CYRERA MEP у JSON.
    /// </summary>
    public sealed class ProjectService
    {
        /// <summary>
        /// This version is written on every save and is the highest one LoadAsync accepts; while it
        /// is 1, a file stating format 2 is refused.
        /// </summary>
        public const int CurrentFormatVersion = 1;

        private readonly JsonSerializerOptions _jsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        public async Task SaveAsync(string filePath, ProjectDocument document)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("Не вказано шлях до файлу проєкту.", nameof(filePath));
            }

            if (document is null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            document.FormatVersion = CurrentFormatVersion;
            document.ModifiedAtUtc = DateTime.UtcNow;

            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = JsonSerializer.Serialize(document, _jsonOptions);

            // The JSON goes to a sibling file such as plan.json.tmp and is then moved over the
            // target with overwrite on, so an existing project is replaced only after the new
            // content is fully written.
            var tempPath = filePath + ".tmp";
            await File.WriteAllTextAsync(tempPath, json);
            File.Move(tempPath, filePath, true);
        }

        public async Task<ProjectDocument> LoadAsync(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                throw new FileNotFoundException("Файл проєкту не знайдено.", filePath);
            }

            var json = await File.ReadAllTextAsync(filePath);
            var document = JsonSerializer.Deserialize<ProjectDocument>(json, _jsonOptions)
                           ?? throw new InvalidDataException("Не вдалося прочитати файл проєкту.");

            // This runs before the newer-version test, so a version of zero or below raises
            // InvalidDataException rather than NotSupportedException.
            if (document.FormatVersion <= 0)
            {
                throw new InvalidDataException("Файл не містить коректної версії формату.");
            }

            if (document.FormatVersion > CurrentFormatVersion)
            {
                throw new NotSupportedException(
                    $"Цей проєкт створений новішою версією CYRERA MEP " +
                    $"(формат {document.FormatVersion}). " +
                    $"Поточна програма підтримує формат {CurrentFormatVersion}.");
            }

            // Для старих проєктів без вкладеного стану робимо безпечний стан.
            document.Drawing ??= new DrawingSurfaceState();

            return document;
        }
    }
}
