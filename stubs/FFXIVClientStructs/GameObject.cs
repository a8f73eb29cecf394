// Stand-in for FFXIVClientStructs.FFXIV.Client.Game.Object.GameObject: a small fixed-size native object.
using System.Runtime.InteropServices;

namespace FFXIVClientStructs.FFXIV.Client.Game.Object;

[StructLayout(LayoutKind.Explicit, Size = 0x40)]
public struct GameObject
{
    [FieldOffset(0x00)] public uint EntityId;
    [FieldOffset(0x04)] public ushort ObjectIndex;
    [FieldOffset(0x06)] public byte ObjectKind;
}
