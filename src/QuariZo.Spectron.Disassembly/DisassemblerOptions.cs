/*
 * Mutable settings holder; callers can change NumberFormat after construction, and it starts as
 * dollar-prefixed hex.
 */
using QuariZo.Spectron.Disassembly.Formatters;

namespace QuariZo.Spectron.Disassembly;

public sealed class DisassemblerOptions
{
    public NumberFormat NumberFormat { get; set; } = NumberFormat.HexPrefixDollar;
}
