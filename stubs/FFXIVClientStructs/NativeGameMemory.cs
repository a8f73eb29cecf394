// Stand-in builder (no counterpart in FFXIVClientStructs): lays out ClientObjectManager, GameObjectManager and
// GameObjects in native memory from the "native" section of a game-state file.
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using FFXIVClientStructs.FFXIV.Client.Game.Object;

namespace FFXIVClientStructs.StandIn;

/// <summary>The "native" section of a game-state file (camelCase JSON).</summary>
public sealed class NativeGameState
{
    public uint BattleCharaSize { get; set; }
    public List<NativeBattleCharaState> BattleCharas { get; set; } = [];
    /// <summary>Slot in the 819-slot index-sorted table → object name.</summary>
    public Dictionary<int, string> IndexSorted { get; set; } = [];
    public NativeFunctionOffsets FunctionOffsets { get; set; } = new();
}

/// <summary>One ClientObjectManager entry: its position in BattleCharas and the object it holds.</summary>
public sealed class NativeBattleCharaState
{
    public int Position { get; set; }
    public string? Object { get; set; }
    public uint Index { get; set; }
    public uint MemoryIndex { get; set; }
    public byte ObjectKind { get; set; }
}

/// <summary>Offsets from the main module base, as "0x…" hex or decimal strings; missing or 0 = unresolved.</summary>
public sealed class NativeFunctionOffsets
{
    public string? CreateBattleCharacter { get; set; }
    public string? GetObjectByIndex { get; set; }
    public string? GetIndexByObject { get; set; }
    public string? DeleteObjectByIndex { get; set; }
    public string? CalculateNextAvailableIndex { get; set; }
}

public static unsafe class NativeGameMemory
{
    public const string LocalObjectName = "local";

    private static readonly object Gate = new();
    private static readonly List<nint> Allocations = [];

    /// <summary>
    /// Frees the previous layout, then builds a new one from <paramref name="state"/> (null = no managers, all
    /// addresses 0). Returns the address of the object named "local", or 0.
    /// </summary>
    public static nint Build(NativeGameState? state)
    {
        lock (Gate)
        {
            Free();
            if (state is null)
                return 0;

            var objects = new Dictionary<string, nint>(StringComparer.Ordinal);
            GameObject* ObjectNamed(string name)
            {
                if (!objects.TryGetValue(name, out var address))
                {
                    address = Alloc((nuint)sizeof(GameObject));
                    ((GameObject*)address)->ObjectIndex = 0xFFFF;
                    objects[name] = address;
                }
                return (GameObject*)address;
            }

            var client = (ClientObjectManager*)Alloc((nuint)sizeof(ClientObjectManager));
            var game = (GameObjectManager*)Alloc((nuint)sizeof(GameObjectManager));

            client->BattleCharaSize = state.BattleCharaSize;
            if (state.BattleCharaSize > 0)
                client->BattleCharaMemory = (void*)Alloc((nuint)state.BattleCharaSize * ClientObjectManager.BattleCharaCapacity);

            var entries = client->BattleCharas;
            foreach (var chara in state.BattleCharas)
            {
                if (chara.Position < 0 || chara.Position >= entries.Length)
                    throw new ArgumentException($"battleCharas position {chara.Position} is outside 0–{entries.Length - 1}.");
                ref var entry = ref entries[chara.Position];
                entry.BattleChara = string.IsNullOrEmpty(chara.Object) ? null : ObjectNamed(chara.Object);
                entry.Index = chara.Index;
                entry.MemoryIndex = chara.MemoryIndex;
                entry.ObjectKind = chara.ObjectKind;
                if (entry.BattleChara != null)
                    entry.BattleChara->ObjectKind = chara.ObjectKind;
            }

            var sorted = game->Objects.IndexSorted;
            foreach (var (slot, name) in state.IndexSorted.OrderBy(pair => pair.Key))
            {
                if (slot < 0 || slot >= sorted.Length)
                    throw new ArgumentException($"indexSorted slot {slot} is outside 0–{sorted.Length - 1}.");
                if (string.IsNullOrEmpty(name))
                    continue;
                var obj = ObjectNamed(name);
                sorted[slot].Value = obj;
                if (obj->ObjectIndex == 0xFFFF)
                    obj->ObjectIndex = (ushort)slot;
            }

            ClientObjectManager.instance = client;
            GameObjectManager.instance = game;

            var offsets = state.FunctionOffsets ?? new NativeFunctionOffsets();
            // Function addresses come from the file's offsets added to this process's main module
            // base, whereas FFXIVClientStructs resolves them by scanning the game module for
            // signatures; an offset that is missing, blank or 0, or a module base of 0, leaves the
            // address at 0.
            var moduleBase = GetMainModuleBase();
            SetAddress(ClientObjectManager.Addresses.CreateBattleCharacter, moduleBase, offsets.CreateBattleCharacter);
            SetAddress(ClientObjectManager.Addresses.GetObjectByIndex, moduleBase, offsets.GetObjectByIndex);
            SetAddress(ClientObjectManager.Addresses.GetIndexByObject, moduleBase, offsets.GetIndexByObject);
            SetAddress(ClientObjectManager.Addresses.DeleteObjectByIndex, moduleBase, offsets.DeleteObjectByIndex);
            SetAddress(ClientObjectManager.Addresses.CalculateNextAvailableIndex, moduleBase, offsets.CalculateNextAvailableIndex);

            return objects.GetValueOrDefault(LocalObjectName);
        }
    }

    private static nint Alloc(nuint size)
    {
        var address = (nint)NativeMemory.AllocZeroed(size);
        Allocations.Add(address);
        return address;
    }

    private static void Free()
    {
        ClientObjectManager.instance = null;
        GameObjectManager.instance = null;
        ClientObjectManager.Addresses.CreateBattleCharacter.Value = 0;
        ClientObjectManager.Addresses.GetObjectByIndex.Value = 0;
        ClientObjectManager.Addresses.GetIndexByObject.Value = 0;
        ClientObjectManager.Addresses.DeleteObjectByIndex.Value = 0;
        ClientObjectManager.Addresses.CalculateNextAvailableIndex.Value = 0;
        foreach (var address in Allocations)
            NativeMemory.Free((void*)address);
        Allocations.Clear();
    }

    private static nint GetMainModuleBase()
    {
        using var process = Process.GetCurrentProcess();
        return process.MainModule?.BaseAddress ?? 0;
    }

    private static void SetAddress(Interop.Address address, nint moduleBase, string? offsetText)
    {
        var offset = ParseOffset(offsetText);
        address.Value = offset == 0 || moduleBase == 0 ? 0 : moduleBase + offset;
    }

    private static nint ParseOffset(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0;
        text = text.Trim();
        return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? nint.Parse(text.AsSpan(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture)
            : nint.Parse(text, NumberStyles.None, CultureInfo.InvariantCulture);
    }
}
