/*
 * Inspect first checks, in order, login, the local player, GPose, PvP and both manager singletons,
 * and returns an Unavailable snapshot naming the first check that fails. It then finds the local
 * player's slot in the index-sorted global object array and its index in the client manager. It
 * reads five function addresses from the ClientStructs address table without calling any of them.
 * Finally it walks the manager's battle-chara entries, counting the occupied ones and matching
 * each pointer against a fixed window of the global array. Everything goes into a
 * NativeObjectManagerSnapshot, whose text properties format it for display, and no state is kept
 * between calls.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Client.Game.Object;

namespace NormeFen.Aetheris.Actors;

/// <summary>
/// Read-only inspector for the client's native battle-chara storage wrapper.
///
/// This class does not allocate or initialize a native battle-character object. It only resolves the
/// ClientStructs ClientObjectManager/GameObjectManager globals and reports the addresses and flags a future
/// allocation PoC would need to inspect before running on a live client.
/// </summary>
internal sealed class NativeObjectManagerProbe
{
    /// <summary>
    /// Upper bound for indexing IndexSorted with the local player index. The snapshot's "Index
    /// outside 0–818" text assumes this value, so change both together.
    /// </summary>
    private const int GameObjectCapacity = 819;
    /// <summary>
    /// The per-entry pointer search covers global indices 200 through 448. It also stops early if
    /// sorted.Length is smaller.
    /// </summary>
    private const int ClientObjectGlobalStart = 200;
    private const int ClientObjectGlobalEndExclusive = 449;
    /// <summary>
    /// Caps the sample text at 12 lines. Entries past the cap are still counted.
    /// </summary>
    private const int MaxEntrySamples = 12;

    private readonly IClientState clientState;
    private readonly IObjectTable objectTable;

    public NativeObjectManagerProbe(IClientState clientState, IObjectTable objectTable)
    {
        this.clientState = clientState ?? throw new ArgumentNullException(nameof(clientState));
        this.objectTable = objectTable ?? throw new ArgumentNullException(nameof(objectTable));
    }

    public unsafe NativeObjectManagerSnapshot Inspect()
    {
        // The order of these checks decides which reason is reported. For example, a logged-out
        // client always gets "Not logged in." even during PvP.
        if (!this.clientState.IsLoggedIn)
            return NativeObjectManagerSnapshot.Unavailable("Not logged in.");

        var local = this.objectTable.LocalPlayer;
        if (local is null)
            return NativeObjectManagerSnapshot.Unavailable("Local player is unavailable.");
        if (this.clientState.IsGPosing)
            return NativeObjectManagerSnapshot.Unavailable("Read-only native inspection is paused during GPose.");
        if (this.clientState.IsPvP)
            return NativeObjectManagerSnapshot.Unavailable("Read-only native inspection is paused during PvP.");

        var clientObjectManager = ClientObjectManager.Instance();
        if (clientObjectManager == null)
            return NativeObjectManagerSnapshot.Unavailable("ClientObjectManager.Instance() returned null.");

        var gameObjectManager = GameObjectManager.Instance();
        if (gameObjectManager == null)
            return NativeObjectManagerSnapshot.Unavailable("GameObjectManager.Instance() returned null.");

        // This zero check must come before the cast to GameObject* passed to GetIndexByObject
        // below.
        var localAddress = local.Address;
        if (localAddress == IntPtr.Zero)
            return NativeObjectManagerSnapshot.Unavailable("Local player address is null.");

        var localIndex = local.ObjectIndex;
        var sorted = gameObjectManager->Objects.IndexSorted;
        IntPtr globalSlotAddress = 0;
        IntPtr globalSlotPointer = 0;
        // localIndex is a ushort, so only the upper bound needs checking. For an index of 819 or
        // more, both slot values stay zero and GlobalIndexInRange is false.
        var globalInRange = localIndex < GameObjectCapacity;
        if (globalInRange)
        {
            ref var globalSlot = ref sorted[localIndex];
            // This is the address of the array slot itself, which differs from the pointer stored
            // in it. Only the stored pointer is compared against the local player address.
            globalSlotAddress = (IntPtr)Unsafe.AsPointer(ref globalSlot);
            globalSlotPointer = (IntPtr)globalSlot.Value;
        }

        // The snapshot shows a result of uint.MaxValue as "not mapped".
        var managerIndex = clientObjectManager->GetIndexByObject((GameObject*)localAddress);

        // These addresses are only read and never invoked. A zero value counts as unresolved in
        // ResolvedFunctionAddressCount.
        var createBattleCharacter = ClientObjectManager.Addresses.CreateBattleCharacter.Value;
        var getObjectByIndex = ClientObjectManager.Addresses.GetObjectByIndex.Value;
        var getIndexByObject = ClientObjectManager.Addresses.GetIndexByObject.Value;
        var deleteObjectByIndex = ClientObjectManager.Addresses.DeleteObjectByIndex.Value;
        var calculateNextAvailableIndex = ClientObjectManager.Addresses.CalculateNextAvailableIndex.Value;

        var entries = clientObjectManager->BattleCharas;
        var occupiedEntries = 0;
        var globalPointerMatches = 0;
        var samples = new StringBuilder();
        for (var entryIndex = 0; entryIndex < entries.Length; entryIndex++)
        {
            ref var entry = ref entries[entryIndex];
            var entryAddress = (IntPtr)entry.BattleChara;
            // Empty entries are skipped and not counted, so occupiedEntries never exceeds
            // entries.Length.
            if (entryAddress == IntPtr.Zero)
                continue;

            occupiedEntries++;
            var matchedGlobalIndex = -1;
            // Linear scan that stops at the first match, so each entry adds at most one to
            // globalPointerMatches. An unmatched entry costs up to 249 comparisons.
            for (var i = ClientObjectGlobalStart; i < ClientObjectGlobalEndExclusive && i < sorted.Length; i++)
            {
                if ((IntPtr)sorted[i].Value == entryAddress)
                {
                    matchedGlobalIndex = i;
                    globalPointerMatches++;
                    break;
                }
            }

            // CountLines rescans the whole builder on every pass. After the 12th sample, the check
            // 12 < 12 fails and no further samples are appended.
            if (CountLines(samples) < MaxEntrySamples)
            {
                // A newline goes before every sample except the first, so the line count equals
                // the sample count and there is no trailing newline.
                if (samples.Length > 0)
                    samples.AppendLine();

                samples.Append(
                    $"Array[{entryIndex}] Entry.Index={entry.Index}, " +
                    $"MemoryIndex={entry.MemoryIndex}, ObjectKind={entry.ObjectKind}, " +
                    $"Pointer=0x{entryAddress:X}, GlobalObjectIndex=" +
                    (matchedGlobalIndex >= 0 ? matchedGlobalIndex.ToString() : "not found"));
            }
        }

        // The entry array length is reported as the capacity, whether or not its entries are
        // occupied.
        return new NativeObjectManagerSnapshot(
            true,
            "Read-only inspection completed. No native memory was modified and no allocation/deletion function was called.",
            (IntPtr)clientObjectManager,
            (IntPtr)clientObjectManager->BattleCharaMemory,
            clientObjectManager->BattleCharaSize,
            (IntPtr)gameObjectManager,
            localAddress,
            localIndex,
            globalInRange,
            globalSlotAddress,
            globalSlotPointer,
            managerIndex,
            createBattleCharacter,
            getObjectByIndex,
            getIndexByObject,
            deleteObjectByIndex,
            calculateNextAvailableIndex,
            entries.Length,
            occupiedEntries,
            globalPointerMatches,
            samples.ToString());
    }

    /// <summary>
    /// Returns the number of '\n' characters plus one, or zero when the builder is empty; for
    /// example, "a\nb" gives 2. AppendLine's "\r\n" on Windows still contains exactly one '\n'.
    /// </summary>
    private static int CountLines(StringBuilder builder)
    {
        if (builder.Length == 0)
            return 0;

        var count = 1;
        for (var i = 0; i < builder.Length; i++)
        {
            if (builder[i] == '\n')
                count++;
        }

        return count;
    }
}

/// <summary>
/// Immutable result of one Inspect call. The text properties below derive display strings from the
/// raw fields.
/// </summary>
internal readonly record struct NativeObjectManagerSnapshot(
    bool Available,
    string Message,
    nint ClientObjectManagerAddress,
    nint BattleCharaMemoryAddress,
    uint BattleCharaSize,
    nint GameObjectManagerAddress,
    nint LocalPlayerAddress,
    ushort LocalPlayerObjectIndex,
    bool GlobalIndexInRange,
    nint GlobalSlotAddress,
    nint GlobalSlotPointer,
    uint ClientManagerIndex,
    nint CreateBattleCharacterAddress,
    nint GetObjectByIndexAddress,
    nint GetIndexByObjectAddress,
    nint DeleteObjectByIndexAddress,
    nint CalculateNextAvailableIndexAddress,
    int ClientManagerEntryCapacity,
    int OccupiedClientManagerEntries,
    int ClientManagerGlobalPointerMatches,
    string ClientManagerEntrySamples)
{
    /// <summary>
    /// With every address zero, the text properties show "unresolved / null". The index is
    /// uint.MaxValue, so it reads as not mapped, and the false range flag selects the outside-range
    /// text.
    /// </summary>
    public static NativeObjectManagerSnapshot Unavailable(string message) => new(
        false,
        message,
        0,
        0,
        0,
        0,
        0,
        0,
        false,
        0,
        0,
        uint.MaxValue,
        0,
        0,
        0,
        0,
        0,
        0,
        0,
        0,
        string.Empty);

    public string ClientObjectManagerAddressText => FormatAddress(this.ClientObjectManagerAddress);
    public string BattleCharaMemoryAddressText => FormatAddress(this.BattleCharaMemoryAddress);
    public string GameObjectManagerAddressText => FormatAddress(this.GameObjectManagerAddress);
    public string LocalPlayerAddressText => FormatAddress(this.LocalPlayerAddress);
    public string GlobalSlotAddressText => FormatAddress(this.GlobalSlotAddress);
    public string GlobalSlotPointerText => FormatAddress(this.GlobalSlotPointer);
    public string CreateBattleCharacterAddressText => FormatAddress(this.CreateBattleCharacterAddress);
    public string GetObjectByIndexAddressText => FormatAddress(this.GetObjectByIndexAddress);
    public string GetIndexByObjectAddressText => FormatAddress(this.GetIndexByObjectAddress);
    public string DeleteObjectByIndexAddressText => FormatAddress(this.DeleteObjectByIndexAddress);
    public string CalculateNextAvailableIndexAddressText => FormatAddress(this.CalculateNextAvailableIndexAddress);
    /// <summary>
    /// For example, an index of 5 is shown as "5 (0x0005)".
    /// </summary>
    public string LocalPlayerObjectIndexText => $"{this.LocalPlayerObjectIndex} (0x{this.LocalPlayerObjectIndex:X4})";
    /// <summary>
    /// Shows MATCH only when the index was in range and the slot's stored pointer equals the local
    /// player address.
    /// </summary>
    public string GlobalPointerMatchText => this.GlobalIndexInRange
        ? (this.GlobalSlotPointer == this.LocalPlayerAddress ? "MATCH" : "MISMATCH")
        : "Index outside 0–818";
    public string ClientManagerIndexText => this.ClientManagerIndex == uint.MaxValue
        ? "Not mapped by ClientObjectManager (0xFFFFFFFF)"
        : $"{this.ClientManagerIndex} (0x{this.ClientManagerIndex:X8})";

    /// <summary>
    /// Yields 0 to 5, one for each non-zero function address.
    /// </summary>
    public int ResolvedFunctionAddressCount =>
        CountResolved(this.CreateBattleCharacterAddress) +
        CountResolved(this.GetObjectByIndexAddress) +
        CountResolved(this.GetIndexByObjectAddress) +
        CountResolved(this.DeleteObjectByIndexAddress) +
        CountResolved(this.CalculateNextAvailableIndexAddress);

    private static int CountResolved(nint address) => address != 0 ? 1 : 0;

    /// <summary>
    /// Zero prints as unresolved; for example, 4096 prints as "0x1000".
    /// </summary>
    private static string FormatAddress(nint address) => address == 0
        ? "unresolved / null"
        : $"0x{address.ToInt64():X}";
}
