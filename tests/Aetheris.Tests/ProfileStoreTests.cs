/*
 * Tests CompanionProfileStore and AetherisDataMaintenance against real files in a temporary root
 * folder, which is deleted on Dispose. CompanionData writes folders in the store's layout:
 * list.json as the index, config.json for the selection, and one GUID-named folder holding
 * companionconfig.json for each companion. The tests cover rollback of a failed create, migration
 * of the legacy single-file format, and the read-only mode after a corrupt file. They also cover
 * refused folder moves, file statistics, cleanup with or without a ZIP backup, and a per-companion
 * memory prompt. Where a refusal is expected, the tests take a Snapshot before and after to show
 * that no file changed.
 */
using System.IO.Compression;
using NormeFen.Aetheris;
using NormeFen.Aetheris.Characters;

namespace Aetheris.Tests;

/// <summary>Writes a companion data folder as the profile store lays it out.</summary>
internal static class CompanionData
{
    /// <summary>
    /// Fixed ids keep folder names and ZIP entry names predictable across runs.
    /// </summary>
    public static readonly Guid Ayla = Guid.Parse("11111111-1111-1111-1111-111111111111");
    public static readonly Guid Brann = Guid.Parse("22222222-2222-2222-2222-222222222222");

    /// <summary>list.json, config.json (selection) and one folder with companionconfig.json per companion.</summary>
    public static void Seed(string directory, Guid? selected, params (Guid Id, string Name)[] companions)
    {
        Directory.CreateDirectory(directory);
        // The $$ raw strings treat single braces as literal JSON and take values only inside
        // double braces.
        var entries = string.Join(",", companions.Select(c => $$"""{"id":"{{c.Id}}","displayName":"{{c.Name}}"}"""));
        File.WriteAllText(Path.Combine(directory, "list.json"), $$"""{"schemaVersion":1,"companions":[{{entries}}]}""");
        File.WriteAllText(Path.Combine(directory, "config.json"),
            selected is null ? """{"schemaVersion":1}""" : $$"""{"schemaVersion":1,"selectedCompanionId":"{{selected}}"}""");
        foreach (var (id, name) in companions)
            WriteProfile(directory, id, $$"""{"schemaVersion":2,"id":"{{id}}","displayName":"{{name}}"}""");
    }

    /// <summary>
    /// The "D" format gives the hyphenated GUID text that the store uses as the folder name.
    /// </summary>
    public static string ProfilePath(string directory, Guid id) => Path.Combine(directory, id.ToString("D"), "companionconfig.json");

    public static void WriteProfile(string directory, Guid id, string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ProfilePath(directory, id))!);
        File.WriteAllText(ProfilePath(directory, id), json);
    }

    /// <summary>Every file under the folder with its content, to show that nothing was written.</summary>
    public static Dictionary<string, string> Snapshot(string directory)
        => Directory.GetFiles(directory, "*", SearchOption.AllDirectories).ToDictionary(path => path, File.ReadAllText);
}

public sealed class ProfileStoreTests : IDisposable
{
    private readonly string root = TestHost.NewDirectory();

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// Config and data share one folder, and the no-op callback discards any request to persist the
    /// configuration.
    /// </summary>
    private static CompanionProfileStore Open(string directory) => new(directory, directory, _ => { });

    [Fact]
    public void CreateProfileRollsBackWhenTheConfigCannotBeSaved()
    {
        var data = Path.Combine(root, "data");
        CompanionData.Seed(data, CompanionData.Ayla, (CompanionData.Ayla, "Ayla"));
        var store = Open(data);
        // A folder where the config's side file must be written makes SaveConfig fail after list.json was written.
        Directory.CreateDirectory(Path.Combine(data, "config.json.tmp"));

        // CreateProfile fails part-way, after list.json has already been rewritten.
        Assert.ThrowsAny<Exception>(() => store.CreateProfile("Brann"));

        // After the failure the in-memory list, the selection and list.json all still show only
        // Ayla.
        Assert.Equal(CompanionData.Ayla, Assert.Single(store.Profiles).Id);
        Assert.Equal(CompanionData.Ayla, store.SelectedProfileId);
        Assert.DoesNotContain("Brann", File.ReadAllText(Path.Combine(data, "list.json")));
        // No folder was left behind for Brann; the only folders are Ayla's and the blocking
        // folder.
        Assert.Equal([CompanionData.Ayla.ToString("D"), "config.json.tmp"],
            Directory.GetDirectories(data).Select(Path.GetFileName).Order());
        // A failed save does not switch the store to read-only.
        Assert.True(store.IsWritable);
    }

