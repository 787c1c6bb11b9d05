/*
 * The bits of the F register, in their places from carry (bit 0) to sign (bit 7).
 */
namespace QuariZo.Z80Cpu.Registers;

/// <summary>
/// X and Y are the undocumented copies of bits 3 and 5 of a result; P is parity or overflow.
/// </summary>
[Flags]
public enum Flags : byte
{
    None = 0x00,
    C = 0x01,
    N = 0x02,
    P = 0x04,
    X = 0x08,
    H = 0x10,
    Y = 0x20,
    Z = 0x40,
    S = 0x80,
    All = 0xFF
}
