// The game's side of the host: what the client would hold (session flags, the local player, its native
// objects, the other plug-in's collections), read from a JSON file such as stubs/game.json.
using System.Text.Json;
using System.Text.Json.Serialization;
using FFXIVClientStructs.StandIn;

namespace Aetheris.Host;

internal sealed class GameState
{
    public bool LoggedIn { get; set; }
    public bool GPose { get; set; }
    public bool PvP { get; set; }
    public LocalPlayerState? LocalPlayer { get; set; }
    public NativeGameState? Native { get; set; }
    public PenumbraState Penumbra { get; set; } = new();

    public static GameState Load(string path) => JsonSerializer.Deserialize<GameState>(
        File.ReadAllText(path),
        new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
        }) ?? throw new InvalidDataException($"{path} holds no game state.");
}

internal sealed class LocalPlayerState
{
    public ushort ObjectIndex { get; set; }
    public int[] Customize { get; set; } = [];
}

internal sealed class PenumbraState
{
    public int[] ApiVersion { get; set; } = [5, 0];
    public Dictionary<Guid, string> Collections { get; set; } = [];
}
