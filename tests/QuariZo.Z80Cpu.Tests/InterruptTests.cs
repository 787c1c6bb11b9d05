/*
 * Maskable interrupts taken by Run, the IM 2 vector, and the NMI with RETN.
 */
namespace QuariZo.Z80Cpu.Tests;

public class InterruptTests
{
    private const int FrameTicks = 69888;

    [Fact]
    public void Run_TakesOneMode1InterruptPerFrameAndWakesHalt()
    {
        // IM 1; EI; HALT; JR back to the HALT, with six NOPs; EI; RET at 0x38
        var memory = new TestMemory(0xED, 0x56, 0xFB, 0x76, 0x18, 0xFD);
        // JR 0xFD goes from 6 back to the HALT at 3; the handler's six NOPs, EI and RET take 38
        // T-states, so it returns after the 32-tick window has closed and the HALT waits for the
        // next frame.
        memory.Load(0x38, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0xFB, 0xC9);
        var cpu = new Z80(memory);
        var handlerTicks = new List<int>();
        cpu.BeforeInstruction += pc =>
        {
            if (pc == 0x38)
            {
                handlerTicks.Add(cpu.Clock.Ticks);
            }
        };

        for (var frame = 0; frame < 3; frame++)
        {
            handlerTicks.Clear();
            // Read before Run, since NewFrame carries the ticks past the previous frame's end into
            // the new frame.
            var overrun = frame == 0 ? 0 : cpu.Clock.Ticks - FrameTicks;

            cpu.Run(FrameTicks);

            Assert.True(cpu.Clock.IsFrameComplete);
            Assert.True(cpu.IsHalted);
            var ticks = Assert.Single(handlerTicks);
            // From the second frame, the handler starts the overrun plus 13 ticks of acknowledge in
            if (frame > 0)
            {
                // The first frame is skipped because IM 1, EI and HALT run before its interrupt
                // can be taken.
                Assert.Equal(overrun + 13, ticks);
            }
        }
    }

    [Fact]
    public void TriggerInt_Mode2JumpsThroughTheVectorAtIAndData()
    {
        var memory = new TestMemory();
        memory.Load(0x80FF, 0x34, 0x12);
        // I=0x80 and data 0xFF form the vector address 0x80FF, whose little-endian word 0x34, 0x12
        // becomes PC 0x1234.
        var cpu = new Z80(memory) { IFF1 = true, IM = InterruptMode.Mode2 };
        cpu.Registers.I = 0x80;

        cpu.TriggerInt(0xFF);

        Assert.Equal(0x1234, cpu.Registers.PC);
        Assert.False(cpu.IFF1);
    }

    [Theory]
    [InlineData(0x00, new[] { 0x00, 0x01, 0x38, 0x39 })]
    [InlineData(0xF3, new[] { 0x00, 0x01, 0x02, 0x03 })]
    public void Run_TakesTheInterruptOneInstructionAfterEiAndNoneAfterDi(byte second, int[] expected)
    {
        // EI; NOP or DI; NOP; NOP
        var cpu = new Z80(new TestMemory(0xFB, second, 0x00, 0x00)) { IM = InterruptMode.Mode1 };
        var seen = new List<int>();
        cpu.BeforeInstruction += pc =>
        {
            seen.Add(pc);
            if (seen.Count == 4)
            {
                cpu.Break();
            }
        };

        cpu.Run(FrameTicks);

        Assert.Equal(expected, seen);
    }

    [Fact]
    public void EiHoldsOffTheInterruptUntilTheNextInstructionStartsWhenSteppedOrBroken()
    {
        // EI; NOP; NOP, stepped by the host, then run with a break before the NOP after EI
        var stepped = new Z80(new TestMemory(0xFB, 0x00, 0x00)) { IM = InterruptMode.Mode1 };
        stepped.Step();
        stepped.TriggerInt(0xFF);
        // A TriggerInt right after EI is ignored, and one after the next instruction is accepted.
        Assert.Equal(0x0001, stepped.Registers.PC);
        stepped.Step();
        stepped.TriggerInt(0xFF);
        Assert.Equal(0x0038, stepped.Registers.PC);

        var broken = new Z80(new TestMemory(0xFB, 0x00, 0x00)) { IM = InterruptMode.Mode1 };
        var seen = new List<int>();
        broken.BeforeInstruction += pc =>
        {
            seen.Add(pc);
            if (seen.Count == 2)
            {
                broken.Break();
            }
        };

        broken.Run(FrameTicks);
        broken.Run();

        // The break came before the NOP at 1 ran, so the second Run raises BeforeInstruction at 1
        // again and takes the interrupt only after that NOP.
        Assert.Equal([0x00, 0x01, 0x01, 0x38], seen[..4]);
    }

    [Fact]
    public void TriggerNmi_JumpsTo0x66AndRetnRestoresIff1()
    {
        var memory = new TestMemory();
        memory.Load(0x66, 0xED, 0x45);
        var cpu = new Z80(memory) { IFF1 = true };

        cpu.TriggerNmi();
        Assert.Equal(0x66, cpu.Registers.PC);
        Assert.False(cpu.IFF1);
        // Acceptance clears IFF1 and leaves in IFF2 the state that RETN puts back.
        Assert.True(cpu.IFF2);

        cpu.Step();
        // TriggerNmi pushed PC 0, which RETN pops.
        Assert.Equal(0x0000, cpu.Registers.PC);
        Assert.True(cpu.IFF1);
    }
}
