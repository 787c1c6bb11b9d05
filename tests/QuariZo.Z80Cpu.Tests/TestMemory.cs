/*
 * The host's part in the tests: a flat 64 KiB memory with a program loaded at address 0.
 */
namespace QuariZo.Z80Cpu.Tests;

internal sealed class TestMemory : IMemory
{
    public byte[] Bytes { get; } = new byte[0x10000];

    public TestMemory(params byte[] program) => Load(0, program);

    public void Load(ushort address, params byte[] data) => data.CopyTo(Bytes, address);

    public byte Read(ushort address) => Bytes[address];

    public void Write(ushort address, byte data) => Bytes[address] = data;
}
