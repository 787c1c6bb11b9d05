/*
 * The README's example host: hands Z80 a 64 KiB memory and a port bus that prints its writes,
 * loads a raw binary at address 0, runs it for some 48K frames and prints the registers.
 */
using QuariZo.Z80Cpu;

namespace QuariZo.Example;

internal static class Program
{
    private sealed class Memory(byte[] bytes) : IMemory
    {
        public byte Read(ushort address) => bytes[address];

        public void Write(ushort address, byte data) => bytes[address] = data;
    }

    private sealed class Bus : IBus
    {
        public byte Read(ushort address) => 0xFF;

        public void Write(ushort address, byte data) => Console.WriteLine($"OUT {address:X4} {data:X2}");
    }

    private static int Main(string[] args)
    {
        var bytes = new byte[0x10000];

        try
        {
            var program = File.ReadAllBytes(args[0]);
            program.AsSpan(0, Math.Min(program.Length, bytes.Length)).CopyTo(bytes);
        }
        catch (Exception e) when (e is IndexOutOfRangeException or IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("usage: QuariZo.Example <binary file> [frames], with a readable file");
            return 1;
        }

        var frames = args.Length > 1 ? int.Parse(args[1]) : 1;
        var cpu = new Z80(new Memory(bytes)).AddBus(new Bus());

        for (var frame = 0; frame < frames; frame++)
        {
            cpu.Run(69888);
        }

        var r = cpu.Registers;
        Console.WriteLine($"PC={r.PC:X4} SP={r.SP:X4} AF={r.A:X2}{(byte)r.F:X2} BC={r.BC:X4} DE={r.DE:X4} " +
                          $"HL={r.HL:X4} IX={r.IX:X4} IY={r.IY:X4} Ticks={cpu.Clock.Ticks}");
        return 0;
    }
}
