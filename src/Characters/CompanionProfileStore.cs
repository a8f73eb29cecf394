/*
 * Stores companion profiles on disk as one index file (list.json) in a data directory, plus one
 * GUID-named folder per companion holding companionconfig.json; the selected companion is kept in
 * config.json under a separate configuration directory. The constructor reads the index into the
 * summaries list via Load. When no index exists yet, Load migrates the single legacy file instead.
 * Full profiles are read lazily by FindProfile and cached. If Load or FindProfile fails to read
 * data, IsWritable turns false, and every mutating method then throws through EnsureWritable until
 * ChangeDataDirectory switches to a readable folder. Writes go through a temporary file, and
 * failed mutations restore the in-memory state and try to rewrite index and config.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace NormeFen.Aetheris.Characters;

internal sealed class CompanionProfileStore
{
    /// <summary>
    /// Shape of list.json; SchemaVersion starts at the current value, so a newly built document is
    /// always written as version 1.
    /// </summary>
    private sealed class CompanionIndexDocument
    {
        public int SchemaVersion { get; set; } = IndexSchemaVersion;
        public List<CompanionIndexEntry> Companions { get; set; } = [];
    }

    /// <summary>
    /// One row of list.json; when a key is absent from the JSON, the initializer value stays, and
    /// Load normalizes the display name again anyway.
    /// </summary>
    private sealed class CompanionIndexEntry
    {
        public Guid Id { get; set; }
        public string DisplayName { get; set; } = "Neuer Companion";
        public string CharacterName { get; set; } = string.Empty;
        public DateTimeOffset UpdatedAt { get; set; }
    }

    /// <summary>
    /// Shape of config.json; a null SelectedCompanionId means no active companion and is omitted on
    /// write because of WhenWritingNull.
    /// </summary>
    private sealed class GlobalConfig
    {
        public int SchemaVersion { get; set; } = ConfigSchemaVersion;
        public Guid? SelectedCompanionId { get; set; }
    }

    /// <summary>
    /// Shape of companion-profiles.json once MigrateLegacyDocument has lifted it to schema version
    /// 2.
    /// </summary>
    private sealed class LegacyProfileDocument
    {
        public int SchemaVersion { get; set; }
        public Guid? SelectedProfileId { get; set; }
        public List<CompanionProfile>? Profiles { get; set; }
    }

    /// <summary>
    /// Index and config documents whose version is higher than these constants are rejected on load
    /// rather than read and rewritten in an older form.
    /// </summary>
    private const int IndexSchemaVersion = 1;
    private const int ConfigSchemaVersion = 1;
    private const int LegacyDocumentSchemaVersion = 2;
    /// <summary>
    /// CamelCase naming makes the serialized keys match the literal names MigrateLegacyDocument
    /// reads by hand, such as "schemaVersion" and "profiles".
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
    /// <summary>
    /// Legacy single-file store; this class reads and copies it but never deletes it, so it stays
    /// behind as a backup after migration.
    /// </summary>
    private const string LegacyFileName = "companion-profiles.json";
    private readonly string configurationDirectory;
    private readonly string configPath;
    /// <summary>
    /// Mutable because ChangeDataDirectory swaps it; IndexPath and the companion paths are computed
    /// from it on each call, so reassigning it redirects every later read and write.
    /// </summary>
    private string rootDirectory;
    private string IndexPath => Path.Combine(rootDirectory, "list.json");
    /// <summary>
    /// Callback that persists the chosen data directory elsewhere; when it throws,
    /// ChangeDataDirectory restores the previous root.
    /// </summary>
    private readonly Action<string> saveDataDirectory;
    /// <summary>
    /// In-memory mirror of list.json in index order; SaveIndex writes it back in exactly this
    /// order.
    /// </summary>
    private readonly List<CompanionProfileSummary> summaries = [];
    /// <summary>
    /// Cache of fully loaded profiles, filled on demand by FindProfile and by the mutating methods.
    /// </summary>
    private readonly Dictionary<Guid, CompanionProfile> loadedProfiles = [];

    public string StatusMessage { get; private set; } = "Companion storage initialized.";
    public IReadOnlyList<CompanionProfileSummary> Profiles => summaries;
    public Guid? SelectedProfileId { get; private set; }
    /// <summary>
    /// Goes through FindProfile, so reading this property can touch disk and can switch the store
    /// to read-only.
    /// </summary>
    public CompanionProfile? SelectedProfile => SelectedProfileId is { } selectedProfileId ? FindProfile(selectedProfileId) : null;
    public bool IsWritable { get; private set; } = true;

    /// <summary>
    /// Both directories are resolved to absolute paths once. Only the data directory gets
    /// environment variables such as %APPDATA% expanded first.
    /// </summary>
    public CompanionProfileStore(string configurationDirectory, string dataDirectory, Action<string> saveDataDirectory)
    {
        if (string.IsNullOrWhiteSpace(configurationDirectory))
            throw new ArgumentException("A configuration directory is required.", nameof(configurationDirectory));
        if (string.IsNullOrWhiteSpace(dataDirectory))
            throw new ArgumentException("A data directory is required.", nameof(dataDirectory));

        this.configurationDirectory = Path.GetFullPath(configurationDirectory);
        this.saveDataDirectory = saveDataDirectory ?? throw new ArgumentNullException(nameof(saveDataDirectory));
        rootDirectory = Path.GetFullPath(Environment.ExpandEnvironmentVariables(dataDirectory));
        configPath = Path.Combine(this.configurationDirectory, "config.json");

        Directory.CreateDirectory(this.configurationDirectory);

        // A config.json found in the data directory is copied to the configuration directory only
        // when none exists there yet; the source file is left in place.
        var legacyConfigPath = Path.Combine(rootDirectory, "config.json");
        if (!File.Exists(configPath) && File.Exists(legacyConfigPath))
            File.Copy(legacyConfigPath, configPath, overwrite: false);

        // Load catches its I/O and JSON failures itself, so construction still succeeds and the
        // outcome shows up in StatusMessage and IsWritable.
        Load();
    }

    public string DataDirectory => rootDirectory;
    public string ConfigurationDirectory => configurationDirectory;

    /// <summary>
    /// Works in two modes: a read-only store treats the target as an existing data folder to
    /// recover from, while a writable store copies its data into a new, empty target and switches
    /// to it.
    /// </summary>
    public void ChangeDataDirectory(string requestedDirectory)
    {
        if (string.IsNullOrWhiteSpace(requestedDirectory))
            throw new ArgumentException("Bitte einen gültigen Zielordner angeben.", nameof(requestedDirectory));

        var fullTargetDirectory = Path.GetFullPath(Environment.ExpandEnvironmentVariables(requestedDirectory.Trim()));
        var fullSourceDirectory = Path.GetFullPath(rootDirectory);
        if (!IsWritable)
        {
            // Recovery only needs an index or a legacy file in the target; nothing is copied from
            // the unreadable source.
            var targetIndexPath = Path.Combine(fullTargetDirectory, "list.json");
            var targetLegacyPath = Path.Combine(fullTargetDirectory, LegacyFileName);
            if (!Directory.Exists(fullTargetDirectory) ||
                (!File.Exists(targetIndexPath) && !File.Exists(targetLegacyPath)))
            {
                throw new InvalidOperationException("Der Wiederherstellungsordner ist nicht verfügbar oder enthält keinen Ætheris-Datenindex.");
            }

            // Load only ever sets IsWritable to false, so it is reset to true first; a false value
            // afterwards means the target also failed to load.
            var previousRootDirectory = rootDirectory;
            rootDirectory = fullTargetDirectory;
            // Clearing both collections keeps data from the old root out of the reload.
            summaries.Clear();
            loadedProfiles.Clear();
            IsWritable = true;
            Load();
            if (!IsWritable)
            {
                // On a failed reload the old root comes back with emptied collections and stays
                // read-only, and Load's message becomes the exception text.
                rootDirectory = previousRootDirectory;
                summaries.Clear();
                loadedProfiles.Clear();
                IsWritable = false;
                throw new InvalidOperationException(StatusMessage);
            }

            try
            {
                saveDataDirectory(fullTargetDirectory);
                StatusMessage = $"Companion-Daten wurden aus '{fullTargetDirectory}' wiederhergestellt.";
            }
            catch
            {
                rootDirectory = previousRootDirectory;
                summaries.Clear();
                loadedProfiles.Clear();
                IsWritable = false;
                throw;
            }

            return;
        }

        // From here on the store is writable, and the source data is copied rather than abandoned.
        EnsureWritable();
        // Paths that differ only in letter case count as the same directory, and the call does
        // nothing.
        if (string.Equals(fullSourceDirectory, fullTargetDirectory, StringComparison.OrdinalIgnoreCase))
            return;

        // Nesting is rejected in both directions. For example, source C:\Data with target
        // C:\Data\New gives the relative path "New", which counts as nested.
        if (IsSameOrNestedPath(fullTargetDirectory, fullSourceDirectory) ||
            IsSameOrNestedPath(fullSourceDirectory, fullTargetDirectory))
        {
            throw new InvalidOperationException("Quell- und Zielordner dürfen nicht ineinander liegen.");
        }

        // The target must be empty after it is created, so every later copy with overwrite: false
        // has nothing to collide with.
        Directory.CreateDirectory(fullTargetDirectory);
        if (Directory.EnumerateFileSystemEntries(fullTargetDirectory).Any())
            throw new InvalidOperationException("Der Zielordner ist nicht leer. Bitte einen neuen oder leeren Ordner auswählen.");

        try
        {
            CopyIfExists(Path.Combine(fullSourceDirectory, "list.json"), Path.Combine(fullTargetDirectory, "list.json"));
            CopyIfExists(Path.Combine(fullSourceDirectory, LegacyFileName), Path.Combine(fullTargetDirectory, LegacyFileName));
            // Only folders whose names parse as a GUID are copied; other folders and files beyond
            // the two index files stay behind in the source.
            foreach (var directory in Directory.EnumerateDirectories(fullSourceDirectory))
            {
                var name = Path.GetFileName(directory);
                if (!Guid.TryParse(name, out _)) continue;
                CopyDirectory(directory, Path.Combine(fullTargetDirectory, name));
            }

            // The switch to the new root happens only after every copied byte has been compared
            // with its source.
            VerifyCopiedData(fullSourceDirectory, fullTargetDirectory);
            rootDirectory = fullTargetDirectory;
            try
            {
                saveDataDirectory(fullTargetDirectory);
            }
            catch
            {
                rootDirectory = fullSourceDirectory;
                throw;
            }
            // The source folder is not deleted.
            StatusMessage = $"Companion-Daten wurden sicher nach '{fullTargetDirectory}' kopiert und aktiviert. Die bisherige Quelle bleibt vorerst als Rückfallsicherung erhalten; die Plugin-Konfiguration bleibt unter '{configurationDirectory}'.";
        }
        catch
        {
            // Keep the original files untouched and point the runtime back to them
            // if anything fails during copy/verify/persist.
            rootDirectory = fullSourceDirectory;
            throw;
        }
    }

    /// <summary>
    /// Returns true when candidate equals parent or lies below it. With parent C:\A, candidate
    /// C:\A\B yields "B" (true) and C:\AB yields "..\AB" (false). A folder named "..x" yields "..x"
    /// and still counts as nested, because only ".." and a "..\" prefix count as leaving the
    /// parent.
    /// </summary>
    internal static bool IsSameOrNestedPath(string candidate, string parent)
    {
        var relative = Path.GetRelativePath(parent, candidate);
        // A rooted result means the two paths share no common root, for example different drives,
        // so they are not nested.
        return relative == "." || (!Path.IsPathRooted(relative) && relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal));
    }

    private static void CopyIfExists(string source, string destination)
    {
        if (File.Exists(source)) File.Copy(source, destination, overwrite: false);
    }

    /// <summary>
    /// Recursive copy that throws as soon as a destination file already exists.
    /// </summary>
    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source))
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), overwrite: false);
        foreach (var directory in Directory.EnumerateDirectories(source))
            CopyDirectory(directory, Path.Combine(destination, Path.GetFileName(directory)));
    }

    /// <summary>
    /// Compares whole files byte for byte after reading both into memory; a top-level file that is
    /// missing in the source is skipped, not required.
    /// </summary>
    private static void VerifyCopiedData(string source, string destination)
    {
        foreach (var fileName in new[] { "list.json", LegacyFileName })
        {
            var sourceFile = Path.Combine(source, fileName);
            if (!File.Exists(sourceFile)) continue;
            if (!File.Exists(Path.Combine(destination, fileName)) ||
                !File.ReadAllBytes(sourceFile).AsSpan().SequenceEqual(File.ReadAllBytes(Path.Combine(destination, fileName))))
            {
                throw new IOException($"Die kopierte Datei '{fileName}' konnte nicht verifiziert werden.");
            }
        }

        foreach (var sourceDirectory in Directory.EnumerateDirectories(source).Where(path => Guid.TryParse(Path.GetFileName(path), out _)))
        {
            var destinationDirectory = Path.Combine(destination, Path.GetFileName(sourceDirectory));
            var sourceFiles = Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories).ToArray();
            foreach (var sourceFile in sourceFiles)
            {
                var relative = Path.GetRelativePath(sourceDirectory, sourceFile);
                var destinationFile = Path.Combine(destinationDirectory, relative);
                if (!File.Exists(destinationFile) ||
                    !File.ReadAllBytes(sourceFile).AsSpan().SequenceEqual(File.ReadAllBytes(destinationFile)))
                {
                    throw new IOException($"Die kopierte Companion-Datei '{relative}' konnte nicht verifiziert werden.");
                }
            }

            // Every source file was already found in the destination, so a different total here
            // means the destination holds extra files.
            if (Directory.EnumerateFiles(destinationDirectory, "*", SearchOption.AllDirectories).Count() != sourceFiles.Length)
                throw new IOException($"Die Dateianzahl für Companion '{Path.GetFileName(sourceDirectory)}' stimmt nicht überein.");
        }
    }

    /// <summary>
    /// Creates the folder, writes the profile, constructs its memory store, then updates cache,
    /// summaries and selection, and only then saves index and config. The new companion becomes the
    /// selected one.
    /// </summary>
    public CompanionProfile CreateProfile(string? displayName = null)
    {
        EnsureWritable();
        var profile = new CompanionProfile
        {
            DisplayName = NormalizeDisplayName(displayName),
            CreatedAt = DateTimeOffset.UtcNow,
            UpdatedAt = DateTimeOffset.UtcNow,
        };

        var companionDirectory = GetCompanionDirectory(profile.Id);
        var previousSelectedId = SelectedProfileId;
        Directory.CreateDirectory(companionDirectory);

        try
        {
            WriteProfile(profile);
            // The instance is discarded; an exception from this constructor sends creation into
            // the rollback below.
            _ = new CompanionMemoryStore(rootDirectory, profile.Id);
            loadedProfiles[profile.Id] = profile;
            summaries.Add(ToSummary(profile));
            SelectedProfileId = profile.Id;
            SaveIndex();
            SaveConfig();
            StatusMessage = $"Companion '{profile.DisplayName}' wurde angelegt.";
            return profile;
        }
        catch
        {
            // Rollback restores the in-memory state first, so the best-effort index and config
            // rewrites reflect the state before creation; the folder is deleted last.
            loadedProfiles.Remove(profile.Id);
            summaries.RemoveAll(item => item.Id == profile.Id);
            SelectedProfileId = previousSelectedId;
            try
            {
                SaveIndex();
                SaveConfig();
            }
            catch
            {
                // Preserve the original creation failure.
            }
            DeleteDirectoryIfExists(companionDirectory);
            throw;
        }
    }

    /// <summary>
    /// Returns the cached profile if present and returns null for ids absent from the index without
    /// touching disk. Otherwise it reads, validates and id-checks companionconfig.json before
    /// caching it.
    /// </summary>
    public CompanionProfile? FindProfile(Guid profileId)
    {
        if (loadedProfiles.TryGetValue(profileId, out var cachedProfile))
            return cachedProfile;
        if (summaries.All(item => item.Id != profileId)) return null;

        var profileConfigPath = GetCompanionConfigPath(profileId);
        try
        {
            if (!File.Exists(profileConfigPath))
                throw new InvalidDataException($"Die Konfiguration für Companion {profileId:D} fehlt.");

            var loaded = JsonSerializer.Deserialize<CompanionProfile>(File.ReadAllText(profileConfigPath), JsonOptions)
                ?? throw new InvalidDataException($"Die Konfiguration für Companion {profileId:D} ist leer.");
            ValidateProfile(loaded);
            // A file copied into another companion's folder would pass validation, so its stored
            // id must also match the folder it came from.
            if (loaded.Id != profileId)
                throw new InvalidDataException($"Die Companion-ID in {profileConfigPath} stimmt nicht mit dem Index überein.");

            loadedProfiles[profileId] = loaded;
            // Refreshes the summary from the file, so display and character names in memory can
            // differ from list.json until the next SaveIndex.
            UpdateSummary(loaded);
            try
            {
                // A memory-folder problem only changes the status message; the profile is still
                // returned.
                _ = new CompanionMemoryStore(rootDirectory, profileId);
            }
            catch (Exception ex)
            {
                StatusMessage = $"Companion wurde geladen, aber sein Memory-Ordner ist nicht verfügbar: {ex.Message}";
            }
            return loaded;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            IsWritable = false;
            StatusMessage = $"Companion {profileId:D} konnte nicht sicher geladen werden: {ex.Message} Vorhandene Daten werden nicht überschrieben.";
            return null;
        }
    }

    /// <summary>
    /// Checks only the index, not whether the profile itself can be loaded.
    /// </summary>
    public CompanionMemoryStore GetMemoryStore(Guid companionId)
    {
        if (summaries.All(item => item.Id != companionId))
            throw new InvalidOperationException("Der angeforderte Companion existiert nicht.");
        return new CompanionMemoryStore(rootDirectory, companionId);
    }

    /// <summary>
    /// Loading the profile first means a broken companion config fails here, before any memories
    /// are read.
    /// </summary>
    public string BuildCompanionPrompt(Guid companionId)
    {
        var profile = FindProfile(companionId)
            ?? throw new InvalidOperationException("Der angeforderte Companion konnte nicht geladen werden.");
        var memories = GetMemoryStore(companionId).LoadMemories();
        return CompanionPromptBuilder.Build(profile, memories);
    }

    /// <summary>
    /// Returns false for ids not in the index; if writing config.json fails, the previous selection
    /// is restored before rethrowing.
    /// </summary>
    public bool SelectProfile(Guid profileId)
    {
        EnsureWritable();
        if (summaries.All(item => item.Id != profileId))
            return false;

        var previous = SelectedProfileId;
        SelectedProfileId = profileId;
        try
        {
            SaveConfig();
            StatusMessage = "Aktiver Companion wurde geändert.";
            return true;
        }
        catch
        {
            SelectedProfileId = previous;
            throw;
        }
    }

    /// <summary>
    /// Does nothing when no companion is selected.
    /// </summary>
    public void DeactivateProfile()
    {
        EnsureWritable();
        if (!SelectedProfileId.HasValue)
            return;

        var previous = SelectedProfileId;
        SelectedProfileId = null;
        try
        {
            SaveConfig();
            StatusMessage = "Aktiver Companion wurde deaktiviert.";
        }
        catch
        {
            SelectedProfileId = previous;
            throw;
        }
    }

    /// <summary>
    /// The stored profile supplies Id and CreatedAt, and UpdatedAt is stamped now; the draft is
    /// copied through CreateDraft rather than cached as given. Only the index is rewritten, since
    /// the selection does not change.
    /// </summary>
    public bool UpdateProfile(Guid profileId, CompanionProfile draft)
    {
        EnsureWritable();
        ArgumentNullException.ThrowIfNull(draft);
        // Null here means the id is unknown or its file failed to load; in the second case
        // FindProfile has already switched the store to read-only.
        var previous = FindProfile(profileId);
        if (previous is null) return false;

        if (draft.Id != profileId)
            throw new InvalidOperationException("Die Companion-ID kann im Editor nicht geändert werden.");

        var updated = draft.CreateDraft();
        updated.Id = previous.Id;
        updated.CreatedAt = previous.CreatedAt;
        updated.UpdatedAt = DateTimeOffset.UtcNow;
        updated.DisplayName = NormalizeDisplayName(updated.DisplayName);

        try
        {
            WriteProfile(updated);
            loadedProfiles[profileId] = updated;
            UpdateSummary(updated);
            SaveIndex();
            StatusMessage = $"Companion '{updated.DisplayName}' wurde gespeichert.";
            return true;
        }
        catch
        {
            WriteProfile(previous);
            loadedProfiles[profileId] = previous;
            UpdateSummary(previous);
            try
            {
                SaveIndex();
            }
            catch
            {
                // Preserve the original save failure; the in-memory index is rolled back.
            }
            throw;
        }
    }

    /// <summary>
    /// Refuses to delete the active companion or one flagged for autoload or autostart. The profile
    /// must load successfully first, so its flags can be checked.
    /// </summary>
    public bool DeleteProfile(Guid profileId)
    {
        EnsureWritable();
        var summaryIndex = summaries.FindIndex(item => item.Id == profileId);
        if (summaryIndex < 0)
            return false;

        var removedSummary = summaries[summaryIndex];
        var profileToDelete = FindProfile(profileId)
            ?? throw new InvalidOperationException("Das Companion-Profil konnte nicht sicher geladen werden und wird deshalb nicht gelöscht.");
        if (SelectedProfileId == profileId)
            throw new InvalidOperationException("Ein aktiver Companion kann nicht gelöscht werden. Deaktiviere ihn zuerst.");
        if (profileToDelete.AutoLoadEnabled || profileToDelete.AutoStartEnabled)
            throw new InvalidOperationException("Dieser Companion ist für Autoload oder Autostart vorgemerkt. Deaktiviere diese Option zuerst.");

        var previousSelectedId = SelectedProfileId;
        summaries.RemoveAt(summaryIndex);
        loadedProfiles.Remove(profileId);
        if (SelectedProfileId == profileId)
            SelectedProfileId = summaries.FirstOrDefault()?.Id;

        try
        {
            SaveIndex();
            SaveConfig();
        }
        catch
        {
            // Reinserting at the original position keeps the index order unchanged after the
            // rollback.
            summaries.Insert(summaryIndex, removedSummary);
            loadedProfiles[profileId] = profileToDelete;
            SelectedProfileId = previousSelectedId;
            try
            {
                SaveIndex();
                SaveConfig();
            }
            catch
            {
                // Preserve the original deletion failure; the in-memory index is rolled back.
            }
            throw;
        }

        // The saved index no longer lists the companion, so a folder that is only partly removed
        // is not rolled back into it.
        DeleteDirectoryIfExists(GetCompanionDirectory(profileId));
        StatusMessage = $"Companion '{removedSummary.DisplayName}' wurde gelöscht.";
        return true;
    }

    /// <summary>
    /// Has three outcomes: a missing root makes the store read-only; a missing index leads to
    /// migration or a fresh empty store; an existing index is parsed and validated.
    /// </summary>
    private void Load()
    {
        try
        {
            // A missing root is not created, so an unavailable drive or moved folder never gets a
            // fresh empty store written in its place.
            if (!Directory.Exists(rootDirectory))
            {
                throw new DirectoryNotFoundException($"Der konfigurierte Companion-Datenordner ist nicht verfügbar: {rootDirectory}. Die vorhandenen Daten werden nicht neu angelegt oder überschrieben.");
            }

            if (!File.Exists(IndexPath))
            {
                var legacyPath = Path.Combine(rootDirectory, LegacyFileName);
                if (File.Exists(legacyPath))
                    MigrateLegacyStore();
                else
                {
                    // With neither index nor legacy file present, an empty index and a config are
                    // written so later loads take the normal path.
                    SaveIndex();
                    SaveConfig();
                    StatusMessage = "Noch keine Companion-Profile vorhanden. Lege deinen ersten Companion an.";
                }
                return;
            }

            var index = JsonSerializer.Deserialize<CompanionIndexDocument>(File.ReadAllText(IndexPath), JsonOptions)
                ?? throw new InvalidDataException("list.json ist leer oder ungültig.");
            // Older index versions are accepted as they are; only newer ones stop loading.
            if (index.SchemaVersion > IndexSchemaVersion)
                throw new InvalidDataException($"list.json verwendet ein neueres Schema ({index.SchemaVersion}).");

            summaries.Clear();
            // A null Companions list counts as empty. One empty or repeated GUID rejects the whole
            // index, for example two entries with the same id.
            foreach (var entry in index.Companions ?? [])
            {
                if (entry.Id == Guid.Empty || summaries.Any(item => item.Id == entry.Id))
                    throw new InvalidDataException("list.json enthält eine ungültige oder doppelte Companion-ID.");
                summaries.Add(new CompanionProfileSummary(entry.Id, NormalizeDisplayName(entry.DisplayName), entry.CharacterName ?? string.Empty, entry.UpdatedAt));
            }

            foreach (var summary in summaries)
            {
                try
                {
                    _ = new CompanionMemoryStore(rootDirectory, summary.Id);
                }
                catch (Exception ex)
                {
                    StatusMessage = $"Memory für Companion '{summary.DisplayName}' konnte nicht initialisiert werden: {ex.Message}";
                }
            }

            var config = File.Exists(configPath)
                ? JsonSerializer.Deserialize<GlobalConfig>(File.ReadAllText(configPath), JsonOptions) ?? new GlobalConfig()
                : new GlobalConfig();
            if (config.SchemaVersion > ConfigSchemaVersion)
                throw new InvalidDataException($"config.json verwendet ein neueres Schema ({config.SchemaVersion}).");
            // A selected id missing from the index falls back to the first entry, or to null when
            // the index is empty.
            SelectedProfileId = config.SelectedCompanionId;
            if (SelectedProfileId is { } selectedProfileId && summaries.All(item => item.Id != selectedProfileId))
                SelectedProfileId = summaries.FirstOrDefault()?.Id;
            StatusMessage = $"Companion-Index geladen: {summaries.Count} Eintrag/Einträge. Konfigurationen werden bei Bedarf einzeln geladen.";
            // Config is written only when the file is absent, so a fallback selection is not
            // persisted on an ordinary load.
            if (!File.Exists(configPath))
                SaveConfig();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            // Do not replace an unreadable document with an empty store. That
            // would make the next save destroy otherwise recoverable data.
            IsWritable = false;
            StatusMessage = $"Companion-Speicher konnte nicht sicher geladen werden: {ex.Message} Vorhandene Daten werden nicht überschrieben.";
        }
    }

    /// <summary>
    /// Upgrades the legacy document in its JSON tree, deserializes it, and writes each profile to
    /// its own folder before saving index and config. Exceptions reach Load's catch, which makes
    /// the store read-only.
    /// </summary>
    private void MigrateLegacyStore()
    {
        var legacyPath = Path.Combine(rootDirectory, LegacyFileName);
        var legacyRoot = JsonNode.Parse(File.ReadAllText(legacyPath)) as JsonObject
            ?? throw new InvalidDataException("Die bisherige Companion-Datei ist leer oder ungültig.");
        // A legacy file without schemaVersion is treated as version 1.
        var legacyVersion = legacyRoot["schemaVersion"]?.GetValue<int>() ?? 1;
        if (legacyVersion > LegacyDocumentSchemaVersion)
            throw new InvalidDataException($"Die bisherige Companion-Datei verwendet ein neueres Schema ({legacyVersion}).");

        var legacyDocument = JsonSerializer.Deserialize<LegacyProfileDocument>(
                MigrateLegacyDocument(legacyRoot, legacyVersion).ToJsonString(),
                JsonOptions)
            ?? throw new InvalidDataException("Die bisherige Companion-Datei konnte nicht gelesen werden.");

        var profiles = legacyDocument.Profiles ?? [];
        // Rejects duplicate or empty ids before any folder is created; for example, two profiles
        // sharing one id give a distinct count of 1 against a list count of 2.
        if (profiles.Select(profile => profile.Id).Distinct().Count() != profiles.Count || profiles.Any(profile => profile.Id == Guid.Empty))
            throw new InvalidDataException("Die bisherige Companion-Datei enthält ungültige IDs.");

        var createdDirectories = new List<string>();
        // Recorded so the rollback deletes config.json only if this migration created it.
        var configExisted = File.Exists(configPath);
        try
        {
            foreach (var profile in profiles)
            {
                ValidateProfile(profile);
                var companionDirectory = GetCompanionDirectory(profile.Id);
                Directory.CreateDirectory(companionDirectory);
                createdDirectories.Add(companionDirectory);
                WriteProfile(profile);
                _ = new CompanionMemoryStore(rootDirectory, profile.Id);
                summaries.Add(ToSummary(profile));
            }

            SelectedProfileId = legacyDocument.SelectedProfileId;
            if (SelectedProfileId is { } selectedProfileId && summaries.All(item => item.Id != selectedProfileId))
                SelectedProfileId = summaries.FirstOrDefault()?.Id;
            SaveIndex();
            SaveConfig();
            StatusMessage = $"Migration abgeschlossen: {summaries.Count} Companion(s) wurden in einzelne Dateien aufgeteilt. Die alte Datei bleibt als Sicherung erhalten.";
        }
        catch
        {
            // Rollback removes every created folder and the new index, so the next Load finds no
            // index and tries the migration again.
            summaries.Clear();
            foreach (var directory in createdDirectories) DeleteDirectoryIfExists(directory);
            if (File.Exists(IndexPath)) File.Delete(IndexPath);
            if (!configExisted && File.Exists(configPath)) File.Delete(configPath);
            throw;
        }
    }

    /// <summary>
    /// Rewrites version-1 documents in place; any other version, and a version-1 document without a
    /// "profiles" array, is returned unchanged.
    /// </summary>
    private static JsonObject MigrateLegacyDocument(JsonObject root, int documentVersion)
    {
        if (documentVersion != 1 || root["profiles"] is not JsonArray profiles)
            return root;

        foreach (var profile in profiles.OfType<JsonObject>())
        {
            // A profile without schemaVersion counts as 1, and versions above the supported one
            // stop the migration.
            var schemaVersion = profile["schemaVersion"]?.GetValue<int>() ?? 1;
            if (schemaVersion > CompanionProfile.CurrentSchemaVersion)
                throw new InvalidDataException($"Companion-Schema {schemaVersion} ist neuer als unterstützt.");

            // A missing or non-object appearance is replaced with an empty object, so the moves
            // below always have a target.
            var appearance = profile["appearance"] as JsonObject ?? [];
            profile["appearance"] = appearance;
            if (profile["identity"] is JsonObject identity)
            {
                // Id values move to appearance, name values move into legacyImportedLabels under
                // new keys, and titleName becomes epithet unless an epithet is already set.
                MoveIdentityValue(identity, appearance, "raceId");
                MoveIdentityValue(identity, appearance, "tribeId");
                MoveIdentityValue(identity, appearance, "genderId");
                var labels = appearance["legacyImportedLabels"] as JsonObject ?? [];
                appearance["legacyImportedLabels"] = labels;
                MoveLegacyLabel(identity, labels, "raceName", "race");
                MoveLegacyLabel(identity, labels, "tribeName", "tribe");
                MoveLegacyLabel(identity, labels, "genderName", "gender");
                MoveLegacyLabel(identity, labels, "worldName", "legacyWorld");
                MoveLegacyLabel(identity, labels, "worldId", "legacyWorldId");
                MoveLegacyLabel(identity, labels, "titleId", "legacyTitleId");
                if (identity.TryGetPropertyValue("titleName", out var legacyEpithet))
                {
                    identity.Remove("titleName");
                    identity["epithet"] ??= legacyEpithet?.DeepClone();
                }
                // Removes the listed keys from identity, whether or not a move above already took
                // them out.
                foreach (var obsolete in new[] { "raceName", "tribeName", "genderName", "worldName", "worldId", "raceId", "tribeId", "genderId", "titleId" })
                    identity.Remove(obsolete);
            }
            // Ensures the key exists with an empty string when it is missing or holds JSON null.
            if (appearance["bodyTypeId"] is null) appearance["bodyTypeId"] = string.Empty;
            profile["schemaVersion"] = CompanionProfile.CurrentSchemaVersion;
        }
        root["schemaVersion"] = LegacyDocumentSchemaVersion;
        return root;
    }

    /// <summary>
    /// Always removes the key from identity, but an existing non-null value in appearance wins over
    /// the moved one.
    /// </summary>
    private static void MoveIdentityValue(JsonObject identity, JsonObject appearance, string propertyName)
    {
        if (!identity.TryGetPropertyValue(propertyName, out var value)) return;
        identity.Remove(propertyName);
        appearance[propertyName] ??= value?.DeepClone();
    }

    /// <summary>
    /// Null or blank values are dropped, and a non-blank value overwrites any label already stored
    /// under the target key.
    /// </summary>
    private static void MoveLegacyLabel(JsonObject identity, JsonObject labels, string sourceName, string targetName)
    {
        if (!identity.TryGetPropertyValue(sourceName, out var value)) return;
        identity.Remove(sourceName);
        if (value is not null && !string.IsNullOrWhiteSpace(value.ToString()))
            labels[targetName] = value.DeepClone();
    }

    /// <summary>
    /// Requires an exact schema match, then normalizes the display name and fills null sections and
    /// dictionaries in place on the passed object.
    /// </summary>
    private void ValidateProfile(CompanionProfile profile)
    {
        if (profile.SchemaVersion != CompanionProfile.CurrentSchemaVersion)
            throw new InvalidDataException($"Companion '{profile.DisplayName}' verwendet ein nicht unterstütztes Schema ({profile.SchemaVersion}).");
        profile.DisplayName = NormalizeDisplayName(profile.DisplayName);
        profile.Identity ??= new CharacterIdentity();
        profile.Appearance ??= new CharacterAppearance();
        profile.Personality ??= new CompanionPersonality();
        profile.Appearance.LegacyImportedLabels ??= new Dictionary<string, string>(StringComparer.Ordinal);
        profile.Appearance.CustomizationOptions ??= new Dictionary<string, int>(StringComparer.Ordinal);
        profile.Appearance.CustomColorOverridesHex ??= new Dictionary<string, string>(StringComparer.Ordinal);
        profile.Appearance.EquipmentSlots ??= new Dictionary<string, EquipmentAppearance>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Validation runs before every write, so the null sections are filled in before they are
    /// saved.
    /// </summary>
    private void WriteProfile(CompanionProfile profile)
    {
        ValidateProfile(profile);
        WriteJsonAtomically(GetCompanionConfigPath(profile.Id), profile);
    }

    /// <summary>
    /// Rebuilds the whole index from summaries; the file never holds more than the in-memory list.
    /// </summary>
    private void SaveIndex()
    {
        var document = new CompanionIndexDocument
        {
            SchemaVersion = IndexSchemaVersion,
            Companions = summaries.Select(item => new CompanionIndexEntry
            {
                Id = item.Id,
                DisplayName = item.DisplayName,
                CharacterName = item.CharacterName,
                UpdatedAt = item.UpdatedAt,
            }).ToList(),
        };
        WriteJsonAtomically(IndexPath, document);
    }

    private void SaveConfig()
    {
        WriteJsonAtomically(configPath, new GlobalConfig
        {
            SchemaVersion = ConfigSchemaVersion,
            SelectedCompanionId = SelectedProfileId,
        });
    }

    /// <summary>
    /// Replaces the summary for the same id or appends one, so index order is kept for known ids.
    /// </summary>
    private void UpdateSummary(CompanionProfile profile)
    {
        var summary = ToSummary(profile);
        var index = summaries.FindIndex(item => item.Id == profile.Id);
        if (index < 0)
        {
            summaries.Add(summary);
            return;
        }

        summaries[index] = summary;
    }

    /// <summary>
    /// Every caller in this class passes a profile that has already gone through ValidateProfile,
    /// which guarantees Identity is not null.
    /// </summary>
    private static CompanionProfileSummary ToSummary(CompanionProfile profile) =>
        new(profile.Id, profile.DisplayName, profile.Identity.CharacterName, profile.UpdatedAt);

    /// <summary>
    /// The "D" format gives the hyphenated 36-character form, which Guid.TryParse accepts when
    /// folders are filtered during copy and verify.
    /// </summary>
    private string GetCompanionDirectory(Guid id) => Path.Combine(rootDirectory, id.ToString("D"));

    private string GetCompanionConfigPath(Guid id) => Path.Combine(
        GetCompanionDirectory(id),
        "companionconfig.json");

    /// <summary>
    /// Writes to a sibling file, such as list.json.tmp, and then moves it over the target, so an
    /// interrupted write leaves the previous file intact. The finally block removes any leftover
    /// temporary file.
    /// </summary>
    private static void WriteJsonAtomically<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporaryPath = path + ".tmp";
        try
        {
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(value, JsonOptions));
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    private static void DeleteDirectoryIfExists(string path)
    {
        if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
    }

    /// <summary>
    /// The status message of the failure that made the store read-only becomes the exception text.
    /// </summary>
    private void EnsureWritable()
    {
        if (!IsWritable)
            throw new InvalidOperationException(StatusMessage);
    }

    /// <summary>
    /// Trims the name, falls back to the default for null or blank input, and keeps at most 64
    /// characters. For example, "  Lyra  " becomes "Lyra", and a 70-character name keeps its first
    /// 64.
    /// </summary>
    private static string NormalizeDisplayName(string? value)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
            return "Neuer Companion";
        return trimmed.Length > 64 ? trimmed[..64] : trimmed;
    }
}
