using System.Globalization;
using System.IO.Compression;

namespace NormeFen.Aetheris;

/// <summary>
/// Statistics and cleanup for Ætheris data folders. Only list.json, companion-profiles.json and
/// GUID-named companion folders count as Ætheris data, the same rule CompanionProfileStore uses
/// when it moves data. config.json and every other file in a folder are never counted or touched.
/// </summary>
internal static class AetherisDataMaintenance
{
    public readonly record struct DataStatistics(bool Available, int FileCount, long TotalBytes, string Error);

    private static readonly string[] IndexFileNames = ["list.json", "companion-profiles.json"];
    private static readonly string[] ByteUnits = ["KB", "MB", "GB", "TB"];
    /// <summary>
    /// A fixed decimal comma, so the text does not depend on the culture the game runs with.
    /// </summary>
    private static readonly NumberFormatInfo GermanNumberFormat = new() { NumberDecimalSeparator = "," };

    /// <summary>
    /// Never throws. It is called every frame while an old source is pending, so any failure is
    /// returned as a German message instead.
    /// </summary>
    public static DataStatistics TryGetStatistics(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
            return new DataStatistics(false, 0, 0, "Es ist kein Ordner angegeben.");

        try
        {
            var fullDirectory = Path.GetFullPath(directory);
            if (!Directory.Exists(fullDirectory))
                return new DataStatistics(false, 0, 0, $"Der Ordner '{fullDirectory}' ist nicht vorhanden.");

            var (files, _) = CollectAetherisData(fullDirectory);
            var totalBytes = files.Sum(file => new FileInfo(file).Length);
            return new DataStatistics(true, files.Count, totalBytes, string.Empty);
        }
        catch (Exception ex)
        {
            return new DataStatistics(false, 0, 0, $"Der Ordner konnte nicht gelesen werden: {ex.Message}");
        }
    }

    /// <summary>
    /// Examples: 512 becomes "512 B", 1536 becomes "1,5 KB" and 3355443 becomes "3,2 MB". A value
    /// that would round up to 1024 moves on to the next unit, so 1048575 gives "1,0 MB".
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        double value = bytes;
        var unit = -1;
        while (Math.Round(value, 1) >= 1024 && unit < ByteUnits.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        return unit < 0
            ? $"{bytes} B"
            : $"{value.ToString("0.0", GermanNumberFormat)} {ByteUnits[unit]}";
    }

