using System.Text.Json;

namespace NormeFen.Aetheris.Characters;

/// <summary>
/// Reads the memories of one companion. They live in the companion's own folder as
/// "&lt;root&gt;/&lt;id&gt;/memory/memories.json", so moving or deleting the companion folder takes its
/// memories along.
/// </summary>
internal sealed class CompanionMemoryStore
{
    private const int MemorySchemaVersion = 1;
    private readonly Guid companionId;
    private readonly string memoriesPath;

    public CompanionMemoryStore(string rootDirectory, Guid companionId)
    {
        if (string.IsNullOrWhiteSpace(rootDirectory))
            throw new ArgumentException("Ein Datenordner ist erforderlich.", nameof(rootDirectory));
        if (companionId == Guid.Empty)
            throw new ArgumentException("Eine gültige Companion-ID ist erforderlich.", nameof(companionId));

        this.companionId = companionId;
        var companionDirectory = Path.Combine(Path.GetFullPath(rootDirectory), companionId.ToString("D"));
        var memoryDirectory = Path.Combine(companionDirectory, "memory");
        memoriesPath = Path.Combine(memoryDirectory, "memories.json");

        // Only the memory subfolder is created. A missing companion folder is reported instead of
        // recreated, so a disconnected drive or a deleted companion does not come back as an
        // empty folder.
        if (!Directory.Exists(companionDirectory))
            throw new DirectoryNotFoundException($"Der Ordner für Companion {companionId:D} ist nicht verfügbar: {companionDirectory}");
        Directory.CreateDirectory(memoryDirectory);
    }

    public IReadOnlyList<CompanionMemoryEntry> LoadMemories()
    {
        // No file yet simply means that nothing has been remembered so far.
        if (!File.Exists(memoriesPath))
            return [];

        var collection = JsonSerializer.Deserialize<CompanionMemoryCollection>(File.ReadAllText(memoriesPath), CompanionProfileStore.JsonOptions)
            ?? throw new InvalidDataException("memories.json ist leer oder ungültig.");
        // A newer schema is refused rather than read, because saving it again would drop fields
        // this version does not know.
        if (collection.SchemaVersion > MemorySchemaVersion)
            throw new InvalidDataException($"memories.json verwendet ein neueres Schema ({collection.SchemaVersion}).");
        // A file copied from another companion folder must not leak its memories into this
        // companion's prompt.
        if (collection.CompanionId != companionId)
            throw new InvalidDataException($"Die Companion-ID in {memoriesPath} stimmt nicht mit dem Companion {companionId:D} überein.");

        // Entries of another companion are left to CompanionPromptBuilder, which filters them out.
        return collection.Entries ?? [];
    }
}
