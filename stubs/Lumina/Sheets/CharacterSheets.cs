// Stand-in for Lumina, the game-data reader, which here reads rows from JSON files: the sheets behind
// Ætheris's character catalog (races, tribes, and what character creation offers per race, tribe
// and gender).
namespace Lumina.Excel.Sheets;

/// <summary>A race, named in its masculine and feminine form.</summary>
public sealed class Race : IExcelRow
{
    public uint RowId { get; set; }
    public string Masculine { get; set; } = string.Empty;
    public string Feminine { get; set; } = string.Empty;
}

/// <summary>A tribe (clan) of one race, named in its masculine and feminine form.</summary>
public sealed class Tribe : IExcelRow
{
    public uint RowId { get; set; }
    public string Masculine { get; set; } = string.Empty;
    public string Feminine { get; set; } = string.Empty;
    public RowRef<Race> Race { get; set; }
}

/// <summary>
/// What character creation offers for one race, tribe and gender (0 male, 1 female): the body types
/// and, per customize key (e.g. "Face", "Hairstyle"), the values with their labels. A key missing
/// here is not offered for this combination.
/// </summary>
public sealed class CharaMakeType : IExcelRow
{
    public uint RowId { get; set; }
    public RowRef<Race> Race { get; set; }
    public RowRef<Tribe> Tribe { get; set; }
    public sbyte Gender { get; set; }
    public List<CharaMakeOption> BodyTypes { get; set; } = [];
    public List<CharaMakeCustomize> Customize { get; set; } = [];
}

/// <summary>The values offered for one customize key.</summary>
public sealed class CharaMakeCustomize
{
    public string Key { get; set; } = string.Empty;
    public List<CharaMakeOption> Options { get; set; } = [];
}

/// <summary>One value that can be chosen, with its label.</summary>
public sealed class CharaMakeOption
{
    public int Value { get; set; }
    public string Label { get; set; } = string.Empty;
}
