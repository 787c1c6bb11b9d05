/*
 * A host driving Z80: breakpoints, port I/O, fetch events and Reset.
 */
using QuariZo.Z80Cpu.Registers;

namespace QuariZo.Z80Cpu.Tests;

public class HostTests
{
    /// <summary>
    /// Records every port read and write in order and answers each read with 0x5A, which differs
    /// from the 0xFF that an IN gets with no bus.
    /// </summary>
    private sealed class TestBus : IBus
    {
        public List<(ushort Port, byte Data)> Writes { get; } = [];
        public List<ushort> Reads { get; } = [];

        public byte Read(ushort address)
        {
            Reads.Add(address);
            return 0x5A;
        }

        public void Write(ushort address, byte data) => Writes.Add((address, data));
    }

    [Fact]
    public void Break_StopsRunBeforeTheInstructionAndRunGoesOn()
    {
        // NOP; NOP; NOP; JR back to 0
        var cpu = new Z80(new TestMemory(0x00, 0x00, 0x00, 0x18, 0xFB));
        var stops = 0;
        // The counter lets Break fire only the first time PC reaches 2; without it the second Run
        // would stop again on the next pass and never finish the frame.
        cpu.BeforeInstruction += pc =>
        {
            if (pc == 2 && stops++ == 0)
            {
                cpu.Break();
            }
        };

        cpu.Run(69888);
        Assert.Equal(2, cpu.Registers.PC);
        // Two NOPs of 4 T-states each ran; the break stops before the third instruction executes,
        // so PC still points at it.
        Assert.Equal(8, cpu.Clock.Ticks);
        Assert.False(cpu.Clock.IsFrameComplete);

        // With no argument, Run resumes and, as asserted, reaches the end of the frame.
        cpu.Run();
        Assert.True(cpu.Clock.IsFrameComplete);
    }

    [Fact]
    public void PortInstructions_UseTheBusAtTheFullPortAddress()
    {
        // LD A,0x42; OUT (0xFE),A; IN A,(0xFE); LD BC,0x7FFE; IN A,(C); LD HL,0x0010; OUTI
        var memory = new TestMemory(0x3E, 0x42, 0xD3, 0xFE, 0xDB, 0xFE, 0x01, 0xFE, 0x7F, 0xED, 0x78,
            0x21, 0x10, 0x00, 0xED, 0xA3);
        memory.Load(0x10, 0x99);
        var bus = new TestBus();
        var cpu = new Z80(memory).AddBus(bus);

        for (var i = 0; i < 7; i++)
        {
            cpu.Step();
        }

        // OUT (n),A puts A in the port's high byte, giving 0x42FE; OUTI decrements B from 0x7F to
        // 0x7E before writing the byte at HL, 0x99.
        Assert.Equal([(0x42FE, 0x42), (0x7EFE, 0x99)], bus.Writes);
        // IN A,(n) takes its high byte from A, still 0x42; IN A,(C) uses the whole of BC.
        Assert.Equal([0x42FE, 0x7FFE], bus.Reads);
        Assert.Equal(0x5A, cpu.Registers.A);

        // IN A,(0xFE) with no bus
        var alone = new Z80(new TestMemory(0x3E, 0x00, 0xDB, 0xFE));
        alone.Step();
        alone.Step();
        Assert.Equal(0xFF, alone.Registers.A);
    }

    [Fact]
    public void FetchEvents_AreRaisedForEveryOpcodeByteIncludingPrefixes()
    {
        // LD IX,0x1234; SET 0,(IX+1); NEG: the displacement and the DD CB opcode are no fetches
        var cpu = new Z80(new TestMemory(0xDD, 0x21, 0x34, 0x12, 0xDD, 0xCB, 0x01, 0xC6, 0xED, 0x44));
        var before = new List<int>();
        var after = new List<int>();
        cpu.BeforeFetch += pc => before.Add(pc);
        cpu.AfterFetch += pc => after.Add(pc);

        cpu.Step();
        cpu.Step();
        cpu.Step();

        // DD 21, DD CB and ED 44 each count as two fetches, at 0-1, 4-5 and 8-9; AfterFetch gets
        // the address one past each fetched byte.
        Assert.Equal([0, 1, 4, 5, 8, 9], before);
        Assert.Equal([1, 2, 5, 6, 9, 10], after);
    }

    [Fact]
    public void Reset_RestoresThePowerOnState()
    {
        // LD SP,0x8000; EI; HALT
        var cpu = new Z80(new TestMemory(0x31, 0x00, 0x80, 0xFB, 0x76));
        cpu.Step();
        cpu.Step();
        cpu.Step();
        // Changed so that the assertions below see Reset write A and F.
        cpu.Registers.A = 0x12;
        cpu.Registers.F = Flags.None;

        cpu.Reset();

        Assert.Equal(0xFF, cpu.Registers.A);
        Assert.Equal(Flags.All, cpu.Registers.F);
        Assert.Equal(0x0000, cpu.Registers.PC);
        Assert.Equal(0xFFFF, cpu.Registers.SP);
        Assert.False(cpu.IFF1);
        Assert.False(cpu.IFF2);
        Assert.False(cpu.IsHalted);
    }
}
