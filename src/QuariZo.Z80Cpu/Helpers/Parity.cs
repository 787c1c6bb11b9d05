/*
 * The parity flag of every byte value, computed once, so an instruction finds it with one lookup.
 */
using QuariZo.Z80Cpu.Registers;

namespace QuariZo.Z80Cpu.Helpers;

public static class Parity
{
    /// <summary>
    /// Flags.P for a byte with an even number of set bits, such as 0x03, and Flags.None otherwise.
    /// </summary>
    public static Flags[] Lookup { get; } = Enumerable.Range(0, 256)
        .Select(value => int.IsEvenInteger(int.PopCount(value)) ? Flags.P : Flags.None)
        .ToArray();
}