    /// <summary>
    /// Removes the Ætheris data from a folder the store no longer uses. With a backup path, a ZIP
    /// of exactly the files to be removed is written first, and nothing is removed if that fails.
    /// Every refusal and failure throws, and the caller shows the message.
    /// </summary>
    public static void CleanupPreviousDataDirectory(string previousDirectory, string activeDirectory, string? backupZipPath)
    {
        if (string.IsNullOrWhiteSpace(previousDirectory))
            throw new InvalidOperationException("Es ist keine alte Datenquelle angegeben.");
        if (string.IsNullOrWhiteSpace(activeDirectory))
            throw new InvalidOperationException("Der aktive Datenordner ist unbekannt. Die Bereinigung wird aus Sicherheitsgründen abgebrochen.");

        var fullPreviousDirectory = Path.GetFullPath(previousDirectory);
        var fullActiveDirectory = Path.GetFullPath(activeDirectory);
        if (!Directory.Exists(fullPreviousDirectory))
            throw new InvalidOperationException($"Die alte Datenquelle '{fullPreviousDirectory}' ist nicht vorhanden.");
        // The same-folder check ignores case like CompanionProfileStore.ChangeDataDirectory. The
        // nesting check runs in both directions, so a cleanup can never reach into the active
        // data, and the active data can never sit inside a folder being cleaned.
        if (string.Equals(Path.TrimEndingDirectorySeparator(fullPreviousDirectory), Path.TrimEndingDirectorySeparator(fullActiveDirectory), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Die alte Datenquelle ist der aktive Datenordner und wird nicht bereinigt.");
        if (IsSameOrNestedPath(fullPreviousDirectory, fullActiveDirectory) ||
            IsSameOrNestedPath(fullActiveDirectory, fullPreviousDirectory))
        {
            throw new InvalidOperationException("Alte Datenquelle und aktiver Datenordner dürfen nicht ineinander liegen.");
        }

        string? fullBackupPath = null;
        // Null means no backup was requested. A blank path with the backup option on is refused
        // instead of silently skipping the backup.
        if (backupZipPath is not null)
        {
            if (string.IsNullOrWhiteSpace(backupZipPath))
                throw new InvalidOperationException("Bitte einen Pfad für die Backup-Datei angeben.");
            var expandedBackupPath = Environment.ExpandEnvironmentVariables(backupZipPath.Trim());
            // A relative path would resolve against the working folder of the game, which the
            // user cannot see, so only absolute paths are accepted.
            if (!Path.IsPathFullyQualified(expandedBackupPath))
                throw new InvalidOperationException("Die Backup-Datei muss als absoluter Pfad angegeben werden.");
            fullBackupPath = Path.GetFullPath(expandedBackupPath);
            if (IsSameOrNestedPath(fullBackupPath, fullPreviousDirectory))
                throw new InvalidOperationException("Die Backup-Datei darf nicht im zu bereinigenden Ordner liegen.");
            if (File.Exists(fullBackupPath) || Directory.Exists(fullBackupPath))
                throw new InvalidOperationException($"Am Backup-Pfad '{fullBackupPath}' existiert bereits eine Datei. Sie wird nicht überschrieben.");
        }

        // The list is collected once, so the backup holds exactly what is removed afterwards.
        var (files, companionDirectories) = CollectAetherisData(fullPreviousDirectory);
        if (fullBackupPath is not null)
            WriteBackup(fullPreviousDirectory, fullBackupPath, files, companionDirectories);

        try
        {
            // The index files go first. A folder that was only partly cleaned then no longer looks
            // like a usable data folder, and the pending cleanup can simply be run again.
            foreach (var fileName in IndexFileNames)
            {
                var path = Path.Combine(fullPreviousDirectory, fileName);
                if (File.Exists(path)) File.Delete(path);
            }
            foreach (var directory in companionDirectories)
                Directory.Delete(directory, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new IOException($"Die alte Datenquelle konnte nicht vollständig bereinigt werden: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Returns the Ætheris files in a folder and its GUID-named companion folders. Folders with
    /// other names, and files other than the two index files, are left out.
    /// </summary>
    private static (List<string> Files, List<string> CompanionDirectories) CollectAetherisData(string directory)
    {
        var files = IndexFileNames
            .Select(fileName => Path.Combine(directory, fileName))
            .Where(File.Exists)
            .ToList();
        var companionDirectories = Directory.EnumerateDirectories(directory)
            .Where(path => Guid.TryParse(Path.GetFileName(path), out _))
            .ToList();
        foreach (var companionDirectory in companionDirectories)
            files.AddRange(Directory.EnumerateFiles(companionDirectory, "*", SearchOption.AllDirectories));
        return (files, companionDirectories);
    }

    private static void WriteBackup(string sourceDirectory, string backupPath, List<string> files, List<string> companionDirectories)
    {
        // Empty folders are stored as folder entries, so the archive also restores folders that
        // the cleanup removes without any file in them.
        var emptyDirectories = companionDirectories
            .SelectMany(directory => Directory.EnumerateDirectories(directory, "*", SearchOption.AllDirectories).Prepend(directory))
            .Where(directory => !Directory.EnumerateFileSystemEntries(directory).Any())
            .ToList();
        var created = false;
        try
        {
            // CreateNew fails if a file appeared at the path after the check above, so an existing
            // file is never overwritten.
            using (var stream = new FileStream(backupPath, FileMode.CreateNew, FileAccess.Write))
            {
                created = true;
                using var archive = new ZipArchive(stream, ZipArchiveMode.Create);
                foreach (var file in files)
                    archive.CreateEntryFromFile(file, ToEntryName(sourceDirectory, file), CompressionLevel.Optimal);
                foreach (var directory in emptyDirectories)
                    archive.CreateEntry(ToEntryName(sourceDirectory, directory) + "/");
            }

            // The archive is read back before anything is removed. Every file must be in it with
            // its full length.
            using var written = ZipFile.OpenRead(backupPath);
            var lengths = written.Entries.ToDictionary(entry => entry.FullName, entry => entry.Length, StringComparer.Ordinal);
            foreach (var file in files)
            {
                if (!lengths.TryGetValue(ToEntryName(sourceDirectory, file), out var length) || length != new FileInfo(file).Length)
                    throw new IOException($"Die Datei '{Path.GetRelativePath(sourceDirectory, file)}' konnte im Backup nicht verifiziert werden.");
            }
        }
        catch (Exception ex)
        {
            // Only a file this call created is removed. A file that was already there stays.
            if (created)
            {
                try
                {
                    File.Delete(backupPath);
                }
                catch
                {
                    // Preserve the original backup failure.
                }
            }
            throw new IOException($"Das ZIP-Backup konnte nicht erstellt werden: {ex.Message} Es wurden keine Daten entfernt.", ex);
        }
    }

    /// <summary>
    /// ZIP entries always use "/" as separator, e.g. "3f2c…\memory\memories.json" on Windows
    /// becomes "3f2c…/memory/memories.json".
    /// </summary>
    private static string ToEntryName(string sourceDirectory, string path) =>
        Path.GetRelativePath(sourceDirectory, path).Replace(Path.DirectorySeparatorChar, '/');

    /// <summary>
    /// The same rule as CompanionProfileStore.IsSameOrNestedPath: "." means the same folder, while
    /// "..", a "..\" prefix or a rooted result (another drive) means outside.
    /// </summary>
    private static bool IsSameOrNestedPath(string candidate, string parent)
    {
        var relative = Path.GetRelativePath(parent, candidate);
        return relative == "." || (!Path.IsPathRooted(relative) && relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal));
    }
}
