// Stand-in for FFXIVClientStructs.FFXIV.Client.Game.Object.ClientObjectManager: the client-side battle-chara
// storage, living in native memory filled by FFXIVClientStructs.StandIn.NativeGameMemory.
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using FFXIVClientStructs.Interop;

namespace FFXIVClientStructs.FFXIV.Client.Game.Object;

[StructLayout(LayoutKind.Sequential)]
public unsafe struct ClientObjectManager
{
    public const int BattleCharaCapacity = 100;

    internal static ClientObjectManager* instance;

    public void* BattleCharaMemory;
    public uint BattleCharaSize;
    private BattleCharaEntryArray battleCharas;

    public static ClientObjectManager* Instance() => instance;

    [UnscopedRef]
    public Span<BattleCharaEntry> BattleCharas => this.battleCharas;

    /// <summary>Position of the entry holding <paramref name="obj"/>, or 0xFFFFFFFF when none does.</summary>
    public uint GetIndexByObject(GameObject* obj)
    {
        // Unlike the library, where this calls the game's own function, the stub scans the
        // BattleCharas entries and compares pointers; a null object never matches.
        var entries = this.BattleCharas;
        for (var i = 0; i < entries.Length; i++)
        {
            if (obj != null && entries[i].BattleChara == obj)
                return (uint)i;
        }

        return 0xFFFFFFFF;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BattleCharaEntry
    {
        public GameObject* BattleChara;
        public uint Index;
        public uint MemoryIndex;
        public byte ObjectKind;
    }

    [InlineArray(BattleCharaCapacity)]
    private struct BattleCharaEntryArray
    {
        private BattleCharaEntry first;
    }

    public static class Addresses
    {
        public static readonly Address CreateBattleCharacter = new();
        public static readonly Address GetObjectByIndex = new();
        public static readonly Address GetIndexByObject = new();
        public static readonly Address DeleteObjectByIndex = new();
        public static readonly Address CalculateNextAvailableIndex = new();
    }
}
