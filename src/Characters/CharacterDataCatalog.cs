using System.Collections;
using System.Globalization;
using Dalamud.Plugin.Services;

namespace NormeFen.Aetheris.Characters;

/// <summary>
/// Races, tribes, genders, body types and customize options from the loaded game data, for the
/// character editor's selectors. Nothing is invented: every list holds only what the sheets hold,
/// filtered by race, tribe and gender.
/// </summary>
/// <remarks>
/// Sources: the Race and Tribe sheets give the races and their tribes (a tribe belongs to the race
/// its Race reference resolves to). The CharaMakeType sheet has one row per race, tribe and gender;
/// only those rows give the genders of a tribe, the body types and the customize options, so these
/// lists are the customize-dependent ones.
/// </remarks>
internal sealed class CharacterDataCatalog
{
    private static readonly IReadOnlyList<CharacterDataOption> NoOptions = [];

    private readonly Dictionary<int, string> raceLabels = new();
    private readonly Dictionary<int, string> tribeLabels = new();
    private readonly Dictionary<int, IReadOnlyList<CharacterDataOption>> tribesByRace = new();
    private readonly Dictionary<(int Race, int Tribe), IReadOnlyList<CharacterDataOption>> gendersByTribe = new();
    private readonly Dictionary<(int Race, int Tribe, int Gender), CreationData> creationData = new();

    /// <summary>
    /// Set when the race or tribe data could not be read or held none; then every list is empty
    /// and the editor falls back to raw ID fields. Empty when races and tribes loaded.
    /// </summary>
    public string ErrorMessage { get; } = string.Empty;

    /// <summary>
    /// Set when races and tribes loaded but the character-creation data could not be read or held
    /// no usable row; then genders, body types and customize options are empty.
    /// </summary>
    public string CustomizeDataWarning { get; } = string.Empty;

    /// <summary>All races, in ID order.</summary>
    public IReadOnlyList<CharacterDataOption> Races { get; } = NoOptions;

    public CharacterDataCatalog(IDataManager dataManager)
    {
        ArgumentNullException.ThrowIfNull(dataManager);

        List<CharacterDataOption> races;
        try
        {
            races = LoadRacesAndTribes(dataManager);
        }
        catch (Exception exception)
        {
            ClearAll();
            ErrorMessage = "Lumina-Charakterdaten (Rassen und Volksstämme) konnten nicht geladen werden: " + exception.GetBaseException().Message;
            return;
        }

        if (races.Count == 0 || tribesByRace.Count == 0)
        {
            ClearAll();
            ErrorMessage = races.Count == 0
                ? "Die Rassen-Tabelle wurde geladen, aber es konnten keine Rassen aufgelöst werden."
                : "Die Volksstamm-Tabelle wurde geladen, aber es konnten keine Volksstämme einer geladenen Rasse zugeordnet werden.";
            return;
        }

        Races = races.ToArray();

        try
        {
            LoadCreationData(dataManager);
        }
        catch (Exception exception)
        {
            // Cleared so a failure part-way through never leaves partial creation data.
            gendersByTribe.Clear();
            creationData.Clear();
            CustomizeDataWarning = "Lumina-Charaktererstellungsdaten konnten nicht geladen werden: " + exception.GetBaseException().Message +
                                   " Geschlechter, Körpermodelle und Anpassungsoptionen stehen daher nicht zur Auswahl; gespeicherte Werte bleiben erhalten.";
            return;
        }

        if (creationData.Count == 0)
        {
            CustomizeDataWarning = "Die Charaktererstellungs-Tabelle wurde geladen, enthält aber keine Einträge zu den geladenen Rassen und Volksstämmen. Geschlechter, Körpermodelle und Anpassungsoptionen stehen daher nicht zur Auswahl; gespeicherte Werte bleiben erhalten.";
        }
    }

    /// <summary>The tribes of a race, in ID order; empty for an unknown race.</summary>
    public IReadOnlyList<CharacterDataOption> GetTribes(int race)
        => tribesByRace.TryGetValue(race, out var tribes) ? tribes : NoOptions;

    /// <summary>
    /// The genders character creation offers for a tribe of a race ("0" männlich, "1" weiblich); empty
    /// when the tribe does not belong to the race or the creation data has no row for it.
    /// </summary>
    public IReadOnlyList<CharacterDataOption> GetGenders(int race, int tribe)
        => gendersByTribe.TryGetValue((race, tribe), out var genders) ? genders : NoOptions;