    [Fact]
    public void LegacyFileIsSplitIntoIndexAndCompanionFolders()
    {
        var data = Path.Combine(root, "data");
        Directory.CreateDirectory(data);
        var legacy = Path.Combine(data, "companion-profiles.json");
        // Three dollar signs make triple braces the interpolation delimiters, so the nested JSON
        // braces stay literal.
        File.WriteAllText(legacy, $$$"""
            {"selectedProfileId":"{{{CompanionData.Brann}}}","profiles":[
              {"id":"{{{CompanionData.Ayla}}}","displayName":"Ayla","identity":{"characterName":"Ayla Mondlicht",
               "raceId":"1","tribeId":"2","genderId":"1","raceName":"Hyur","tribeName":"Wiesländer","genderName":" ",
               "worldName":"Twintania","titleName":"die Stille"}},
              {"id":"{{{CompanionData.Brann}}}","displayName":"Brann","identity":{"characterName":"Brann"}}]}
            """);

        var store = Open(data);

        // Migration runs while the store is being opened, and the status reports how many
        // companions were split out.
        Assert.StartsWith("Migration abgeschlossen: 2 Companion(s)", store.StatusMessage);
        Assert.Equal(CompanionData.Brann, store.SelectedProfileId);
        // The legacy file is kept after migration.
        Assert.True(File.Exists(legacy));
        Assert.True(File.Exists(CompanionData.ProfilePath(data, CompanionData.Brann)));
        // A second store reads Ayla back from the files written by the migration, not from the
        // first store's memory.
        var ayla = Open(data).FindProfile(CompanionData.Ayla)!;
        Assert.Equal(2, ayla.SchemaVersion);
        Assert.Equal(("1", "2", "1"), (ayla.Appearance.RaceId, ayla.Appearance.TribeId, ayla.Appearance.GenderId));
        // Race and tribe names are kept as labels, and the world moves to "legacyWorld". The blank
        // gender name " " produces no label.
        Assert.Equal(
            new Dictionary<string, string> { ["race"] = "Hyur", ["tribe"] = "Wiesländer", ["legacyWorld"] = "Twintania" },
            ayla.Appearance.LegacyImportedLabels);
        Assert.Equal(("Ayla Mondlicht", "die Stille"), (ayla.Identity.CharacterName, ayla.Identity.Epithet));
        // Every legacy identity field was mapped, so nothing is left over as extension data.
        Assert.True(ayla.Identity.ExtensionData is null or { Count: 0 });
    }

    [Fact]
    public void CorruptCompanionConfigMakesTheStoreReadOnlyAndNothingIsWritten()
    {
        var data = Path.Combine(root, "data");
        CompanionData.Seed(data, CompanionData.Ayla, (CompanionData.Ayla, "Ayla"), (CompanionData.Brann, "Brann"));
        // Invalid JSON in Brann's file only; Ayla's file stays valid.
        File.WriteAllText(CompanionData.ProfilePath(data, CompanionData.Brann), "{ kaputt");
        var store = Open(data);
        // Taken after opening, so the snapshot already includes anything the opening itself may
        // have written.
        var before = CompanionData.Snapshot(data);

        // The corrupt file is only found when Brann's profile is loaded, and that load is what
        // switches the store to read-only.
        Assert.Null(store.FindProfile(CompanionData.Brann));

        Assert.False(store.IsWritable);
        Assert.Contains("konnte nicht sicher geladen werden", store.StatusMessage);
        var ayla = store.FindProfile(CompanionData.Ayla)!;
        Assert.Throws<InvalidOperationException>(() => store.CreateProfile());
        Assert.Throws<InvalidOperationException>(() => store.UpdateProfile(ayla.Id, ayla.CreateDraft()));
        Assert.Throws<InvalidOperationException>(() => store.DeactivateProfile());
        // Every write, including deleting the corrupt profile itself, is refused once the store is
        // read-only.
        Assert.Throws<InvalidOperationException>(() => store.DeleteProfile(CompanionData.Brann));
        // In read-only mode a change of folder is a recovery, which needs an index in the target.
        var empty = Directory.CreateDirectory(Path.Combine(root, "empty")).FullName;
        var refused = Assert.Throws<InvalidOperationException>(() => store.ChangeDataDirectory(empty));
        Assert.Contains("enthält keinen Ætheris-Datenindex", refused.Message);
        Assert.Equal(data, store.DataDirectory);
        // Neither the refused writes nor the refused recovery touched a single file.
        Assert.Equal(before, CompanionData.Snapshot(data));
    }

