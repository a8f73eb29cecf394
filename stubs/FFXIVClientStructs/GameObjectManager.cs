// Stand-in for FFXIVClientStructs.FFXIV.Client.Game.Object.GameObjectManager: the global object table with its
// 819 index-sorted slots, living in native memory filled by FFXIVClientStructs.StandIn.NativeGameMemory.
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using FFXIVClientStructs.Interop;

namespace FFXIVClientStructs.FFXIV.Client.Game.Object;

[StructLayout(LayoutKind.Sequential)]
public unsafe struct GameObjectManager
{
    public const int ObjectCapacity = 819;

    internal static GameObjectManager* instance;

    public ObjectArrays Objects;

    /// <summary>
    /// Returns the pointer NativeGameMemory.Build stored, null before any build, not the game's
    /// static address.
    /// </summary>
    public static GameObjectManager* Instance() => instance;

    [StructLayout(LayoutKind.Sequential)]
    public struct ObjectArrays
    {
        private SortedSlots indexSorted;

        [UnscopedRef]
        public Span<Pointer<GameObject>> IndexSorted => this.indexSorted;
    }

    [InlineArray(ObjectCapacity)]
    private struct SortedSlots
    {
        private Pointer<GameObject> first;
    }
}
