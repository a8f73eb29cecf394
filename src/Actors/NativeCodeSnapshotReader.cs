/*
 * Builds a plain-text report of raw machine-code bytes at native function addresses inside the
 * current process's main executable module. It reads memory only after VirtualQuery shows the page
 * is committed, image-backed, executable and not guarded. Capture first dumps the five addresses
 * carried by the snapshot. It then decodes relative CALL/JMP instructions at fixed offsets inside
 * those functions to find first-level helpers, and finally decodes further sites inside the
 * resolved helpers. AppendFunction does the bounds and page checks and writes a hex and ASCII
 * dump, while TryResolveRelativeTarget applies the same checks to one instruction and computes its
 * target; memory is only copied out, never executed or written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace NormeFen.Aetheris.Actors;

internal static class NativeCodeSnapshotReader
{
    /// <summary>
    /// Upper bound on bytes dumped for each snapshot function; helpers use the smaller
    /// BytesPerHelper.
    /// </summary>
    private const int BytesPerFunction = 1024;
    private const int BytesPerHelper = 256;
    /// <summary>
    /// These are the values of the Windows MEM_COMMIT, MEM_IMAGE and PAGE_* constants that the page
    /// checks compare against MemoryBasicInformation fields.
    /// </summary>
    private const uint MemCommit = 0x00001000;
    private const uint MemImage = 0x01000000;
    private const uint PageNoAccess = 0x01;
    private const uint PageExecute = 0x10;
    private const uint PageExecuteRead = 0x20;
    private const uint PageExecuteReadWrite = 0x40;
    private const uint PageExecuteWriteCopy = 0x80;
    private const uint PageGuard = 0x100;

    /// <summary>
    /// Returns the number of bytes written into buffer, or zero on failure; both callers treat zero
    /// as a refusal.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nuint VirtualQuery(nint address, out MemoryBasicInformation buffer, nuint length);

    public static string Capture(NativeObjectManagerSnapshot snapshot)
    {
        // Returns a message instead of a report when the probe is not available, so no memory is
        // touched in that case.
        if(!snapshot.Available)
            return "Capture refused: native object manager probe is not available.";

        using var currentProcess = Process.GetCurrentProcess();
        // A missing module or invalid bounds throw, since every later check is relative to this
        // module range.
        var module = currentProcess.MainModule
            ?? throw new InvalidOperationException("The current process main module could not be resolved.");
        var moduleBase = module.BaseAddress;
        var moduleSize = module.ModuleMemorySize;
        if(moduleBase == nint.Zero || moduleSize <= 0)
            throw new InvalidOperationException("The current process main module has invalid bounds.");

        var moduleBaseValue = moduleBase.ToInt64();
        // moduleEnd is exclusive: an address is inside the module when moduleBase <= address <
        // moduleEnd. The checked block makes an overflowing sum throw instead of wrapping.
        var moduleEndValue = checked(moduleBaseValue + moduleSize);
        var report = new StringBuilder();
        report.AppendLine("ÆTHERIS – READ-ONLY NATIVE CODE SNAPSHOT");
        report.AppendLine($"Captured: {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}");
        report.AppendLine($"Process: {currentProcess.ProcessName}");
        report.AppendLine($"Main module: {module.ModuleName}");
        report.AppendLine($"Module base: 0x{moduleBaseValue:X}");
        report.AppendLine($"Module size: 0x{moduleSize:X} ({moduleSize:N0} bytes)");
        report.AppendLine($"Read window: up to {BytesPerFunction} bytes per function");
        report.AppendLine("Safety: read-only; no native function calls and no memory writes.");
        report.AppendLine();

        AppendFunction(
            report,
            "CreateBattleCharacter",
            snapshot.CreateBattleCharacterAddress,
            moduleBaseValue,
            moduleEndValue);

        AppendFunction(
            report,
            "GetObjectByIndex",
            snapshot.GetObjectByIndexAddress,
            moduleBaseValue,
            moduleEndValue);

        AppendFunction(
            report,
            "GetIndexByObject",
            snapshot.GetIndexByObjectAddress,
            moduleBaseValue,
            moduleEndValue);

        AppendFunction(
            report,
            "DeleteObjectByIndex",
            snapshot.DeleteObjectByIndexAddress,
            moduleBaseValue,
            moduleEndValue);

        AppendFunction(
            report,
            "CalculateNextAvailableIndex",
            snapshot.CalculateNextAvailableIndexAddress,
            moduleBaseValue,
            moduleEndValue);

        report.AppendLine("[DIRECT NATIVE HELPERS]");
        report.AppendLine("Targets are derived from validated relative CALL/JMP instructions at known function-relative sites.");
        report.AppendLine("Each site must contain the expected opcode; each resolved target must remain inside the current executable module.");
        report.AppendLine();

        // Each site names a function, a byte offset into it and the opcode expected there; 0xE8 is
        // the rel32 CALL opcode and 0xE9 the rel32 JMP opcode, both five-byte instructions.
        var helperSites = new[]
        {
            new HelperSite("Create.InitializeStorage", snapshot.CreateBattleCharacterAddress, 0xAF, 0xE8),
            new HelperSite("Create.AllocateSubObject", snapshot.CreateBattleCharacterAddress, 0xF0, 0xE8),
            new HelperSite("Create.InitializeLinks", snapshot.CreateBattleCharacterAddress, 0x122, 0xE8),
            new HelperSite("Create.InitializeComponents", snapshot.CreateBattleCharacterAddress, 0x187, 0xE8),
            new HelperSite("Create.InitializeState", snapshot.CreateBattleCharacterAddress, 0x1A1, 0xE8),
            new HelperSite("Create.InitializeCharacter", snapshot.CreateBattleCharacterAddress, 0x1B5, 0xE8),
            new HelperSite("Create.SpecialRange", snapshot.CreateBattleCharacterAddress, 0x1F8, 0xE8),
            new HelperSite("Create.Register", snapshot.CreateBattleCharacterAddress, 0x240, 0xE8),
            new HelperSite("Get.ResolvePointer", snapshot.GetObjectByIndexAddress, 0x40, 0xE9),
            new HelperSite("Delete.Unregister", snapshot.DeleteObjectByIndexAddress, 0xFD, 0xE8),
        };

        // Keeps first-level targets by name so the nested sites below can start from them; it must
        // be filled before nestedSites is built.
        var resolvedHelpers = new Dictionary<string, nint>(StringComparer.Ordinal);
        foreach(var helper in helperSites)
        {
            // A failed site is reported with its reason and skipped, and the remaining sites are
            // still processed.
            if(!TryResolveRelativeTarget(helper, moduleBaseValue, moduleEndValue, out var target, out var reason))
            {
                report.AppendLine($"[{helper.Name}]");
                report.AppendLine($"Status: NOT RESOLVED – {reason}");
                report.AppendLine();
                continue;
            }

            resolvedHelpers[helper.Name] = target;
            AppendFunction(report, helper.Name, target, moduleBaseValue, moduleEndValue, BytesPerHelper);
        }

        report.AppendLine("[NESTED NATIVE HELPERS]");
        report.AppendLine("These targets are derived from validated direct relative CALL/JMP/Jcc instructions inside the first-level helper snapshots.");
        report.AppendLine("They are read as bytes only; none of the resolved functions is invoked.");
        report.AppendLine();

        // GetHelperAddress yields zero for a helper that did not resolve, and
        // TryResolveRelativeTarget then reports that site as unresolved without reading memory.
        // The two branch sites expect the two-byte opcode 0x0F 0x85, a conditional jump with a
        // 32-bit displacement, which makes the instruction six bytes long.
        var nestedSites = new[]
        {
            new HelperSite("Storage.Call_17", GetHelperAddress(resolvedHelpers, "Create.InitializeStorage"), 0x17, 0xE8),
            new HelperSite("Storage.Call_32", GetHelperAddress(resolvedHelpers, "Create.InitializeStorage"), 0x32, 0xE8),
            new HelperSite("Storage.Call_55", GetHelperAddress(resolvedHelpers, "Create.InitializeStorage"), 0x55, 0xE8),
            new HelperSite("Storage.Call_7B", GetHelperAddress(resolvedHelpers, "Create.InitializeStorage"), 0x7B, 0xE8),

            new HelperSite("SubObject.Call_57", GetHelperAddress(resolvedHelpers, "Create.AllocateSubObject"), 0x57, 0xE8),
            new HelperSite("SubObject.Call_7B", GetHelperAddress(resolvedHelpers, "Create.AllocateSubObject"), 0x7B, 0xE8),
            new HelperSite("SubObject.Call_85", GetHelperAddress(resolvedHelpers, "Create.AllocateSubObject"), 0x85, 0xE8),
            new HelperSite("SubObject.Call_8A", GetHelperAddress(resolvedHelpers, "Create.AllocateSubObject"), 0x8A, 0xE8),
            new HelperSite("SubObject.Call_9F", GetHelperAddress(resolvedHelpers, "Create.AllocateSubObject"), 0x9F, 0xE8),
            new HelperSite("SubObject.Call_BB", GetHelperAddress(resolvedHelpers, "Create.AllocateSubObject"), 0xBB, 0xE8),

            new HelperSite("Character.Call_2B", GetHelperAddress(resolvedHelpers, "Create.InitializeCharacter"), 0x2B, 0xE8),
            new HelperSite("Get.ResolvePointer.Call_3E", GetHelperAddress(resolvedHelpers, "Get.ResolvePointer"), 0x3E, 0xE8),
            new HelperSite("Get.ResolvePointer.TailJump_53", GetHelperAddress(resolvedHelpers, "Get.ResolvePointer"), 0x53, 0xE9),

            new HelperSite("Manager.RegisterCore.Branch_02", GetHelperAddress(resolvedHelpers, "Create.Register"), 0x02, 0x0F, SecondOpcode: 0x85, InstructionLength: 6),
            new HelperSite("Manager.UnregisterCore.Branch_02", GetHelperAddress(resolvedHelpers, "Delete.Unregister"), 0x02, 0x0F, SecondOpcode: 0x85, InstructionLength: 6),
        };

        // Nested targets are dumped but not stored, so no third level is resolved.
        foreach(var helper in nestedSites)
        {
            if(!TryResolveRelativeTarget(helper, moduleBaseValue, moduleEndValue, out var target, out var reason))
            {
                report.AppendLine($"[{helper.Name}]");
                report.AppendLine($"Status: NOT RESOLVED – {reason}");
                report.AppendLine();
                continue;
            }

            AppendFunction(report, helper.Name, target, moduleBaseValue, moduleEndValue, BytesPerHelper);
        }

        return report.ToString();
    }

    /// <summary>
    /// maxBytes defaults to BytesPerFunction; helper dumps pass BytesPerHelper.
    /// </summary>
    private static void AppendFunction(
        StringBuilder report,
        string name,
        nint functionAddress,
        long moduleBase,
        long moduleEnd,
        int maxBytes = BytesPerFunction)
    {
        report.AppendLine($"[{name}]");
        // A zero address is reported as unresolved without querying memory.
        if(functionAddress == nint.Zero)
        {
            report.AppendLine("Status: unresolved (null address)");
            report.AppendLine();
            return;
        }

        var address = functionAddress.ToInt64();
        report.AppendLine($"Address: 0x{address:X}");
        // Addresses outside the module range are refused before VirtualQuery, so only the main
        // executable image is read.
        if(address < moduleBase || address >= moduleEnd)
        {
            report.AppendLine("Status: REFUSED – target is outside the current main module.");
            report.AppendLine();
            return;
        }

        report.AppendLine($"RVA: 0x{address - moduleBase:X}");

        // The size passed tells VirtualQuery how large the out buffer is.
        var querySize = Marshal.SizeOf<MemoryBasicInformation>();
        var queried = VirtualQuery(functionAddress, out var memoryInfo, (nuint)querySize);
        if(queried == nuint.Zero)
        {
            report.AppendLine("Status: REFUSED – VirtualQuery could not describe the target page.");
            report.AppendLine();
            return;
        }

        var regionBase = memoryInfo.BaseAddress.ToInt64();
        var regionEnd = checked(regionBase + (long)memoryInfo.RegionSize);
        var protect = memoryInfo.Protect;
        // Any of the four execute protections counts as executable. PAGE_GUARD or PAGE_NOACCESS
        // blocks the read, because touching such a page raises a guard or access fault.
        var executable = (protect & PageExecute) != 0
            || (protect & PageExecuteRead) != 0
            || (protect & PageExecuteReadWrite) != 0
            || (protect & PageExecuteWriteCopy) != 0;
        var guarded = (protect & PageGuard) != 0 || (protect & PageNoAccess) != 0;

        // Reading proceeds only from committed memory mapped from an image file with execute
        // access.
        if(memoryInfo.State != MemCommit || memoryInfo.Type != MemImage || !executable || guarded)
        {
            report.AppendLine($"Status: REFUSED – memory validation failed (State=0x{memoryInfo.State:X}, Type=0x{memoryInfo.Type:X}, Protect=0x{protect:X}).");
            report.AppendLine();
            return;
        }

        // The region must contain the address and end no later than the module end, so the read
        // below stays inside both.
        if(address < regionBase || address >= regionEnd || regionEnd > moduleEnd)
        {
            report.AppendLine("Status: REFUSED – queried memory region is inconsistent with module bounds.");
            report.AppendLine();
            return;
        }

        // The count is the smallest of three limits: for example, an address 0x100 bytes before
        // its region end with maxBytes 1024 gives 256 bytes.
        var regionRemaining = regionEnd - address;
        var moduleRemaining = moduleEnd - address;
        var byteCount = (int)Math.Min(maxBytes, Math.Min(regionRemaining, moduleRemaining));
        if(byteCount <= 0)
        {
            report.AppendLine("Status: REFUSED – no readable bytes remain in the validated region.");
            report.AppendLine();
            return;
        }

        var bytes = new byte[byteCount];
        // Copies byteCount bytes from process memory into a managed array; the checks above
        // confine the read to one validated region.
        Marshal.Copy(functionAddress, bytes, 0, byteCount);

        report.AppendLine("Status: READ");
        report.AppendLine($"Memory region base: 0x{regionBase:X}");
        report.AppendLine($"Memory region size: 0x{memoryInfo.RegionSize:X}");
        report.AppendLine($"Memory protection: 0x{protect:X}");
        report.AppendLine($"Bytes captured: {byteCount}");
        report.AppendLine("Hex:");

        // Each row shows 16 bytes; the last row can be shorter.
        for(var offset = 0; offset < bytes.Length; offset += 16)
        {
            var count = Math.Min(16, bytes.Length - offset);
            var hex = new StringBuilder(count * 3);
            var ascii = new StringBuilder(count);
            for(var index = 0; index < count; index++)
            {
                var value = bytes[offset + index];
                hex.Append(value.ToString("X2")).Append(' ');
                // Bytes 0x20 to 0x7E show as their ASCII character, and every other byte shows as
                // a dot.
                ascii.Append(value is >= 0x20 and <= 0x7E ? (char)value : '.');
            }
            // Sixteen bytes give 16 * 3 - 1 = 47 hex characters after trimming, so padding to 47
            // keeps the ASCII column aligned on a short last row. X2 is only a minimum width, so
            // offsets from 0x100 print with three digits.
            report.AppendLine($"  +0x{offset:X2}: {hex.ToString().TrimEnd(),-47} |{ascii}|");
        }

        report.AppendLine();
    }

    private static bool TryResolveRelativeTarget(
        HelperSite helper,
        long moduleBase,
        long moduleEnd,
        out nint target,
        out string reason)
    {
        // The outputs are assigned first because every return path must leave them set.
        target = nint.Zero;
        reason = string.Empty;
        if(helper.FunctionAddress == nint.Zero)
        {
            reason = "source function address is unresolved.";
            return false;
        }

        var instructionAddress = helper.FunctionAddress.ToInt64() + helper.InstructionOffset;
        // At least five bytes are required: one opcode byte and a four-byte displacement. The
        // upper bound makes the whole instruction fit before moduleEnd.
        if(helper.InstructionLength < 5
            || instructionAddress < moduleBase
            || instructionAddress > moduleEnd - helper.InstructionLength)
        {
            reason = "instruction site is outside module bounds.";
            return false;
        }

        var instructionPointer = new nint(instructionAddress);
        var querySize = Marshal.SizeOf<MemoryBasicInformation>();
        var queried = VirtualQuery(instructionPointer, out var memoryInfo, (nuint)querySize);
        if(queried == nuint.Zero)
        {
            reason = "VirtualQuery failed for instruction site.";
            return false;
        }

        var regionBase = memoryInfo.BaseAddress.ToInt64();
        var regionEnd = checked(regionBase + (long)memoryInfo.RegionSize);
        var protect = memoryInfo.Protect;
        var executable = (protect & PageExecute) != 0
            || (protect & PageExecuteRead) != 0
            || (protect & PageExecuteReadWrite) != 0
            || (protect & PageExecuteWriteCopy) != 0;
        var guarded = (protect & PageGuard) != 0 || (protect & PageNoAccess) != 0;

        // These are the same page checks as in AppendFunction, plus a check that the whole
        // instruction, not only its first byte, lies inside the queried region.
        if(memoryInfo.State != MemCommit
            || memoryInfo.Type != MemImage
            || !executable
            || guarded
            || instructionAddress < regionBase
            || instructionAddress > regionEnd - helper.InstructionLength
            || regionEnd > moduleEnd)
        {
            reason = "instruction site failed executable-image memory validation.";
            return false;
        }

        var sourceBytes = new byte[helper.InstructionLength];
        Marshal.Copy(instructionPointer, sourceBytes, 0, sourceBytes.Length);

        // Only the opcode bytes are compared; operand bytes are not checked. Index 1 always exists
        // because the length is at least five.
        if(sourceBytes[0] != helper.ExpectedOpcode
            || (helper.SecondOpcode.HasValue && sourceBytes[1] != helper.SecondOpcode.Value))
        {
            reason = helper.SecondOpcode.HasValue
                ? $"expected opcode 0x{helper.ExpectedOpcode:X2} 0x{helper.SecondOpcode.Value:X2}, found 0x{sourceBytes[0]:X2} 0x{sourceBytes[1]:X2}."
                : $"expected opcode 0x{helper.ExpectedOpcode:X2}, found 0x{sourceBytes[0]:X2}.";
            return false;
        }

        // The displacement is the last four bytes of the instruction, read as a signed value in
        // the machine's little-endian order; for the six-byte 0x0F 0x85 form it starts at byte 2.
        var displacement = BitConverter.ToInt32(sourceBytes, helper.InstructionLength - 4);
        // Relative targets count from the end of the instruction: a CALL at 0x1000 with
        // displacement 0x20 gives 0x1000 + 5 + 0x20 = 0x1025, and displacement -16 gives 0xFF5.
        var targetValue = checked(instructionAddress + helper.InstructionLength + displacement);
        // A target outside the module is reported and not returned.
        if(targetValue < moduleBase || targetValue >= moduleEnd)
        {
            reason = $"relative target 0x{targetValue:X} is outside the current main module.";
            return false;
        }

        target = new nint(targetValue);
        return true;
    }

    private static nint GetHelperAddress(IReadOnlyDictionary<string, nint> helpers, string name)
    {
        return helpers.TryGetValue(name, out var address) ? address : nint.Zero;
    }

    /// <summary>
    /// SecondOpcode and InstructionLength default to a single-opcode, five-byte instruction.
    /// </summary>
    private readonly record struct HelperSite(
        string Name,
        nint FunctionAddress,
        int InstructionOffset,
        byte ExpectedOpcode,
        byte? SecondOpcode = null,
        int InstructionLength = 5);

    /// <summary>
    /// Mirrors the 64-bit Windows MEMORY_BASIC_INFORMATION layout; sequential layout inserts
    /// padding after PartitionId so that RegionSize lands on an 8-byte boundary.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryBasicInformation
    {
        public nint BaseAddress;
        public nint AllocationBase;
        public uint AllocationProtect;
        public ushort PartitionId;
        public nuint RegionSize;
        public uint State;
        public uint Protect;
        public uint Type;
    }
}
