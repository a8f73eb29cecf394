/*
 * Loads equippable items, face accessories and dyes from the game's Excel sheets through
 * reflection, binding row types by name rather than at compile time, and serves name and ID
 * searches and labels for selectors. The constructor does all loading once. Any exception clears
 * every list and sets ErrorMessage instead of propagating, so callers must check ErrorMessage or
 * the counts. An item is kept only if its EquipSlotCategory row enables at least one column in
 * SlotColumnNames, and itemSlots records which slots. Searches and lookups are linear scans over
 * lists that are sorted after loading.
 */
using System.Reflection;
using Dalamud.Plugin.Services;

namespace NormeFen.Aetheris.Characters;

/// <summary>Resolved equippable item data suitable for selectors and native previews.</summary>
internal sealed record EquipmentItemOption(
    uint Id,
    string Name,
    uint IconId,
    bool DyeabilityKnown,
    int DyeSlotCount);

/// <summary>Resolved stain data suitable for selectors and native previews.</summary>
internal sealed record EquipmentStainOption(uint Id, string Name, uint RgbaColor);

/// <summary>Resolved Lumina item and stain data with explicit Dalamud-safe fallbacks.</summary>
internal sealed class EquipmentDataCatalog
{
    /// <summary>
    /// Keys are the slot labels that SearchItems accepts, matched ordinally. Values are the column
    /// names on an EquipSlotCategory row. ResolveReference also uses these values to recognise a
    /// row that is already resolved.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> SlotColumnNames = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Main Hand"] = "MainHand",
        ["Off Hand"] = "OffHand",
        ["Head"] = "Head",
        ["Body"] = "Body",
        ["Hands"] = "Gloves",
        ["Legs"] = "Legs",
        ["Feet"] = "Feet",
        ["Ears"] = "Ears",
        ["Neck"] = "Neck",
        ["Wrists"] = "Wrists",
        ["Ring 1"] = "FingerL",
        ["Ring 2"] = "FingerR"
    };

    private readonly List<EquipmentItemOption> items = [];
    /// <summary>
    /// Maps item ID to the slot labels that item can fill. It is filled in the same loop as items,
    /// so every listed item has an entry.
    /// </summary>
    private readonly Dictionary<uint, HashSet<string>> itemSlots = new();
    private readonly List<EquipmentStainOption> stains = [];
    private readonly List<EquipmentItemOption> facewear = [];

    /// <summary>
    /// Stays empty only when loading succeeded with at least one item. It is set when no items are
    /// found and when any exception occurs.
    /// </summary>
    public string ErrorMessage { get; } = string.Empty;

    public EquipmentDataCatalog(IDataManager dataManager)
    {
        ArgumentNullException.ThrowIfNull(dataManager);
        try
        {
            foreach (var row in ReadSheet(dataManager, "Item"))
            {
                var id = ReadRowId(row);
                var name = ReadText(ReadMember(row, "Name"));
                if (id == 0 || string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                // The category member may be the row itself or a wrapper around it.
                // ResolveReference unwraps it, and an unresolvable reference drops the item.
                var category = ResolveReference(ReadMember(row, "EquipSlotCategory"));
                if (category is null)
                {
                    continue;
                }

                var assignedSlots = new HashSet<string>(StringComparer.Ordinal);
                // Each slot column is tested separately, so an item whose category enables several
                // columns appears under several slot labels.
                foreach (var slotBinding in SlotColumnNames)
                {
                    if (ReadBoolean(ReadMember(category, slotBinding.Value)))
                    {
                        assignedSlots.Add(slotBinding.Key);
                    }
                }

                if (assignedSlots.Count == 0)
                {
                    continue;
                }

                var icon = ReadUnsigned(ReadMember(row, "Icon"));
                // Each dye value comes from the first candidate member name that yields a non-null
                // value. When all three are absent, dyeability is recorded as unknown and the slot
                // count is 0.
                var dyeSlotMember = ReadFirstMember(row, "DyeSlotCount", "DyeCount");
                var dyeAvailabilityMember = ReadFirstMember(row, "IsDyeable", "Dyeable");
                var secondaryDyeMember = ReadFirstMember(row, "IsDyeable2", "IsDyeableSecondary", "Dyeable2");
                var dyeabilityKnown = dyeSlotMember is not null || dyeAvailabilityMember is not null || secondaryDyeMember is not null;
                // An explicit count wins and is clamped to 0..2. Otherwise a true secondary flag
                // gives 2, and failing that the primary flag gives 1. For example, with no count
                // member, IsDyeable2 false and IsDyeable true, the result is 1.
                var dyeSlots = dyeSlotMember is not null
                    ? Math.Clamp(ReadInteger(dyeSlotMember), 0, 2)
                    : secondaryDyeMember is not null
                        ? (ReadBoolean(secondaryDyeMember) ? 2 : ReadBoolean(dyeAvailabilityMember) ? 1 : 0)
                        : dyeAvailabilityMember is not null && ReadBoolean(dyeAvailabilityMember)
                            ? 1
                            : 0;
                items.Add(new EquipmentItemOption(id, name, icon, dyeabilityKnown, dyeSlots));
                itemSlots[id] = assignedSlots;
            }

            // Facewear rows are filtered only by ID and name, with no slot check. Their dye fields
            // are fixed at unknown and 0.
            foreach (var row in ReadSheet(dataManager, "Glasses"))
            {
                var id = ReadRowId(row);
                var name = ReadText(ReadMember(row, "Name"));
                if (id == 0 || string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                var icon = ReadUnsigned(ReadMember(row, "Icon"));
                facewear.Add(new EquipmentItemOption(id, name, icon, false, 0));
            }

            facewear.Sort((left, right) => StringComparer.CurrentCultureIgnoreCase.Compare(left.Name, right.Name));

            foreach (var row in ReadSheet(dataManager, "Stain"))
            {
                var id = ReadRowId(row);
                var name = ReadText(ReadMember(row, "Name"));
                var gameColor = ReadUnsigned(ReadMember(row, "Color"));
                // Stains whose Color reads as 0 are skipped along with unnamed or ID-0 rows. This
                // includes rows where the value failed to convert.
                if (id == 0 || string.IsNullOrWhiteSpace(name) || gameColor == 0)
                {
                    continue;
                }

                stains.Add(new EquipmentStainOption(id, name, ConvertGameColorToRgba(gameColor)));
            }

            // Items and facewear are sorted by name, case-insensitively in the current culture,
            // and stains by ID. Search results keep this order.
            items.Sort((left, right) => StringComparer.CurrentCultureIgnoreCase.Compare(left.Name, right.Name));
            stains.Sort((left, right) => left.Id.CompareTo(right.Id));
            if (items.Count == 0)
            {
                ErrorMessage = "Die Item-Tabelle wurde geladen, aber es konnten keine Ausrüstungsteile mit gültiger Slot-Zuordnung aufgelöst werden.";
            }
        }
        catch (Exception exception)
        {
            // Clearing every collection ensures a failure part-way through never leaves partly
            // filled data behind.
            items.Clear();
            itemSlots.Clear();
            stains.Clear();
            facewear.Clear();
            ErrorMessage = "Lumina-Ausrüstungsdaten konnten nicht geladen werden: " + exception.GetBaseException().Message;
        }
    }

    public int ItemCount => items.Count;
    public int StainCount => stains.Count;
    public int FacewearCount => facewear.Count;

    public IReadOnlyList<EquipmentStainOption> Stains => stains;

    /// <summary>Filters all supported face accessories by name and numeric ID.</summary>
    public IReadOnlyList<EquipmentItemOption> SearchFacewear(string? query, int limit = 20)
    {
        // Requires at least two characters, while SearchStains needs only one. A query matches a
        // name substring or a substring of the decimal ID; for example, "12" matches ID 5120.
        if (limit <= 0)
        {
            return [];
        }

        var normalizedQuery = query?.Trim() ?? string.Empty;
        if (normalizedQuery.Length < 2)
        {
            return [];
        }

        return facewear
            .Where(item => item.Name.Contains(normalizedQuery, StringComparison.CurrentCultureIgnoreCase) ||
                           item.Id.ToString(System.Globalization.CultureInfo.InvariantCulture).Contains(normalizedQuery, StringComparison.Ordinal))
            .Take(limit)
            .ToArray();
    }

    /// <summary>Returns a stable human-readable name for a saved face-accessory appearance.</summary>
    public string GetFacewearLabel(uint facewearId)
    {
        if (facewearId == 0)
        {
            return "Kein Gesichtsaccessoire";
        }

        // Linear scan of the facewear list. IDs not loaded, or lost when loading failed, fall back
        // to the "unknown" label.
        var option = facewear.FirstOrDefault(item => item.Id == facewearId);
        return option is null ? $"Unbekanntes Gesichtsaccessoire (#{facewearId})" : $"{option.Name} (#{option.Id})";
    }

    /// <summary>Filters dye choices using the primary visible dye name and numeric ID.</summary>
    public IReadOnlyList<EquipmentStainOption> SearchStains(string? query, int limit = 40)
    {
        if (limit <= 0)
        {
            return [];
        }

        var normalizedQuery = query?.Trim() ?? string.Empty;
        if (normalizedQuery.Length < 1)
        {
            return [];
        }

        return stains
            .Where(stain => stain.Name.Contains(normalizedQuery, StringComparison.CurrentCultureIgnoreCase) ||
                            stain.Id.ToString(System.Globalization.CultureInfo.InvariantCulture).Contains(normalizedQuery, StringComparison.Ordinal))
            .Take(limit)
            .ToArray();
    }

    public IReadOnlyList<EquipmentItemOption> SearchItems(string slot, string? query, int limit = 20)
    {
        // An unknown slot label or a non-positive limit returns nothing before the query is
        // examined.
        if (!SlotColumnNames.ContainsKey(slot) || limit <= 0)
        {
            return [];
        }

        var normalizedQuery = query?.Trim() ?? string.Empty;
        if (normalizedQuery.Length < 2)
        {
            return [];
        }

        return items
            .Where(item => itemSlots.TryGetValue(item.Id, out var slots) && slots.Contains(slot))
            .Where(item => item.Name.Contains(normalizedQuery, StringComparison.CurrentCultureIgnoreCase) ||
                           item.Id.ToString(System.Globalization.CultureInfo.InvariantCulture).Contains(normalizedQuery, StringComparison.Ordinal))
            .Take(limit)
            .ToArray();
    }

    /// <summary>Provides a stable human-readable label for an item that may not be currently loaded.</summary>
    public string GetItemLabel(uint itemId)
    {
        if (itemId == 0)
        {
            return "Nicht belegt";
        }

        var option = items.FirstOrDefault(candidate => candidate.Id == itemId);
        return option is null ? $"Unbekanntes Item (#{itemId})" : $"{option.Name} (#{option.Id})";
    }

    /// <summary>Resolves a saved appearance value to its loaded catalog entry, if present.</summary>
    public EquipmentItemOption? FindItem(uint itemId) => items.FirstOrDefault(candidate => candidate.Id == itemId);

    /// <summary>Provides a stable human-readable label for a dye that may not be currently loaded.</summary>
    public string GetStainLabel(uint stainId)
    {
        if (stainId == 0)
        {
            return "Keine Färbung";
        }

        return stains.FirstOrDefault(stain => stain.Id == stainId)?.Name ?? $"Unbekannte Farbe (#{stainId})";
    }

    internal static IEnumerable<object> ReadSheet(IDataManager dataManager, string sheetName)
    {
        // Searches every loaded assembly for the row type, trying the Lumina namespace and then
        // the Dalamud one in each. The first assembly that has either wins.
        var rowType = AppDomain.CurrentDomain.GetAssemblies()
            .Select(assembly => assembly.GetType("Lumina.Excel.Sheets." + sheetName, false) ?? assembly.GetType("Dalamud.Excel.Sheets." + sheetName, false))
            .FirstOrDefault(type => type is not null)
            ?? throw new InvalidOperationException("Lumina-Datentyp '" + sheetName + "' wurde nicht gefunden.");

        // Picks the first public generic GetExcelSheet that takes two parameters. Each argument is
        // its declared default if there is one, else the default of a value type, else null.
        var method = typeof(IDataManager).GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .FirstOrDefault(candidate => candidate.Name == "GetExcelSheet" &&
                                         candidate.IsGenericMethodDefinition &&
                                         candidate.GetParameters().Length == 2)
            ?? throw new MissingMethodException(nameof(IDataManager), "GetExcelSheet<T>");
        var arguments = method.GetParameters()
            .Select(parameter => parameter.HasDefaultValue
                ? parameter.DefaultValue
                : parameter.ParameterType.IsValueType
                    ? Activator.CreateInstance(parameter.ParameterType)
                    : null)
            .ToArray();
        // Closes the method over the row type and invokes it. The sheet is enumerated eagerly into
        // an array, so all rows are read at this point.
        var sheet = method.MakeGenericMethod(rowType).Invoke(dataManager, arguments)
            ?? throw new InvalidOperationException("Lumina-Tabelle '" + sheetName + "' ist nicht verfügbar.");
        return sheet is System.Collections.IEnumerable enumerable
            ? enumerable.Cast<object>().ToArray()
            : throw new InvalidOperationException("Lumina-Tabelle '" + sheetName + "' kann nicht durchlaufen werden.");
    }

    internal static uint ReadRowId(object row) => ReadUnsigned(ReadMember(row, "RowId"));

    /// <summary>
    /// Returns the reference itself if it already exposes any slot column. Otherwise it tries
    /// Value, Row and ValueOrDefault in turn and accepts the first result that has a non-null
    /// RowId.
    /// </summary>
    internal static object? ResolveReference(object? reference)
    {
        if (reference is null)
        {
            return null;
        }

        if (SlotColumnNames.Values.Any(name => HasMember(reference, name)))
        {
            return reference;
        }

        foreach (var memberName in new[] { "Value", "Row", "ValueOrDefault" })
        {
            try
            {
                var candidate = ReadMember(reference, memberName);
                if (candidate is not null && ReadMember(candidate, "RowId") is not null)
                {
                    return candidate;
                }
            }
            catch
            {
                // Optional row references are skipped explicitly; no value is invented.
            }
        }

        return null;
    }

    private static bool HasMember(object? instance, string name) =>
        instance is not null &&
        (instance.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public) is not null ||
         instance.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public) is not null);

    /// <summary>
    /// A public instance property is preferred over a field of the same name. A missing member and
    /// a null value both return null, so callers cannot tell them apart.
    /// </summary>
    internal static object? ReadMember(object? instance, string name)
    {
        if (instance is null)
        {
            return null;
        }

        var type = instance.GetType();
        var property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
        if (property is not null)
        {
            return property.GetValue(instance);
        }

        var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public);
        return field?.GetValue(instance);
    }

    private static object? ReadFirstMember(object instance, params string[] names)
    {
        foreach (var name in names)
        {
            var value = ReadMember(instance, name);
            if (value is not null)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Swaps the lowest and third-lowest bytes, keeps the middle byte and forces the top byte to
    /// 0xFF, discarding the input's top byte. For example, 0x00112233 becomes 0xFF332211.
    /// </summary>
    private static uint ConvertGameColorToRgba(uint color)
    {
        return ((color & 0x00FF0000) >> 16) |
               (color & 0x0000FF00) |
               ((color & 0x000000FF) << 16) |
               0xFF00_0000;
    }

    internal static string ReadText(object? value) => value?.ToString()?.Trim() ?? string.Empty;

    /// <summary>
    /// Returns 0 for null and for any value Convert rejects, including values that overflow Int32.
    /// </summary>
    internal static int ReadInteger(object? value)
    {
        if (value is null)
        {
            return 0;
        }

        try
        {
            return Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Returns 0 for null and for unconvertible values, including negatives and values too large
    /// for UInt32.
    /// </summary>
    private static uint ReadUnsigned(object? value)
    {
        if (value is null)
        {
            return 0;
        }

        try
        {
            return Convert.ToUInt32(value, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Falls back to a nonzero integer test when Convert.ToBoolean throws. For example, the string
    /// "1" fails the boolean conversion but ReadInteger gives 1, so the result is true.
    /// </summary>
    private static bool ReadBoolean(object? value)
    {
        if (value is null)
        {
            return false;
        }

        try
        {
            return Convert.ToBoolean(value, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch
        {
            return ReadInteger(value) != 0;
        }
    }
}
