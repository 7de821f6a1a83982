/*
 * Checks three GameRead rules against memory held in a byte array at Base: pointer alignment in
 * Walk, change detection in SampleGuard and RIP-relative slot finding in SignatureScanner.
 */
using System.Buffers.Binary;
using Xunit;
using ZentaTia.GameRead;

namespace ZentaTia.Tests;

public sealed class GameReadRulesTests
{
    private const long Base = 0x20000;

    /// <summary>One block of target memory at Base; reads outside it fail as a real read would.</summary>
    private sealed class BlockMemory(byte[] block) : IReadMemory
    {
        public byte[] Read(long address, int count) =>
            address >= Base && address + count <= Base + block.Length
                ? block.AsSpan((int)(address - Base), count).ToArray()
                : throw new IOException("Unmapped read.");
    }

    [Fact]
    public void WalkRefusesMisalignedPointerAndFollowsAlignedOne()
    {
        var block = new byte[64];
        // 0x1000C is 4 past an 8-byte boundary and is refused; 0x10008 is a multiple of 8 and is
        // returned.
        BinaryPrimitives.WriteInt64LittleEndian(block.AsSpan(0), 0x1000C);
        BinaryPrimitives.WriteInt64LittleEndian(block.AsSpan(8), 0x10008);
        var memory = new BlockMemory(block);

        Assert.Equal(Walk.InvalidPointerMessage, Assert.Throws<IOException>(() => Walk.Pointer(memory, Base)).Message);
        Assert.Equal(0x10008, Walk.Pointer(memory, Base + 8));
    }

    [Fact]
    public void SampleGuardDiscardsSampleWhenMemoryChanged()
    {
        var block = new byte[16];
        BinaryPrimitives.WriteInt32LittleEndian(block, 7);
        var guard = new SampleGuard(new BlockMemory(block));
        Assert.Equal(7, Walk.Int32(guard, Base));
        guard.Verify();

        // Changing the block after the read makes Verify throw, even though nothing was read
        // through the guard again.
        BinaryPrimitives.WriteInt32LittleEndian(block, 8);
        Assert.Equal(SampleGuard.ChangedMessage, Assert.Throws<IOException>(guard.Verify).Message);
    }

    [Fact]
    public void SignatureScannerKeepsOnlyRipRelativeLoadsIntoTheModule()
    {
        // mov rax, [rip+0x19] at +0 targets +0x20 (inside); mov rcx, [rip+0x1000] at +7 leaves it.
        byte[] code = [0x48, 0x8B, 0x05, 0x19, 0, 0, 0, 0x48, 0x8B, 0x0D, 0x00, 0x10, 0, 0];
        // RIP is the end of each 7-byte instruction: 7 + 0x19 = 0x20 lies within the 0x100-byte
        // module, while 14 + 0x1000 lies beyond it.
        Assert.Equal(new[] { Base + 0x20 }, SignatureScanner.FindSlots(code, Base, Base, 0x100));
    }
}
