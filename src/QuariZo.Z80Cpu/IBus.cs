/*
 * The port device that the host may attach with Z80.AddBus; IN, OUT and the block I/O instructions
 * go through it.
 */
namespace QuariZo.Z80Cpu;

/// <summary>
/// Implemented by the host. The address is the full 16-bit port, such as 0x7FFE for B=0x7F, C=0xFE.
/// </summary>
public interface IBus
{
    byte Read(ushort address);

    void Write(ushort address, byte data);
}
