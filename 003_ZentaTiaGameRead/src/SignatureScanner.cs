using System.Buffers.Binary;

namespace ZentaTia.GameRead;

/// <summary>
/// Finds candidate static slots in a module's code: the targets of RIP-relative 64-bit loads
/// (REX.W or REX.WR, opcode 8B, ModRM with mod 00 and r/m 101, then disp32) that land inside the
/// module. Callers keep only the candidates that pass their own typed check.
/// </summary>
internal static class SignatureScanner
{
    private const int LoadLength = 7;

    internal static IReadOnlyList<long> FindSlots(ReadOnlySpan<byte> bytes, long address, long moduleBase, long moduleSize)
    {
        var slots = new List<long>();
        for (var at = 0; at + LoadLength <= bytes.Length; at++)
        {
            if (bytes[at] is not (0x48 or 0x4C) || bytes[at + 1] != 0x8B || (bytes[at + 2] & 0xC7) != 0x05) continue;
            // The displacement counts from the end of the instruction.
            var target = address + at + LoadLength + BinaryPrimitives.ReadInt32LittleEndian(bytes[(at + 3)..]);
            if (target >= moduleBase && target + 8 <= moduleBase + moduleSize && (target & 7) == 0) slots.Add(target);
        }
        return slots;
    }
}
