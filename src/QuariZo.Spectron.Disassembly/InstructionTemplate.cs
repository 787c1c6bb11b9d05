/*
 * Pairs an instruction's text pattern with its undocumented flag; record equality compares both
 * values.
 */
namespace QuariZo.Spectron.Disassembly;

internal sealed record InstructionTemplate(string Pattern, bool IsUndocumented = false);
