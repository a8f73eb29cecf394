// Stand-in for FFXIVClientStructs.Interop: a typed pointer slot and a resolved function address.
namespace FFXIVClientStructs.Interop;

/// <summary>One pointer-sized slot holding a T*.</summary>
public unsafe struct Pointer<T> where T : unmanaged
{
    public T* Value;

    public static implicit operator T*(Pointer<T> pointer) => pointer.Value;
    public static implicit operator Pointer<T>(T* value) => new() { Value = value };
}

/// <summary>A native function address; 0 means unresolved.</summary>
public sealed class Address
{
    public nint Value { get; internal set; }
}
