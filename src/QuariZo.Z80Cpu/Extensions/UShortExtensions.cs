/*
 * Splits a 16-bit value into its bytes, so that var (high, low) = Registers.PC works.
 */
namespace QuariZo.Z80Cpu.Extensions;

public static class UShortExtensions
{
    public static void Deconstruct(this ushort value, out byte high, out byte low)
    {
        high = (byte)(value >> 8);
        low = (byte)value;
    }
}
