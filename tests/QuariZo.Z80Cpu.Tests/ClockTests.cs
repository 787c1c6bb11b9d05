/*
 * Instruction timing, frames and the 48K's memory and port contention.
 */
namespace QuariZo.Z80Cpu.Tests;

public class ClockTests
{
    private const int FrameTicks = 69888;

    [Fact]
    public void Step_ChargesTheChipsTStates()
    {
        // NOP; LD BC,0x1234; ADD HL,BC; IN A,(0xFE); JR +0; JR NZ,+0 (Z is set after Reset)
        var cpu = new Z80(new TestMemory(0x00, 0x01, 0x34, 0x12, 0x09, 0xDB, 0xFE, 0x18, 0x00, 0x20, 0x00));

        foreach (var expected in new[] { 4, 10, 11, 11, 12, 7 })
        {
            var before = cpu.Clock.Ticks;
            cpu.Step();
            Assert.Equal(expected, cpu.Clock.Ticks - before);
        }
    }

    [Fact]
    public void Run_EndsTheFrameAndCarriesTheOverrun()
    {
        // A 22-tick loop: LD BC,0; JR back. 3176 loops and one LD BC end at 69882, the JR at 69894.
        var cpu = new Z80(new TestMemory(0x01, 0x00, 0x00, 0x18, 0xFB));
        int? frameStart = null;
        cpu.BeforeInstruction += _ => frameStart ??= cpu.Clock.Ticks;

        cpu.Run(FrameTicks);
        Assert.True(cpu.Clock.IsFrameComplete);
        Assert.Equal(FrameTicks + 6, cpu.Clock.Ticks);

        frameStart = null;
        cpu.Run(FrameTicks);
        Assert.True(cpu.Clock.IsFrameComplete);
        Assert.Equal(6, frameStart);
    }

    [Theory]
    [InlineData(0x4000, 17)]
    [InlineData(0x8000, 13)]
    public void Step_ReadInScreenMemoryWaitsWhileTheScreenIsDrawn(int address, int expected)
    {
        // LD A,(nn): the read comes 10 ticks in, at tick 14345, where the delay is 4
        var cpu = new Z80(new TestMemory(0x3A, (byte)address, (byte)(address >> 8)));
        cpu.Clock.AddTicks(14335);

        cpu.Step();

        Assert.Equal(expected, cpu.Clock.Ticks - 14335);
    }

    [Theory]
    [InlineData(0x40FE, 18)]
    [InlineData(0x40FF, 24)]
    [InlineData(0x80FE, 17)]
    [InlineData(0x80FF, 12)]
    public void Step_PortCycleWaitsByPortAddress(int port, int expected)
    {
        // OUT (C),A: the I/O cycle starts after the 8 ticks of ED 79, at the first contended tick
        var cpu = new Z80(new TestMemory(0xED, 0x79));
        cpu.Registers.BC = (ushort)port;
        cpu.Clock.AddTicks(14327);

        cpu.Step();

        Assert.Equal(expected, cpu.Clock.Ticks - 14327);
    }
}