    /// <summary>The body types for a race, tribe and gender, in data order.</summary>
    public IReadOnlyList<CharacterDataOption> GetBodyTypes(int race, int tribe, int gender)
        => creationData.TryGetValue((race, tribe, gender), out var data) ? data.BodyTypes : NoOptions;

    /// <summary>
    /// The values offered for a customize key (e.g. "Face", "MuscleMass") for a race, tribe and
    /// gender, in data order; empty when the data does not offer the key for that combination.
    /// </summary>
    public IReadOnlyList<CharacterDataOption> GetCustomizationOptions(string key, int race, int tribe, int gender)
        => key is not null &&
           creationData.TryGetValue((race, tribe, gender), out var data) &&
           data.Customize.TryGetValue(key, out var options)
            ? options
            : NoOptions;

    /// <summary>The race's name; an ID the data lacks gives "Unbekannte Rasse (#id)", an empty ID an empty string.</summary>
    public string GetRaceLabel(string id)
        => Label(id, raceLabels, "Unbekannte Rasse");

    /// <summary>The tribe's name; an ID the data lacks gives "Unbekannter Volksstamm (#id)", an empty ID an empty string.</summary>
    public string GetTribeLabel(string id)
        => Label(id, tribeLabels, "Unbekannter Volksstamm");

    /// <summary>"Männlich" for "0", "Weiblich" for "1", "Unbekanntes Geschlecht (#id)" otherwise, and an empty string for an empty ID.</summary>
    public static string GetGenderLabel(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return string.Empty;
        }

