using Aetheris.Host;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Aetheris.Tests;

/// <summary>
/// Loads Ætheris through the host's loading code on a fresh config folder, with the sample game
/// state and game data unless others are given. The plug-in's services and ImGui are global, so
/// tests run one at a time.
/// </summary>
internal sealed class TestHost : IDisposable
{
    public static readonly string RepositoryRoot = FindRepositoryRoot(AppContext.BaseDirectory);
    public static readonly string SampleGameState = Path.Combine(RepositoryRoot, "stubs", "game.json");
    public static readonly string SampleGameData = Path.Combine(RepositoryRoot, "stubs", "gamedata");

    private readonly bool ownsConfigDirectory;

    public TestHost(string? gameState = null, string? configDirectory = null, string? gameData = null)
    {
        ownsConfigDirectory = configDirectory is null;
        ConfigDirectory = configDirectory ?? NewDirectory();
        Host = new PluginHost(gameState ?? SampleGameState, gameData ?? SampleGameData, ConfigDirectory);
    }

    public string ConfigDirectory { get; }
    public PluginHost Host { get; }

    /// <summary>
    /// The plug-in's own folder in the loader's config folder: its default data folder.
    /// </summary>
    public string PluginDirectory => Path.Combine(ConfigDirectory, "Aetheris");

    /// <summary>
    /// Carries out each command as the host does and returns all they printed.
    /// </summary>
    public string Run(params string[] commands) => string.Join("\n", commands.Select(Host.Execute));

    /// <summary>
    /// Queues the inputs, then draws one frame and returns its text.
    /// </summary>
    public string Frame(params string[] inputs) => Run([.. inputs, "frame"]);

    public static string NewDirectory()
    {
        var path = Path.Combine(Path.GetTempPath(), "aetheris-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public void Dispose()
    {
        Host.Dispose();
        if (ownsConfigDirectory)
            Directory.Delete(ConfigDirectory, recursive: true);
    }

    private static string FindRepositoryRoot(string start)
    {
        for (var directory = new DirectoryInfo(start); directory is not null; directory = directory.Parent)
        {
            if (File.Exists(Path.Combine(directory.FullName, "Aetheris.slnx")))
                return directory.FullName;
        }

        throw new DirectoryNotFoundException("Aetheris.slnx not found above " + start);
    }
}
