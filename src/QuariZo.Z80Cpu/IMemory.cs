/*
 * The 64 KiB address space that the host hands to Z80; every memory access of an instruction goes
 * through it.
 */
namespace QuariZo.Z80Cpu;

/// <summary>
/// Implemented by the host. Z80 charges the access's ticks and contention before each call.
/// </summary>
public interface IMemory
{
    byte Read(ushort address);

    void Write(ushort address, byte data);
}
