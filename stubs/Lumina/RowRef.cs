// Stand-in for Lumina, the game-data reader, which here reads rows from JSON files: a reference from
// one row to a row of another sheet, written in the JSON as that row's id number.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lumina.Excel;

/// <summary>A sheet row; its id is unique within its sheet.</summary>
public interface IExcelRow
{
    uint RowId { get; }
}

/// <summary>
/// A reference to the row <see cref="RowId"/> of the sheet named after <typeparamref name="T"/>,
/// resolved in the module that read it.
/// </summary>
public readonly struct RowRef<T> where T : class, IExcelRow
{
    private readonly ExcelModule? module;

    public RowRef(ExcelModule? module, uint rowId)
    {
        this.module = module;
        RowId = rowId;
    }

    public uint RowId { get; }

    /// <summary>
    /// The referenced row, or null when the module has no such sheet or the sheet no such row.
    /// A sheet file that exists but cannot be read throws here.
    /// </summary>
    public T? Value => module?.GetRow<T>(RowId);

    public override string ToString() => $"{typeof(T).Name}#{RowId}";
}

/// <summary>Makes the RowRef converters of one module.</summary>
internal sealed class RowRefConverterFactory(ExcelModule module) : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert)
        => typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(RowRef<>);

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        => (JsonConverter)Activator.CreateInstance(
            typeof(RowRefConverter<>).MakeGenericType(typeToConvert.GetGenericArguments()[0]),
            module)!;
}

/// <summary>Reads and writes a RowRef as its row id; JSON null reads as row 0.</summary>
internal sealed class RowRefConverter<T>(ExcelModule module) : JsonConverter<RowRef<T>> where T : class, IExcelRow
{
    public override bool HandleNull => true;

    public override RowRef<T> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return new RowRef<T>(module, 0);

        if (reader.TokenType != JsonTokenType.Number || !reader.TryGetUInt32(out var rowId))
            throw new JsonException($"Ein Verweis auf '{typeof(T).Name}' muss eine Zeilennummer (0 bis {uint.MaxValue}) sein.");

        return new RowRef<T>(module, rowId);
    }

    public override void Write(Utf8JsonWriter writer, RowRef<T> value, JsonSerializerOptions options)
        => writer.WriteNumberValue(value.RowId);
}
