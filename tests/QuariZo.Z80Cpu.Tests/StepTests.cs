/*
 * Stepping instructions with their prefixes, and the CB table that the opcode index takes from
 * the disassembly part; with the rules the opcode index rests on.
 */
using System.Reflection;
using QuariZo.Spectron.Disassembly;
using QuariZo.Spectron.Disassembly.Formatters;
using QuariZo.Z80Cpu.OpCodes;
using QuariZo.Z80Cpu.Registers;

namespace QuariZo.Z80Cpu.Tests;

public class StepTests
{
    /// <summary>
    /// Reads Z80's private table by reflection so entries can be looked up by opcode and by
    /// mnemonic.
    /// </summary>
    private static OpCodesIndex IndexOf(Z80 cpu) =>
        (OpCodesIndex)typeof(Z80).GetField("_opCodes", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(cpu)!;

    [Fact]
    public void Step_RunsUnprefixedEdCbIndexedAndUndocumentedForms()
    {
        // LD HL,0x4000; LD (HL),0x81; RLC (HL); LD IX,0x3FFF; SET 0,(IX+1),A; NEG; LD IXH,0x12; ED 77
        var memory = new TestMemory(0x21, 0x00, 0x40, 0x36, 0x81, 0xCB, 0x06, 0xDD, 0x21, 0xFF, 0x3F,
            0xDD, 0xCB, 0x01, 0xC7, 0xED, 0x44, 0xDD, 0x26, 0x12, 0xED, 0x77);
        var cpu = new Z80(memory);

        cpu.Step();
        cpu.Step();
        cpu.Step();
        Assert.Equal(0x03, memory.Bytes[0x4000]);
        // RLC turns 0x81 into 0x03 with bit 7 in carry; 0x03 has even parity, so only C and P are
        // set.
        Assert.Equal(Flags.C | Flags.P, cpu.Registers.F);

        cpu.Step();
        cpu.Step();
        Assert.Equal(0x3FFF, cpu.Registers.IX);
        // SET 0,(IX+1),A addresses 0x4000, whose 0x03 already has bit 0, and copies the result
        // into A.
        Assert.Equal(0x03, cpu.Registers.A);

        cpu.Step();
        Assert.Equal(0xFD, cpu.Registers.A);
        // NEG of 0x03 is 0xFD; 0xBB is S, Y and X from the result, H and C from the borrow, and N.
        Assert.Equal((Flags)0xBB, cpu.Registers.F);

        cpu.Step();
        cpu.Step();
        Assert.Equal(0x12FF, cpu.Registers.IX);
        // DD 26 is LD H,n under IX, so IXH changes and HL does not; ED 77 has no entry and does
        // nothing.
        Assert.Equal(0x4000, cpu.Registers.HL);
        Assert.Equal(0xFD, cpu.Registers.A);
        Assert.Equal(22, cpu.Registers.PC);
    }

    [Fact]
    public void Index_HasEveryUnprefixedAndCbOpcode()
    {
        var index = IndexOf(new Z80(new TestMemory()));

        // The four prefixes have no entries of their own; a missing entry would make the indexer
        // throw rather than return null.
        foreach (var opCode in Enumerable.Range(0, 256).Except([0xCB, 0xDD, 0xED, 0xFD]))
        {
            Assert.NotNull(index[opCode]);
        }

        // The CB entries are keyed by the disassembly part's table
        foreach (var opCode in Enumerable.Range(0xCB00, 256))
        {
            Assert.NotNull(index[opCode]);
        }

        Assert.Equal(NumberFormat.HexPrefixDollar, new DisassemblerOptions().NumberFormat);
    }

    [Fact]
    public void Index_EdAliasesRunTheirOriginalsAndUnknownMnemonicsThrow()
    {
        var index = IndexOf(new Z80(new TestMemory()));

        // Each undocumented ED form must hold the very delegate of the instruction it repeats.
        Assert.Same(index[0x2A], index[0xED6B]);
        Assert.Same(index[0x22], index[0xED63]);
        Assert.Same(index[0xED44], index[0xED7C]);
        Assert.Same(index[0xED45], index[0xED55]);
        Assert.Same(index[0xED56], index[0xED76]);
        Assert.Same(index[0xED46], index[0xED6E]);
        Assert.Throws<KeyNotFoundException>(() => index["LD (HL),(HL)"]);
    }

    [Fact]
    public void Step_SllAndIndexedShiftStoreIntoMemoryAndRegister()
    {
        // LD IY,0x8000; SLL (IY+2),B
        var memory = new TestMemory(0xFD, 0x21, 0x00, 0x80, 0xFD, 0xCB, 0x02, 0x30);
        memory.Load(0x8002, 0x80);
        var cpu = new Z80(memory);

        cpu.Step();
        cpu.Step();

        // SLL shifts 0x80 left and sets bit 0, giving 0x01 with carry out; register code 0 also
        // copies it into B, and odd parity leaves P clear.
        Assert.Equal(0x01, memory.Bytes[0x8002]);
        Assert.Equal(0x01, cpu.Registers.B);
        Assert.Equal(Flags.C, cpu.Registers.F);
    }
}
