/*
 * Finds and imports character design JSON files into a CharacterAppearance draft.
 * GetDefaultDesignDirectory suggests a folder under roaming application data. FindDesignFiles
 * lists valid designs from a chosen folder, using TryReadDesignMetadata as a light filter.
 * TryImport then parses one chosen file and runs three import steps on the same draft: customize
 * values, equipment slots, and the bonus facewear entry. Each step returns how many entries it
 * wrote. Failures never throw to the caller: they are reported as a false result or an empty list,
 * with a German message in the out parameter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace NormeFen.Aetheris.Characters;

internal sealed record GlamourerDesignFile(string Name, string FullPath)
{
    public string Identifier { get; init; } = string.Empty;
}

internal sealed class GlamourerDesignImporter
{
    /// <summary>
    /// Tries "Designs", then "designs", then the base folder itself; the casing variants matter on
    /// case-sensitive file systems. If none exists, the first candidate is returned anyway, so the
    /// result may not exist on disk.
    /// </summary>
    public static string GetDefaultDesignDirectory()
    {
        var baseDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "XIVLauncher", "pluginConfigs", "Glamourer");
        var candidates = new[] { Path.Combine(baseDirectory, "Designs"), Path.Combine(baseDirectory, "designs"), baseDirectory };
        return candidates.FirstOrDefault(Directory.Exists) ?? candidates[0];
    }

    /// <summary>
    /// The out message is always set, and empty input returns an empty list rather than null. For
    /// example, three valid files give "3 Glamourer-Design(s) gefunden.". Any exception during
    /// enumeration is turned into a message and an empty list.
    /// </summary>
    public static IReadOnlyList<GlamourerDesignFile> FindDesignFiles(string? directory, out string message)
    {
        message = string.Empty;
        if (string.IsNullOrWhiteSpace(directory)) { message = "Bitte zuerst den Glamourer-Designordner festlegen."; return []; }
        try
        {
            // Strips surrounding whitespace and quotes, as left by a pasted path, and expands
            // %VAR% tokens before resolving to an absolute path.
            var root = Path.GetFullPath(Environment.ExpandEnvironmentVariables(directory.Trim().Trim('"')));
            if (!Directory.Exists(root)) { message = "Der Glamourer-Ordner wurde nicht gefunden: " + root; return []; }
            // Searches subfolders recursively and silently drops files that fail the metadata
            // check. It sorts by display name, ignoring case under the current culture, so the
            // order can differ between locales.
            var designs = Directory.EnumerateFiles(root, "*.json", SearchOption.AllDirectories).Select(TryReadDesignMetadata).Where(static file => file is not null).Select(static file => file!).OrderBy(static file => file.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
            message = designs.Length == 0 ? "In diesem Ordner wurden keine JSON-Designs gefunden." : $"{designs.Length} Glamourer-Design(s) gefunden.";
            return designs;
        }
        catch (Exception ex) { message = "Glamourer-Designordner konnte nicht gelesen werden: " + ex.GetBaseException().Message; return []; }
    }

    /// <summary>
    /// Parses the whole file but keeps only its name and identifier. Any read or parse error yields
    /// null, so one broken file cannot abort the folder scan.
    /// </summary>
    private static GlamourerDesignFile? TryReadDesignMetadata(string path)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            // A file counts as a design only if it is a JSON object with an integer FileVersion
            // from 1 to 3 and has both Customize and Equipment keys. The values of those two keys
            // are not checked here.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("FileVersion", out var version) || !version.TryGetInt32(out var fileVersion) || fileVersion is < 1 or > 3 || !root.TryGetProperty("Customize", out _) || !root.TryGetProperty("Equipment", out _)) return null;
            var name = root.TryGetProperty("Name", out var nameElement) && nameElement.ValueKind == JsonValueKind.String ? nameElement.GetString()?.Trim() : null;
            // A missing, non-string or blank Name falls back to the file name without extension.
            if (string.IsNullOrWhiteSpace(name)) name = Path.GetFileNameWithoutExtension(path);
            var identifier = root.TryGetProperty("Identifier", out var identifierElement) && identifierElement.ValueKind == JsonValueKind.String ? identifierElement.GetString() ?? string.Empty : string.Empty;
            return new GlamourerDesignFile(name, path) { Identifier = identifier };
        }
        catch { return null; }
    }

    /// <summary>
    /// Maps each JSON equipment key to the slot name used in EquipmentSlots. For example, FingerL
    /// is stored as "Ring 1". Only these twelve keys are read.
    /// </summary>
    private static readonly (string Source, string Target)[] EquipmentSlots =
    [
        ("MainHand", "Main Hand"), ("OffHand", "Off Hand"), ("Head", "Head"), ("Body", "Body"), ("Hands", "Hands"), ("Legs", "Legs"), ("Feet", "Feet"),
        ("Ears", "Ears"), ("Neck", "Neck"), ("Wrists", "Wrists"), ("FingerL", "Ring 1"), ("FingerR", "Ring 2")
    ];

    /// <summary>
    /// Unlike the metadata check, this only requires FileVersion 1 to 3, so a file without
    /// Customize or Equipment can still import a bonus entry.
    /// </summary>
    public bool TryImport(string? filePath, CharacterAppearance current, out CharacterAppearance imported, out string message)
    {
        // All import steps write into this draft rather than into current. On a false return it
        // may already hold partial changes, such as the facewear reset.
        imported = current.CreateDraft();
        if (string.IsNullOrWhiteSpace(filePath)) { message = "Bitte den vollständigen Pfad zu einer Glamourer-Design-JSON-Datei angeben."; return false; }
        try
        {
            var path = Path.GetFullPath(Environment.ExpandEnvironmentVariables(filePath.Trim().Trim('"')));
            if (!File.Exists(path)) { message = "Die Glamourer-Datei wurde nicht gefunden: " + path; return false; }
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("FileVersion", out var version) || !version.TryGetInt32(out var fileVersion) || fileVersion is < 1 or > 3) { message = "Die Datei ist kein unterstütztes Glamourer-Design (FileVersion 1–3)."; return false; }
            var name = root.TryGetProperty("Name", out var nameElement) && nameElement.ValueKind == JsonValueKind.String ? nameElement.GetString() : Path.GetFileNameWithoutExtension(path);
            // The order of these calls matters only for the counts. Each step touches its own part
            // of the appearance and clears that part only when it has data to replace it.
            var customize = ImportCustomize(root, imported);
            var equipment = ImportEquipment(root, imported);
            var bonus = ImportBonusItems(root, imported);
            // Succeeds if at least one of the three steps wrote something. For example, 0
            // customize values, 2 slots and 0 bonus entries still count as a successful import.
            if (customize == 0 && equipment == 0 && bonus == 0) { message = "Das Design enthält keine lesbaren Customize- oder Equipment-Daten."; return false; }
            message = $"Glamourer-Design '{name}' importiert: {customize} Anpassungswerte, {equipment} Ausrüstungsplätze und {bonus} Bonus-/Facewear-Einträge. Bitte Ergebnis prüfen und anschließend speichern.";
            return true;
        }
        catch (JsonException ex) { message = "Die Glamourer-JSON ist ungültig: " + ex.Message; return false; }
        catch (Exception ex) { message = "Glamourer-Design konnte nicht importiert werden: " + ex.GetBaseException().Message; return false; }
    }

    /// <summary>
    /// Accepts only entries shaped like {"Value": n}, where n fits an int32. Entries with
    /// non-integer numbers or strings are dropped before counting.
    /// </summary>
    private static int ImportCustomize(JsonElement root, CharacterAppearance appearance)
    {
        if (!root.TryGetProperty("Customize", out var customize) || customize.ValueKind != JsonValueKind.Object) return 0;
        var values = customize.EnumerateObject().Where(static p => p.Value.ValueKind == JsonValueKind.Object && p.Value.TryGetProperty("Value", out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out _)).Select(static p => (p.Name, Value: p.Value.GetProperty("Value").GetInt32())).ToArray();
        if (values.Length == 0) return 0;
        // Existing options are cleared only when at least one usable value exists, so a Customize
        // block with nothing usable leaves the draft's options untouched.
        appearance.CustomizationOptions.Clear();
        var imported = 0;
        foreach (var (name, value) in values)
        {
            switch (name)
            {
                // These four keys become invariant-culture strings on dedicated properties. For
                // example, Race Value 1 becomes RaceId "1", and every other key goes into
                // CustomizationOptions as an int.
                case "Race": appearance.RaceId = value.ToString(CultureInfo.InvariantCulture); imported++; break;
                case "Clan": appearance.TribeId = value.ToString(CultureInfo.InvariantCulture); imported++; break;
                case "Gender": appearance.GenderId = value.ToString(CultureInfo.InvariantCulture); imported++; break;
                case "BodyType": appearance.BodyTypeId = value.ToString(CultureInfo.InvariantCulture); imported++; break;
                default: appearance.CustomizationOptions[name] = value; imported++; break;
            }
        }
        return imported;
    }

    private static int ImportEquipment(JsonElement root, CharacterAppearance appearance)
    {
        if (!root.TryGetProperty("Equipment", out var equipment) || equipment.ValueKind != JsonValueKind.Object) return 0;
        // A Equipment block that has an "Array" key is not imported at all, and the step reports
        // 0.
        if (equipment.TryGetProperty("Array", out _)) return 0;
        // The existing slots are cleared only when at least one known slot key holds an object.
        // After that, slots with no readable ItemId are simply left empty.
        if (!EquipmentSlots.Any(slot => equipment.TryGetProperty(slot.Source, out var value) && value.ValueKind == JsonValueKind.Object)) return 0;
        appearance.EquipmentSlots.Clear();
        var imported = 0;
        foreach (var (source, target) in EquipmentSlots)
        {
            if (!equipment.TryGetProperty(source, out var slot) || slot.ValueKind != JsonValueKind.Object || !slot.TryGetProperty("ItemId", out var itemId) || !itemId.TryGetUInt32(out var itemIdValue)) continue;
            var equipmentAppearance = new EquipmentAppearance { ItemId = itemIdValue };
            // Stain names are tried in the listed order, and the first readable one wins. Missing
            // stains become 0.
            equipmentAppearance.PrimaryStainId = ReadStain(slot, "Stain", "Stain1", "PrimaryStain", "Primary");
            equipmentAppearance.SecondaryStainId = ReadStain(slot, "Stain2", "SecondaryStain", "Secondary");
            appearance.EquipmentSlots[target] = equipmentAppearance;
            imported++;
        }
        return imported;
    }

    private static int ImportBonusItems(JsonElement root, CharacterAppearance appearance)
    {
        if (!root.TryGetProperty("Bonus", out var bonus) || bonus.ValueKind != JsonValueKind.Object) return 0;

        // Both facewear values are reset as soon as a Bonus object exists, even when Glasses turns
        // out to be unreadable and the step returns 0. FacewearColorId is never set from the file.
        appearance.FacewearId = 0;
        appearance.FacewearColorId = 0;

        if (!bonus.TryGetProperty("Glasses", out var glasses) || glasses.ValueKind != JsonValueKind.Object || !glasses.TryGetProperty("BonusId", out var id) || !id.TryGetUInt32(out var itemId)) return 0;
        appearance.FacewearId = itemId;
        return 1;
    }

    /// <summary>
    /// For each name in order, it accepts a plain number or an object with Id or Value. Only when
    /// none of the names matches does it look for the same names as plain numbers inside a nested
    /// Stains object.
    /// </summary>
    private static uint ReadStain(JsonElement slot, params string[] names)
    {
        foreach (var name in names)
        {
            if (!slot.TryGetProperty(name, out var stain)) continue;
            if (stain.ValueKind == JsonValueKind.Number && stain.TryGetUInt32(out var idValue)) return idValue;
            if (stain.ValueKind == JsonValueKind.Object && (stain.TryGetProperty("Id", out var id) || stain.TryGetProperty("Value", out id)) && id.ValueKind == JsonValueKind.Number && id.TryGetUInt32(out idValue)) return idValue;
        }
        // For example, {"Stains": {"Stain2": 5}} read for the secondary names gives 5.
        if (slot.TryGetProperty("Stains", out var stains) && stains.ValueKind == JsonValueKind.Object)
            foreach (var name in names)
                if (stains.TryGetProperty(name, out var stain) && stain.ValueKind == JsonValueKind.Number && stain.TryGetUInt32(out var idValue)) return idValue;
        return 0;
    }
}
