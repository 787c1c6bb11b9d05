/*
 * The Z80's registers. The pairs BC, DE and HL are read and written through their halves, and XHL
 * stands for HL, IX or IY by the register context that a DD or FD prefix sets.
 */
using QuariZo.Z80Cpu.Extensions;

namespace QuariZo.Z80Cpu.Registers;

/// <summary>
/// Every register starts at zero; Z80.Reset sets A, F, PC and SP through an object initializer.
/// </summary>
public class RegisterSet : GeneralRegisters
{
    public byte I { get; set; }
    public byte R { get; set; }
    public ushort PC { get; set; }
    public ushort SP { get; set; }
    public ushort IX { get; set; }
    public ushort IY { get; set; }

    public ushort BC
    {
        get => (ushort)((B << 8) | C);
        set => (B, C) = value;
    }

    public ushort DE
    {
        get => (ushort)((D << 8) | E);
        set => (D, E) = value;
    }

    public ushort HL
    {
        get => (ushort)((H << 8) | L);
        set => (H, L) = value;
    }

    /// <summary>
    /// I in the high byte and R in the low, the address of the internal cycles that Z80 charges.
    /// </summary>
    public ushort IR => (ushort)((I << 8) | R);

    public RegisterContext Context { get; set; } = RegisterContext.HL;

    public bool UseIndexRegister => Context != RegisterContext.HL;

    /// <summary>
    /// HL in the HL context, IX after DD and IY after FD.
    /// </summary>
    public ushort XHL
    {
        get => Context switch
        {
            RegisterContext.IX => IX,
            RegisterContext.IY => IY,
            _ => HL
        };
        set
        {
            switch (Context)
            {
                case RegisterContext.IX:
                    IX = value;
                    break;
                case RegisterContext.IY:
                    IY = value;
                    break;
                default:
                    HL = value;
                    break;
            }
        }
    }

    /// <summary>
    /// The high byte of XHL: H, IXH or IYH.
    /// </summary>
    public byte XH
    {
        get => (byte)(XHL >> 8);
        set => XHL = (ushort)((value << 8) | XL);
    }

    /// <summary>
    /// The low byte of XHL: L, IXL or IYL.
    /// </summary>
    public byte XL
    {
        get => (byte)XHL;
        set => XHL = (ushort)((XH << 8) | value);
    }

    public GeneralRegisters Prime { get; } = new();
}
