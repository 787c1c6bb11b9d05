/*
 * Which register pair an instruction that names HL uses: HL itself, or IX after DD, IY after FD.
 */
namespace QuariZo.Z80Cpu.Registers;

public enum RegisterContext
{
    HL,
    IX,
    IY
}
