// Stand-in for Lumina, the game-data reader: instead of the game's packed sheets it reads rows from
// JSON files, one file per sheet (<folder>/<SheetName>.json holding a JSON array of rows).
using System.Collections;
using System.Text.Json;

namespace Lumina.Excel;

/// <summary>
/// Reads sheets from a folder of JSON files. Each sheet is read once and then kept; a missing file
/// gives null, a malformed file throws (and is tried again on the next request).
/// </summary>
public sealed class ExcelModule
{
    private readonly string folder;
    private readonly JsonSerializerOptions jsonOptions;
    private readonly Dictionary<(Type RowType, string Name), LoadedSheet> sheets = new();
    private readonly Lock gate = new();

    public ExcelModule(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        this.folder = folder;
        // The RowRef converter is bound to this module, so every reference read from one of its
        // files resolves against its own sheets.
        jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Converters = { new RowRefConverterFactory(this) }
        };
    }

    /// <summary>
    /// Returns the rows of <c>&lt;folder&gt;/&lt;name ?? rowType.Name&gt;.json</c> as a
    /// <c>List&lt;rowType&gt;</c>, or null when that file does not exist.
    /// </summary>
    public object? GetSheet(Type rowType, string? name = null) => Load(rowType, name)?.Rows;

    /// <summary>The row with the given id in the sheet named after <typeparamref name="T"/>, or null.</summary>
    internal T? GetRow<T>(uint rowId) where T : class, IExcelRow
    {
        var sheet = Load(typeof(T), null);
        return sheet is not null && sheet.Index.TryGetValue(rowId, out var row) ? (T)row : null;
    }

    private LoadedSheet? Load(Type rowType, string? name)
    {
        ArgumentNullException.ThrowIfNull(rowType);
        var sheetName = name ?? rowType.Name;
        if (sheetName.Length == 0 || sheetName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || sheetName.Contains("..", StringComparison.Ordinal))
            throw new ArgumentException($"Ungültiger Tabellenname '{sheetName}'.", nameof(name));

        lock (gate)
        {
            if (sheets.TryGetValue((rowType, sheetName), out var cached))
                return cached;

            var path = Path.Combine(folder, sheetName + ".json");
            if (!File.Exists(path))
                return null;

            var listType = typeof(List<>).MakeGenericType(rowType);
            IList rows;
            try
            {
                using var stream = File.OpenRead(path);
                rows = JsonSerializer.Deserialize(stream, listType, jsonOptions) as IList
                    ?? throw new InvalidDataException("null statt eines JSON-Arrays von Zeilen");
            }
            catch (Exception exception) when (exception is JsonException or InvalidDataException or NotSupportedException)
            {
                // No inner exception: callers report GetBaseException().Message, which should name
                // the file.
                throw new InvalidDataException($"Die Tabelle '{sheetName}.json' ist fehlerhaft: {exception.Message}");
            }

            // Rows are indexed by id for RowRef lookups; null entries and later duplicates of an
            // id are left out of the index (the first row with an id wins).
            var index = new Dictionary<uint, object>();
            foreach (var row in rows)
            {
                if (row is IExcelRow excelRow)
                    index.TryAdd(excelRow.RowId, row);
            }

            var sheet = new LoadedSheet(rows, index);
            sheets[(rowType, sheetName)] = sheet;
            return sheet;
        }
    }

    private sealed record LoadedSheet(IList Rows, Dictionary<uint, object> Index);
}
