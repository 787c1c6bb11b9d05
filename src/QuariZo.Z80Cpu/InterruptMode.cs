/*
 * The maskable interrupt modes that IM 0, IM 1 and IM 2 select.
 */
namespace QuariZo.Z80Cpu;

/// <summary>
/// Modes 0 and 1 both restart at 0x38; mode 2 reads the handler's address from I:data.
/// </summary>
public enum InterruptMode
{
    Mode0,
    Mode1,
    Mode2
}