    [Fact]
    public void MissingDataFolderIsRefusedAndNotCreated()
    {
        var missing = Path.Combine(root, "missing");

        // The config folder differs from the missing data folder, so the refusal concerns the data
        // folder alone.
        var store = new CompanionProfileStore(Path.Combine(root, "config"), missing, _ => { });

        Assert.False(store.IsWritable);
        Assert.Contains("Companion-Datenordner ist nicht verfügbar", store.StatusMessage);
        Assert.Throws<InvalidOperationException>(() => store.CreateProfile());
        Assert.False(Directory.Exists(missing));
    }

    [Fact]
    public void MoveIsRefusedIntoNestedOrNonEmptyFolders()
    {
        var data = Path.Combine(root, "data");
        CompanionData.Seed(data, null, (CompanionData.Ayla, "Ayla"));
        var occupied = Directory.CreateDirectory(Path.Combine(root, "occupied")).FullName;
        File.WriteAllText(Path.Combine(occupied, "notes.txt"), "fremd");
        var saved = new List<string>();
        var store = new CompanionProfileStore(data, data, saved.Add);

        // A target inside the current data folder is refused.
        Assert.Contains("nicht ineinander liegen",
            Assert.Throws<InvalidOperationException>(() => store.ChangeDataDirectory(Path.Combine(data, "inner"))).Message);
        // The reverse case, a target that contains the data folder, is refused with the same
        // reason.
        Assert.Contains("nicht ineinander liegen",
            Assert.Throws<InvalidOperationException>(() => store.ChangeDataDirectory(root)).Message);
        Assert.Contains("nicht leer",
            Assert.Throws<InvalidOperationException>(() => store.ChangeDataDirectory(occupied)).Message);

        Assert.Equal(data, store.DataDirectory);
        // The callback never ran, so no refused move was persisted to the configuration.
        Assert.Empty(saved);
        Assert.Equal(["notes.txt"], Directory.GetFiles(occupied).Select(Path.GetFileName));
    }

    [Fact]
    public void StatisticsCountOnlyAetherisData()
    {
        var data = Path.Combine(root, "data");
        SeedMaintenanceFolder(data);

        var statistics = AetherisDataMaintenance.TryGetStatistics(data);

        // list.json (10) + companionconfig.json (20) + memories.json (30); config.json, notes.txt and "Logs" are left out.
        Assert.Equal((true, 3, 60L), (statistics.Available, statistics.FileCount, statistics.TotalBytes));
        // A missing folder gives an error text instead of an exception.
        Assert.Contains("nicht vorhanden", AetherisDataMaintenance.TryGetStatistics(Path.Combine(root, "missing")).Error);
    }

    [Fact]
    public void CleanupRemovesOnlyAetherisDataWithOrWithoutZipBackup()
    {
        var previous = Path.Combine(root, "previous");
        var active = Directory.CreateDirectory(Path.Combine(root, "active")).FullName;
        var zip = Path.Combine(root, "backup.zip");
        SeedMaintenanceFolder(previous);

        // The active folder is empty and separate from the previous one, so the cleanup may
        // proceed.
        AetherisDataMaintenance.CleanupPreviousDataDirectory(previous, active, zip);

        using (var archive = ZipFile.OpenRead(zip))
        {
            // Entry names are relative to the cleaned folder and use forward slashes.
            Assert.Equal(
                ["11111111-1111-1111-1111-111111111111/companionconfig.json", "11111111-1111-1111-1111-111111111111/memory/memories.json", "list.json"],
                archive.Entries.Select(entry => entry.FullName).Order());
        }
        // Only the Ætheris files are removed; config.json, notes.txt and the Logs folder remain,
        // and the GUID folder is removed entirely.
        Assert.Equal(["config.json", "notes.txt"], Directory.GetFiles(previous).Select(Path.GetFileName).Order());
        Assert.Equal(["Logs"], Directory.GetDirectories(previous).Select(Path.GetFileName));

        SeedMaintenanceFolder(previous);
        // Same cleanup without a backup path; the folder is seeded again first because the first
        // cleanup emptied it of Ætheris data.
        AetherisDataMaintenance.CleanupPreviousDataDirectory(previous, active, null);

        Assert.Equal(["config.json", "notes.txt"], Directory.GetFiles(previous).Select(Path.GetFileName).Order());
        // No second archive was written into root.
        Assert.Equal([zip], Directory.GetFiles(root));
    }

