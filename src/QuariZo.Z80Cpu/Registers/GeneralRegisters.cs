/*
 * A, F, B, C, D, E, H and L, the registers that the Z80 holds twice: RegisterSet's own, and the
 * shadow set in RegisterSet.Prime that EX AF,AF and EXX swap with.
 */
namespace QuariZo.Z80Cpu.Registers;

public class GeneralRegisters
{
    public byte A { get; set; }
    public Flags F { get; set; }
    public byte B { get; set; }
    public byte C { get; set; }
    public byte D { get; set; }
    public byte E { get; set; }
    public byte H { get; set; }
    public byte L { get; set; }
}
