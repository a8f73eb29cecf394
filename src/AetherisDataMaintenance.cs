using System.Globalization;
using System.IO.Compression;
using NormeFen.Aetheris.Characters;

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
    /// Examples: 512 becomes "512 B", 1536 becomes "1,5 KB" and 3355443 becomes "3,2 MB".
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
            return $"{bytes} B";

        double value = bytes;
        var unit = -1;
        while (value >= 1024 && unit < ByteUnits.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        return $"{value.ToString("0.0", GermanNumberFormat)} {ByteUnits[unit]}";
    }

    /// <summary>
    /// Removes the Ætheris data from a folder the store no longer uses. With a backup path, a ZIP
    /// of exactly the files to be removed is written first, and nothing is removed if that fails.
    /// Every refusal and failure throws, and the caller shows the message.
    /// </summary>
    public static void CleanupPreviousDataDirectory(string previousDirectory, string activeDirectory, string? backupZipPath)
    {
        if (string.IsNullOrWhiteSpace(previousDirectory) || !Directory.Exists(previousDirectory))
            throw new InvalidOperationException($"Die alte Datenquelle '{previousDirectory}' ist nicht vorhanden.");

        var fullPreviousDirectory = Path.GetFullPath(previousDirectory);
        var fullActiveDirectory = Path.GetFullPath(activeDirectory);
        // Checked in both directions, so a cleanup can never reach into the active data, and the
        // active data can never sit inside a folder being cleaned.
        if (CompanionProfileStore.IsSameOrNestedPath(fullPreviousDirectory, fullActiveDirectory) ||
            CompanionProfileStore.IsSameOrNestedPath(fullActiveDirectory, fullPreviousDirectory))
        {
            throw new InvalidOperationException("Alte Datenquelle und aktiver Datenordner dürfen nicht identisch sein oder ineinander liegen.");
        }

        // The list is collected once, so the backup holds exactly what is removed afterwards.
        var (files, companionDirectories) = CollectAetherisData(fullPreviousDirectory);
        if (backupZipPath is not null)
        {
            try
            {
                // CreateNew never overwrites a file that is already there.
                using var stream = new FileStream(Path.GetFullPath(backupZipPath), FileMode.CreateNew);
                using var archive = new ZipArchive(stream, ZipArchiveMode.Create);
                foreach (var file in files)
                    archive.CreateEntryFromFile(file, Path.GetRelativePath(fullPreviousDirectory, file).Replace(Path.DirectorySeparatorChar, '/'));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                throw new IOException($"Das ZIP-Backup konnte nicht erstellt werden: {ex.Message} Es wurden keine Daten entfernt.", ex);
            }
        }

        foreach (var fileName in IndexFileNames)
            File.Delete(Path.Combine(fullPreviousDirectory, fileName));
        foreach (var directory in companionDirectories)
            Directory.Delete(directory, recursive: true);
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
}
