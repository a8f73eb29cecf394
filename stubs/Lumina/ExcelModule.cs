// Stand-in for Lumina, the game-data reader: instead of the game's packed sheets it reads rows from
// JSON files, one file per sheet (<folder>/<SheetName>.json holding a JSON array of rows).
using System.Collections;
using System.Text.Json;

namespace Lumina.Excel;

/// <summary>
/// Reads sheets from a folder of JSON files. Each sheet is read once and then kept; a missing file
/// gives null, a malformed file throws.
/// </summary>
public sealed class ExcelModule
{
    private readonly string folder;
    private readonly JsonSerializerOptions jsonOptions;
    private readonly Dictionary<string, LoadedSheet> sheets = new(StringComparer.Ordinal);

    public ExcelModule(string folder)
    {
        this.folder = folder;
        // The RowRef converter is bound to this module, so every reference read from one of its
        // files resolves against its own sheets.
        jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new RowRefConverterFactory(this) },
        };
    }

    /// <summary>
    /// Returns the rows of <c>&lt;folder&gt;/&lt;name ?? rowType.Name&gt;.json</c> as a
    /// <c>List&lt;rowType&gt;</c>, or null when that file does not exist.
    /// </summary>
    public object? GetSheet(Type rowType, string? name = null) => Load(rowType, name ?? rowType.Name)?.Rows;

    /// <summary>The row with the given id in the sheet named after <typeparamref name="T"/>, or null.</summary>
    internal T? GetRow<T>(uint rowId) where T : class, IExcelRow
        => Load(typeof(T), typeof(T).Name)?.Index.GetValueOrDefault(rowId) as T;

    private LoadedSheet? Load(Type rowType, string sheetName)
    {
        if (sheets.TryGetValue(sheetName, out var cached))
            return cached;

        var path = Path.Combine(folder, sheetName + ".json");
        if (!File.Exists(path))
            return null;

        IList rows;
        try
        {
            rows = (IList?)JsonSerializer.Deserialize(File.ReadAllText(path), typeof(List<>).MakeGenericType(rowType), jsonOptions)
                ?? throw new InvalidDataException("null statt eines JSON-Arrays von Zeilen");
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException)
        {
            // No inner exception: callers report GetBaseException().Message, which should name
            // the file.
            throw new InvalidDataException($"Die Tabelle '{sheetName}.json' ist fehlerhaft: {exception.Message}");
        }

        var index = new Dictionary<uint, object>();
        foreach (var row in rows.OfType<IExcelRow>())
            index.TryAdd(row.RowId, row);

        return sheets[sheetName] = new LoadedSheet(rows, index);
    }

    private sealed record LoadedSheet(IList Rows, Dictionary<uint, object> Index);
}