        var trimmed = id.Trim();
        return TryParseId(trimmed, out var gender) && gender is 0 or 1
            ? GenderName(gender)
            : $"Unbekanntes Geschlecht (#{trimmed})";
    }

    /// <summary>
    /// The body type's label for a race, tribe and gender; a body type that combination lacks gives
    /// "Unbekanntes Körpermodell (#id)", an empty ID an empty string.
    /// </summary>
    public string GetBodyTypeLabel(string id, int race, int tribe, int gender)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return string.Empty;
        }

        var trimmed = id.Trim();
        var option = GetBodyTypes(race, tribe, gender).FirstOrDefault(candidate => candidate.Id == trimmed);
        return option?.Label ?? $"Unbekanntes Körpermodell (#{trimmed})";
    }

    private List<CharacterDataOption> LoadRacesAndTribes(IDataManager dataManager)
    {
        var races = new List<(int Id, CharacterDataOption Option)>();
        foreach (var row in EquipmentDataCatalog.ReadSheet(dataManager, "Race"))
        {
            var id = (int)EquipmentDataCatalog.ReadRowId(row);
            var name = GenderedName(row);
            // Row 0 and unnamed rows are placeholders, and the first row of an ID wins.
            if (id <= 0 || name.Length == 0 || !raceLabels.TryAdd(id, name))
            {
                continue;
            }

            races.Add((id, new CharacterDataOption(FormatId(id), name)));
        }

        var tribes = new Dictionary<int, List<(int Id, CharacterDataOption Option)>>();
        foreach (var row in EquipmentDataCatalog.ReadSheet(dataManager, "Tribe"))
        {
            var id = (int)EquipmentDataCatalog.ReadRowId(row);
            var name = GenderedName(row);
            var race = ReadReferencedId(EquipmentDataCatalog.ReadMember(row, "Race"));
            // A tribe whose race does not resolve to a loaded race is left out rather than guessed.
            if (id <= 0 || name.Length == 0 || race is not { } raceId || !raceLabels.ContainsKey(raceId) || !tribeLabels.TryAdd(id, name))
            {
                continue;
            }

            if (!tribes.TryGetValue(raceId, out var list))
            {
                tribes[raceId] = list = [];
            }

            list.Add((id, new CharacterDataOption(FormatId(id), name)));
        }

        foreach (var (raceId, list) in tribes)
        {
            tribesByRace[raceId] = list.OrderBy(entry => entry.Id).Select(entry => entry.Option).ToArray();
        }

        return races.OrderBy(entry => entry.Id).Select(entry => entry.Option).ToList();
    }

    private void LoadCreationData(IDataManager dataManager)
    {
        var genders = new Dictionary<(int Race, int Tribe), SortedSet<int>>();
        foreach (var row in EquipmentDataCatalog.ReadSheet(dataManager, "CharaMakeType"))
        {
            var race = ReadReferencedId(EquipmentDataCatalog.ReadMember(row, "Race"));
            var tribe = ReadReferencedId(EquipmentDataCatalog.ReadMember(row, "Tribe"));
            var genderValue = EquipmentDataCatalog.ReadMember(row, "Gender");
            var gender = EquipmentDataCatalog.ReadInteger(genderValue);
            // Rows whose race or tribe does not resolve, whose tribe belongs to another race, or
            // whose gender is neither 0 nor 1 are skipped; the first row of a combination wins.
            if (race is not { } raceId || tribe is not { } tribeId || genderValue is null || gender is not (0 or 1) ||
                !GetTribes(raceId).Any(option => option.Id == FormatId(tribeId)) ||
                creationData.ContainsKey((raceId, tribeId, gender)))
            {
                continue;
            }

            var customize = new Dictionary<string, IReadOnlyList<CharacterDataOption>>(StringComparer.Ordinal);
            foreach (var entry in ReadList(EquipmentDataCatalog.ReadMember(row, "Customize")))
            {
                var key = EquipmentDataCatalog.ReadText(EquipmentDataCatalog.ReadMember(entry, "Key"));
                var options = ReadOptions(EquipmentDataCatalog.ReadMember(entry, "Options"));
                // A key listed with no values is treated as not offered.
                if (key.Length > 0 && options.Count > 0)
                {
                    customize.TryAdd(key, options);
                }
            }

            creationData[(raceId, tribeId, gender)] = new CreationData(ReadOptions(EquipmentDataCatalog.ReadMember(row, "BodyTypes")), customize);
            if (!genders.TryGetValue((raceId, tribeId), out var set))
            {
                genders[(raceId, tribeId)] = set = [];
            }

            set.Add(gender);
        }

        foreach (var (combination, set) in genders)
        {
            gendersByTribe[combination] = set.Select(gender => new CharacterDataOption(FormatId(gender), GenderName(gender))).ToArray();
        }
    }

    /// <summary>Reads value/label pairs, keeping data order and the first of each value.</summary>
    private static IReadOnlyList<CharacterDataOption> ReadOptions(object? list)
    {
        var options = new List<CharacterDataOption>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in ReadList(list))
        {
            var rawValue = EquipmentDataCatalog.ReadMember(entry, "Value");
            if (rawValue is null)
            {
                continue;
            }

            var id = FormatId(EquipmentDataCatalog.ReadInteger(rawValue));
            if (!seen.Add(id))
            {
                continue;
            }

            // An unlabelled value is still offered, under its number.
            var label = EquipmentDataCatalog.ReadText(EquipmentDataCatalog.ReadMember(entry, "Label"));
            options.Add(new CharacterDataOption(id, label.Length > 0 ? label : id));
        }

        return options.ToArray();
    }

    private static IEnumerable<object> ReadList(object? value)
        => value is IEnumerable enumerable and not string ? enumerable.Cast<object?>().OfType<object>() : [];

    /// <summary>The ID of the row a reference resolves to through its Value, or null when it resolves to none.</summary>
    private static int? ReadReferencedId(object? reference)
    {
        var row = EquipmentDataCatalog.ResolveReference(reference);
        if (row is null)
        {
            return null;
        }

        var id = EquipmentDataCatalog.ReadRowId(row);
        return id is > 0 and <= int.MaxValue ? (int)id : null;
    }

    /// <summary>The masculine name, or the feminine one when the masculine is empty.</summary>
    private static string GenderedName(object row)
    {
        var masculine = EquipmentDataCatalog.ReadText(EquipmentDataCatalog.ReadMember(row, "Masculine"));
        return masculine.Length > 0 ? masculine : EquipmentDataCatalog.ReadText(EquipmentDataCatalog.ReadMember(row, "Feminine"));
    }

    private static string GenderName(int gender) => gender == 0 ? "Männlich" : "Weiblich";

    private static string Label(string id, Dictionary<int, string> labels, string unknownPrefix)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return string.Empty;
        }

        var trimmed = id.Trim();
        return TryParseId(trimmed, out var parsed) && labels.TryGetValue(parsed, out var label)
            ? label
            : $"{unknownPrefix} (#{trimmed})";
    }

    private static bool TryParseId(string id, out int value)
        => int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

    private static string FormatId(int id) => id.ToString(CultureInfo.InvariantCulture);

    private void ClearAll()
    {
        raceLabels.Clear();
        tribeLabels.Clear();
        tribesByRace.Clear();
        gendersByTribe.Clear();
        creationData.Clear();
    }

    private sealed record CreationData(
        IReadOnlyList<CharacterDataOption> BodyTypes,
        IReadOnlyDictionary<string, IReadOnlyList<CharacterDataOption>> Customize);
}
