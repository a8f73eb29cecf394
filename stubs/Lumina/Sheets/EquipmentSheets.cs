// Stand-in for Lumina, the game-data reader, which here reads rows from JSON files: the sheets behind
// Ætheris's equipment catalog (items, their slot categories, face accessories, dyes).
namespace Lumina.Excel.Sheets;

/// <summary>An item. Only equippable items (EquipSlotCategory with a slot set) matter to Ætheris.</summary>
public sealed class Item : IExcelRow
{
    public uint RowId { get; set; }
    public string Name { get; set; } = string.Empty;
    public uint Icon { get; set; }
    public RowRef<EquipSlotCategory> EquipSlotCategory { get; set; }
    /// <summary>Number of dye slots: 0, 1 or 2.</summary>
    public byte DyeCount { get; set; }
}

/// <summary>Which gear slots an item fits: 1 where it fits, 0 elsewhere.</summary>
public sealed class EquipSlotCategory : IExcelRow
{
    public uint RowId { get; set; }
    public sbyte MainHand { get; set; }
    public sbyte OffHand { get; set; }
    public sbyte Head { get; set; }
    public sbyte Body { get; set; }
    public sbyte Gloves { get; set; }
    public sbyte Legs { get; set; }
    public sbyte Feet { get; set; }
    public sbyte Ears { get; set; }
    public sbyte Neck { get; set; }
    public sbyte Wrists { get; set; }
    public sbyte FingerL { get; set; }
    public sbyte FingerR { get; set; }
}

/// <summary>A face accessory (glasses and the like).</summary>
public sealed class Glasses : IExcelRow
{
    public uint RowId { get; set; }
    public string Name { get; set; } = string.Empty;
    public uint Icon { get; set; }
}

/// <summary>A dye.</summary>
public sealed class Stain : IExcelRow
{
    public uint RowId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>The dye's colour as 0xRRGGBB.</summary>
    public uint Color { get; set; }
}