    [Fact]
    public void CleanupRefusesTheActiveOrANestedFolderAndAnExistingBackup()
    {
        var previous = Path.Combine(root, "previous");
        var active = Directory.CreateDirectory(Path.Combine(root, "active")).FullName;
        SeedMaintenanceFolder(previous);
        var existing = Path.Combine(root, "existing.zip");
        File.WriteAllText(existing, "alt");
        var before = CompanionData.Snapshot(previous);

        Exception Refusal(string activeDirectory, string? backup)
            => Assert.ThrowsAny<Exception>(() => AetherisDataMaintenance.CleanupPreviousDataDirectory(previous, activeDirectory, backup));

        // A trailing separator still counts as the same folder.
        Assert.Contains("nicht identisch sein oder ineinander liegen", Refusal(previous + Path.DirectorySeparatorChar, null).Message);
        // An active folder inside the previous one is refused.
        Assert.Contains("nicht identisch sein oder ineinander liegen", Refusal(Path.Combine(previous, "Logs"), null).Message);
        // An active folder that contains the previous one is refused.
        Assert.Contains("nicht identisch sein oder ineinander liegen", Refusal(root, null).Message);
        // An existing backup file is refused with an IOException before anything is deleted, and
        // the old content is checked below.
        Assert.Contains("Es wurden keine Daten entfernt", Assert.IsType<IOException>(Refusal(active, existing)).Message);

        Assert.Equal(before, CompanionData.Snapshot(previous));
        Assert.Equal("alt", File.ReadAllText(existing));
    }

    [Fact]
    public void CompanionPromptHoldsOnlyThatCompanionsMemories()
    {
        var data = Path.Combine(root, "data");
        Directory.CreateDirectory(data);
        var store = Open(data);
        // The profile is created through the store so that its folder exists before memories.json
        // is written into it.
        var ayla = store.CreateProfile("Ayla");
        // One entry in Ayla's file belongs to another companion; the prompt must leave it out.
        WriteMemories(data, ayla.Id, (ayla.Id, "Fact", 40, "Trinkt gern Tee."), (CompanionData.Brann, "Fact", 100, "Hasst Tee."),
            (ayla.Id, "Relationship", 90, "Vertraut dem Spieler."));

        var prompt = store.BuildCompanionPrompt(ayla.Id);

        // Entries are ordered by importance, so 90 comes before 40 even though the file lists them
        // the other way round.
        Assert.Contains(
            "[Long-term memories for this companion]" + Environment.NewLine +
            "- [Relationship; importance 90] Vertraut dem Spieler." + Environment.NewLine +
            "- [Fact; importance 40] Trinkt gern Tee." + Environment.NewLine,
            prompt);
        // The entry owned by Brann is excluded, although it has the highest importance and sits in
        // Ayla's file.
        Assert.DoesNotContain("Hasst Tee", prompt);
    }

    /// <summary>Ætheris data worth 60 bytes beside config.json, a foreign file and a non-GUID folder.</summary>
    private static void SeedMaintenanceFolder(string directory)
    {
        // Creating the "memory" subfolder also creates the companion folder, and Parent returns
        // that companion folder.
        var companion = Directory.CreateDirectory(Path.Combine(directory, CompanionData.Ayla.ToString("D"), "memory")).Parent!.FullName;
        Directory.CreateDirectory(Path.Combine(directory, "Logs"));
        File.WriteAllText(Path.Combine(directory, "list.json"), new string('l', 10));
        File.WriteAllText(Path.Combine(companion, "companionconfig.json"), new string('c', 20));
        File.WriteAllText(Path.Combine(companion, "memory", "memories.json"), new string('m', 30));
        // The sizes are chosen so that counting any of the non-Ætheris files would push the total
        // well past 60 bytes.
        File.WriteAllText(Path.Combine(directory, "config.json"), new string('k', 100));
        File.WriteAllText(Path.Combine(directory, "notes.txt"), new string('n', 1000));
        File.WriteAllText(Path.Combine(directory, "Logs", "log.txt"), new string('g', 1000));
    }

    private static void WriteMemories(string data, Guid companion, params (Guid Owner, string Kind, int Importance, string Content)[] memories)
    {
        // Each entry gets a fresh id, and the owner may differ from the companion whose file it
        // sits in.
        var entries = string.Join(",", memories.Select(memory =>
            $$"""{"id":"{{Guid.NewGuid()}}","companionId":"{{memory.Owner}}","kind":"{{memory.Kind}}","importance":{{memory.Importance}},"content":"{{memory.Content}}"}"""));
        File.WriteAllText(Path.Combine(data, companion.ToString("D"), "memory", "memories.json"),
            $$"""{"schemaVersion":1,"companionId":"{{companion}}","entries":[{{entries}}]}""");
    }
}
