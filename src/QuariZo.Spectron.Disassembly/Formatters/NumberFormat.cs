/*
 * The ways a disassembler can write a number; DisassemblerOptions starts with dollar-prefixed hex.
 */
namespace QuariZo.Spectron.Disassembly.Formatters;

public enum NumberFormat
{
    /// <summary>
    /// Hexadecimal with a leading dollar sign, such as $3F.
    /// </summary>
    HexPrefixDollar
}
