/*
 * Emulates the processor by looking each opcode up in a table of actions. The constructor
 * registers a lambda for every mnemonic, and Step fetches bytes, follows the CB, ED, DD and FD
 * prefixes and runs the matching action. Prefix state (the ED flag, the IX/IY register context and
 * the CB displacement) lives in fields and in the register set only for one Step, and is cleared
 * at its end. Every memory and port access goes through a few read and write helpers that charge
 * ticks and contention to Clock, so frame timing follows from the accesses each instruction makes.
 * Run repeats Step until the clock reports a finished frame or a breakpoint is requested, taking
 * maskable interrupts in the clock's interrupt window and idling while halted.
 */
using QuariZo.Z80Cpu.Extensions;
using QuariZo.Z80Cpu.Helpers;
using QuariZo.Z80Cpu.OpCodes;
using QuariZo.Z80Cpu.Registers;

namespace QuariZo.Z80Cpu;

/// <summary>
/// Holds the register set, the interrupt flip-flops and the clock. The host builds it with a
/// memory, may attach a port device with AddBus, and then calls Run(frameTicks) once per frame or
/// Step for a single instruction.
/// </summary>
public class Z80
{
    /// <summary>
    /// Restart target shared by the RST 38h opcode and by maskable interrupts in modes 0 and 1.
    /// </summary>
    private const int RST38 = 0x38;
    
    /// <summary>
    /// Indexed by bit number 0–7, so BitMasks[3] is 0x08. InvertedBitMasks holds the complement of
    /// each entry for RES; entry 3 is 0xF7 and clears only bit 3.
    /// </summary>
    private static readonly byte[] BitMasks = [0x01, 0x02, 0x04, 0x08, 0x10, 0x20, 0x40, 0x80];
    private static readonly byte[] InvertedBitMasks = [0xFE, 0xFD, 0xFB, 0xF7, 0xEF, 0xDF, 0xBF, 0x7F];

    /// <summary>
    /// Set by an ED prefix in Step so that the next opcode is looked up as 0xED00 | opcode; cleared
    /// at the end of every Step.
    /// </summary>
    private bool _isExtendedInstruction;
    /// <summary>
    /// Signed displacement for the DD CB d op and FD CB d op forms. ExecuteBitOpCodes reads it
    /// before the final opcode, and BIT, SET, RES and the shift helpers add it to XHL. It is zero
    /// outside those forms because Step clears it.
    /// </summary>
    private sbyte _indexRegisterOffset;
    /// <summary>
    /// Raised by EI so that neither Run nor TriggerInt accepts a maskable interrupt until one more
    /// instruction has started; Step clears it as it starts that instruction.
    /// </summary>
    private bool _isEIPending;
    /// <summary>
    /// Set by Break, typically from a BeforeInstruction handler, and consumed by Run, which then
    /// returns before executing the instruction at PC.
    /// </summary>
    private bool _isBreakpoint;

    /// <summary>
    /// Instruction table keyed either by mnemonic or by numeric opcode; filled in SetupInstructions
    /// and read by Step and ExecuteBitOpCodes.
    /// </summary>
    private readonly OpCodesIndex _opCodes = new ();
    private readonly IMemory _memory;
    /// <summary>
    /// Optional port device, null until AddBus is called. While it is null, port reads return 0xFF
    /// and port writes go nowhere.
    /// </summary>
    private IBus? _bus;

    /// <summary>
    /// Raised by Run with the PC of the instruction about to execute, before the breakpoint check,
    /// so a handler can call Break to stop there; Step alone never raises it.
    /// </summary>
    public delegate void BeforeInstructionEvent(ushort pc);

    public event BeforeInstructionEvent? BeforeInstruction;
    
    /// <summary>
    /// Raised by FetchOpCode after the opcode byte is read and R is incremented, with PC already
    /// past that byte.
    /// </summary>
    public delegate void AfterFetchEvent(ushort pc);
    public event AfterFetchEvent? AfterFetch;

    /// <summary>
    /// Raised by FetchOpCode before each opcode read, including every prefix byte, with PC still on
    /// the byte about to be fetched.
    /// </summary>
    public delegate void BeforeFetchEvent(ushort pc);
    public event BeforeFetchEvent? BeforeFetch;

    /// <summary>
    /// Selects which helper Execute_ShiftRotate applies to its operand.
    /// </summary>
    private enum ShiftRotateOperation
    {
        RLC,
        RL,
        RRC,
        RR,
        SLA,
        SRA,
        SRL,
        SLL
    }

    /// <summary>
    /// Reads a port whose 16-bit address is topHalf:bottomHalf, charging contention before and
    /// after the access. For example, IN A,(C) with B=0x7F and C=0xFE reads port 0x7FFE.
    /// </summary>
    private byte ReadBus(byte topHalf, byte bottomHalf)
    {
        var address = (ushort)((topHalf << 8) | bottomHalf);

        Clock.AddPortPreContention(address);
        Clock.AddPortPostContention(address);

        return _bus?.Read(address) ?? 0xFF;
    }

    /// <summary>
    /// Port-write counterpart of ReadBus, with the same address forming and contention; the data is
    /// dropped when no bus is attached.
    /// </summary>
    private void WriteBus(byte topHalf, byte bottomHalf, byte data)
    {
        var address = (ushort)((topHalf << 8) | bottomHalf);

        Clock.AddPortPreContention(address);
        Clock.AddPortPostContention(address);

        _bus?.Write(address, data);
    }

    /// <summary>
    /// 16-bit group. Entries naming HL use XHL, so a DD or FD prefix redirects them to IX or IY,
    /// while the ADC and SBC entries use HL directly.
    /// </summary>
    private void Add16BitArithmeticInstructions()
    {
        _opCodes["ADD HL,BC"] = () => Execute_ADD(Registers.BC);
        _opCodes["ADD HL,DE"] = () => Execute_ADD(Registers.DE);
        _opCodes["ADD HL,HL"] = () => Execute_ADD(Registers.XHL);
        _opCodes["ADD HL,SP"] = () => Execute_ADD(Registers.SP);
        _opCodes["ADC HL,BC"] = () => Execute_ADC(Registers.BC);
        _opCodes["ADC HL,DE"] = () => Execute_ADC(Registers.DE);
        _opCodes["ADC HL,HL"] = () => Execute_ADC(Registers.HL);
        _opCodes["ADC HL,SP"] = () => Execute_ADC(Registers.SP);
        _opCodes["SBC HL,BC"] = () => Execute_SBC(Registers.BC);
        _opCodes["SBC HL,DE"] = () => Execute_SBC(Registers.DE);
        _opCodes["SBC HL,HL"] = () => Execute_SBC(Registers.HL);
        _opCodes["SBC HL,SP"] = () => Execute_SBC(Registers.SP);
        _opCodes["INC BC"] = () => Registers.BC = Execute_INC(Registers.BC);
        _opCodes["INC DE"] = () => Registers.DE = Execute_INC(Registers.DE);
        _opCodes["INC HL"] = () => Registers.XHL = Execute_INC(Registers.XHL);
        _opCodes["INC SP"] = () => Registers.SP = Execute_INC(Registers.SP);
        _opCodes["DEC BC"] = () => Registers.BC = Execute_DEC(Registers.BC);
        _opCodes["DEC DE"] = () => Registers.DE = Execute_DEC(Registers.DE);
        _opCodes["DEC HL"] = () => Registers.XHL = Execute_DEC(Registers.XHL);
        _opCodes["DEC SP"] = () => Registers.SP = Execute_DEC(Registers.SP);
    }

    /// <summary>
    /// 16-bit ADD into XHL. It keeps S, Z and P/V and clears N. H is the xor of both operands and
    /// the result, shifted so that bit 12 lands on the H bit: 0x0FFF + 0x0001 gives xor 0x1FFE,
    /// shifted 0x1F, masked 0x10, so H is set. Y and X come from bits 13 and 11 of the result, and
    /// C is set when the int sum passes 0xFFFF.
    /// </summary>
    private void Execute_ADD(ushort value)
    {
        Clock.AddMemoryContention(Registers.IR, 7, 1);
        
        var oldValue = Registers.XHL;

        var result = oldValue + value;
        var resultWord = (ushort) result;

        // S, Z and P/V are preserved, all other flags are recalculated
        Registers.F &= Flags.P | Flags.Z | Flags.S;
        
        // Half carry from bit 11
        Registers.F |= (Flags)((oldValue ^ value ^ resultWord) >> 8) & Flags.H;
        
        // Undocumented flags
        Registers.F |= (Flags) (resultWord >> 8) & (Flags.X | Flags.Y);
        Registers.F |= result > 0xFFFF ? Flags.C : Flags.None;

        Registers.XHL = resultWord;
    }

    /// <summary>
    /// 16-bit ADC into HL, rebuilding every flag; bit 0 of F is the carry added in. P/V flags
    /// signed overflow, meaning both operands share a sign and the result's sign differs: 0x7FFF +
    /// 0x0001 = 0x8000 sets both S and P/V. C is set when the int sum passes 65535.
    /// </summary>
    private void Execute_ADC(ushort value)
    {
        Clock.AddMemoryContention(Registers.IR, 7, 1);
        
        var oldValue = Registers.HL;

        var result = oldValue + value + ((byte)Registers.F & 1);
        var resultWord = (ushort) result;

        Registers.F = resultWord > 0x7FFF ? Flags.S : Flags.None;
        Registers.F |= resultWord == 0 ? Flags.Z : Flags.None;
        Registers.F |= (Flags)((oldValue ^ value ^ resultWord) >> 8) & Flags.H;
        Registers.F |= result > 65535 ? Flags.C : Flags.None;
        Registers.F |= (((oldValue ^ value) & 0x8000) == 0) && (((oldValue ^ resultWord) & 0x8000) != 0)
            ? Flags.P
            : Flags.None;

        // Undocumented flags
        Registers.F |= (Flags) (resultWord >> 8) & (Flags.X | Flags.Y);

        Registers.HL = resultWord;
    }

    /// <summary>
    /// 16-bit SBC on HL with N always set. C is set when the int result goes below zero. P/V is set
    /// when the operands differ in sign and the result's sign differs from the old HL, as in 0x8000
    /// - 0x0001 = 0x7FFF.
    /// </summary>
    private void Execute_SBC(ushort value)
    {
        Clock.AddMemoryContention(Registers.IR, 7, 1);
        
        var oldValue = Registers.HL;

        var result = oldValue - value - ((byte)Registers.F & 1);
        var resultWord = (ushort) result;

        Registers.F = Flags.N;
        Registers.F |= resultWord > 0x7FFF ? Flags.S : Flags.None;
        Registers.F |= resultWord == 0 ? Flags.Z : Flags.None;
        Registers.F |= (Flags)((oldValue ^ value ^ resultWord) >> 8) & Flags.H;
        Registers.F |= result < 0 ? Flags.C : Flags.None;
        Registers.F |= (((oldValue ^ value) & 0x8000) != 0) && (((oldValue ^ resultWord) & 0x8000) != 0)
            ? Flags.P
            : Flags.None;

        // Undocumented flags
        Registers.F |= (Flags) (resultWord >> 8) & (Flags.X | Flags.Y);

        Registers.HL = resultWord;
    }

    /// <summary>
    /// The 16-bit INC and DEC change no flags and wrap: 0xFFFF + 1 gives 0x0000, and 0x0000 - 1
    /// gives 0xFFFF.
    /// </summary>
    private ushort Execute_INC(ushort value)
    {
        Clock.AddMemoryContention(Registers.IR, 2, 1);
        return (ushort) (value + 1);
    }

    private ushort Execute_DEC(ushort value)
    {
        Clock.AddMemoryContention(Registers.IR, 2, 1);
        return (ushort) (value - 1);
    }

    private void Add16BitLoadInstructions()
    {
        _opCodes["LD BC,nn"] = () => Registers.BC = FetchWord();
        _opCodes["LD DE,nn"] = () => Registers.DE = FetchWord();
        _opCodes["LD HL,nn"] = () => Registers.XHL = FetchWord();
        _opCodes["LD SP,nn"] = () => Registers.SP = FetchWord();

        // Fetches the 16-bit address operand first, then loads the little-endian word stored
        // there: the low byte from nn and the high byte from nn+1.
        _opCodes["LD HL,(nn)"] = () => Registers.XHL = ReadWord(FetchWord());
        _opCodes["LD BC,(nn)"] = () => Registers.BC = ReadWord(FetchWord());
        _opCodes["LD DE,(nn)"] = () => Registers.DE = ReadWord(FetchWord());
        _opCodes["LD SP,(nn)"] = () => Registers.SP = ReadWord(FetchWord());

        _opCodes["LD (nn),HL"] = () => WriteWord(FetchWord(), Registers.XHL);
        _opCodes["LD (nn),BC"] = () => WriteWord(FetchWord(), Registers.BC);
        _opCodes["LD (nn),DE"] = () => WriteWord(FetchWord(), Registers.DE);
        _opCodes["LD (nn),SP"] = () => WriteWord(FetchWord(), Registers.SP);

        _opCodes["LD SP,HL"] = () =>
        {
            Clock.AddMemoryContention(Registers.IR, 2, 1);
            Registers.SP = Registers.XHL;
        };

        // The ED-prefixed encodings reuse the same actions, so both forms behave and time
        // identically; these lines must come after the entries they copy.
        _opCodes["ED LD HL,(nn)"] = _opCodes["LD HL,(nn)"];
        _opCodes["ED LD (nn),HL"] = _opCodes["LD (nn),HL"];

        // F is pushed as its raw byte below A, and POP AF restores it the same way.
        _opCodes["PUSH AF"] = () => Execute_PUSH(Registers.A, (byte) Registers.F);
        _opCodes["PUSH BC"] = () => Execute_PUSH(Registers.B, Registers.C);
        _opCodes["PUSH DE"] = () => Execute_PUSH(Registers.D, Registers.E);
        _opCodes["PUSH HL"] = () => Execute_PUSH(Registers.XH, Registers.XL);

        _opCodes["POP AF"] = () =>
        {
            var (a, f) = Execute_POP();
            Registers.A = a;
            Registers.F = (Flags) f;
        };
        _opCodes["POP BC"] = () => (Registers.B, Registers.C) = Execute_POP();
        _opCodes["POP DE"] = () => (Registers.D, Registers.E) = Execute_POP();
        _opCodes["POP HL"] = () => (Registers.XH, Registers.XL) = Execute_POP();
    }

    /// <summary>
    /// Decrements SP before each write, high byte first. Starting from SP=0x0000, the bytes land at
    /// 0xFFFF and 0xFFFE and SP ends at 0xFFFE.
    /// </summary>
    private void Execute_PUSH(byte highByte, byte lowByte)
    {
        Clock.AddMemoryContention(Registers.IR, 1, 1);

        Registers.SP--;
        WriteByte(Registers.SP, highByte);

        Registers.SP--;
        WriteByte(Registers.SP, lowByte);
    }

    /// <summary>
    /// Reads the low byte and then the high byte from SP upward, and frees two bytes. The tuple
    /// order lets callers deconstruct the result straight into a high and a low register.
    /// </summary>
    private (byte highByte, byte lowByte) Execute_POP()
    {
        var lowByte = ReadByte(Registers.SP);
        var highByte = ReadByte((ushort) (Registers.SP + 1));

        Registers.SP += 2;

        return (highByte, lowByte);
    }

    /// <summary>
    /// (HL) forms pass 5 to ReadByteAtExtendedHL. That extra time is charged at the displacement
    /// byte only when a DD or FD prefix turns (HL) into (IX+d) or (IY+d).
    /// </summary>
    private void Add8BitArithmeticInstructions()
    {
        _opCodes["ADD A,A"] = () => Execute_ADD(Registers.A);
        _opCodes["ADD A,B"] = () => Execute_ADD(Registers.B);
        _opCodes["ADD A,C"] = () => Execute_ADD(Registers.C);
        _opCodes["ADD A,D"] = () => Execute_ADD(Registers.D);
        _opCodes["ADD A,E"] = () => Execute_ADD(Registers.E);
        _opCodes["ADD A,H"] = () => Execute_ADD(Registers.XH);
        _opCodes["ADD A,L"] = () => Execute_ADD(Registers.XL);
        _opCodes["ADD A,n"] = () => Execute_ADD(FetchByte());
        _opCodes["ADD A,(HL)"] = () => Execute_ADD(ReadByteAtExtendedHL(5));

        _opCodes["ADC A,A"] = () => Execute_ADC(Registers.A);
        _opCodes["ADC A,B"] = () => Execute_ADC(Registers.B);
        _opCodes["ADC A,C"] = () => Execute_ADC(Registers.C);
        _opCodes["ADC A,D"] = () => Execute_ADC(Registers.D);
        _opCodes["ADC A,E"] = () => Execute_ADC(Registers.E);
        _opCodes["ADC A,H"] = () => Execute_ADC(Registers.XH);
        _opCodes["ADC A,L"] = () => Execute_ADC(Registers.XL);
        _opCodes["ADC A,n"] = () => Execute_ADC(FetchByte());
        _opCodes["ADC A,(HL)"] = () => Execute_ADC(ReadByteAtExtendedHL(5));

        _opCodes["SUB A"] = () => Execute_SUB(Registers.A);
        _opCodes["SUB B"] = () => Execute_SUB(Registers.B);
        _opCodes["SUB C"] = () => Execute_SUB(Registers.C);
        _opCodes["SUB D"] = () => Execute_SUB(Registers.D);
        _opCodes["SUB E"] = () => Execute_SUB(Registers.E);
        _opCodes["SUB H"] = () => Execute_SUB(Registers.XH);
        _opCodes["SUB L"] = () => Execute_SUB(Registers.XL);
        _opCodes["SUB n"] = () => Execute_SUB(FetchByte());
        _opCodes["SUB (HL)"] = () => Execute_SUB(ReadByteAtExtendedHL(5));

        _opCodes["SBC A,A"] = () => Execute_SBC(Registers.A);
        _opCodes["SBC A,B"] = () => Execute_SBC(Registers.B);
        _opCodes["SBC A,C"] = () => Execute_SBC(Registers.C);
        _opCodes["SBC A,D"] = () => Execute_SBC(Registers.D);
        _opCodes["SBC A,E"] = () => Execute_SBC(Registers.E);
        _opCodes["SBC A,H"] = () => Execute_SBC(Registers.XH);
        _opCodes["SBC A,L"] = () => Execute_SBC(Registers.XL);
        _opCodes["SBC A,n"] = () => Execute_SBC(FetchByte());
        _opCodes["SBC A,(HL)"] = () => Execute_SBC(ReadByteAtExtendedHL(5));

        _opCodes["AND A"] = () => Execute_AND(Registers.A);
        _opCodes["AND B"] = () => Execute_AND(Registers.B);
        _opCodes["AND C"] = () => Execute_AND(Registers.C);
        _opCodes["AND D"] = () => Execute_AND(Registers.D);
        _opCodes["AND E"] = () => Execute_AND(Registers.E);
        _opCodes["AND H"] = () => Execute_AND(Registers.XH);
        _opCodes["AND L"] = () => Execute_AND(Registers.XL);
        _opCodes["AND n"] = () => Execute_AND(FetchByte());
        _opCodes["AND (HL)"] = () => Execute_AND(ReadByteAtExtendedHL(5));

        _opCodes["OR A"] = () => Execute_OR(Registers.A);
        _opCodes["OR B"] = () => Execute_OR(Registers.B);
        _opCodes["OR C"] = () => Execute_OR(Registers.C);
        _opCodes["OR D"] = () => Execute_OR(Registers.D);
        _opCodes["OR E"] = () => Execute_OR(Registers.E);
        _opCodes["OR H"] = () => Execute_OR(Registers.XH);
        _opCodes["OR L"] = () => Execute_OR(Registers.XL);
        _opCodes["OR n"] = () => Execute_OR(FetchByte());
        _opCodes["OR (HL)"] = () => Execute_OR(ReadByteAtExtendedHL(5));

        _opCodes["XOR A"] = () => Execute_XOR(Registers.A);
        _opCodes["XOR B"] = () => Execute_XOR(Registers.B);
        _opCodes["XOR C"] = () => Execute_XOR(Registers.C);
        _opCodes["XOR D"] = () => Execute_XOR(Registers.D);
        _opCodes["XOR E"] = () => Execute_XOR(Registers.E);
        _opCodes["XOR H"] = () => Execute_XOR(Registers.XH);
        _opCodes["XOR L"] = () => Execute_XOR(Registers.XL);
        _opCodes["XOR n"] = () => Execute_XOR(FetchByte());
        _opCodes["XOR (HL)"] = () => Execute_XOR(ReadByteAtExtendedHL(5));

        _opCodes["CP A"] = () => Execute_CP(Registers.A);
        _opCodes["CP B"] = () => Execute_CP(Registers.B);
        _opCodes["CP C"] = () => Execute_CP(Registers.C);
        _opCodes["CP D"] = () => Execute_CP(Registers.D);
        _opCodes["CP E"] = () => Execute_CP(Registers.E);
        _opCodes["CP H"] = () => Execute_CP(Registers.XH);
        _opCodes["CP L"] = () => Execute_CP(Registers.XL);
        _opCodes["CP n"] = () => Execute_CP(FetchByte());
        _opCodes["CP (HL)"] = () => Execute_CP(ReadByteAtExtendedHL(5));

        _opCodes["INC A"] = () => Registers.A = Execute_INC(Registers.A);
        _opCodes["INC B"] = () => Registers.B = Execute_INC(Registers.B);
        _opCodes["INC C"] = () => Registers.C = Execute_INC(Registers.C);
        _opCodes["INC D"] = () => Registers.D = Execute_INC(Registers.D);
        _opCodes["INC E"] = () => Registers.E = Execute_INC(Registers.E);
        _opCodes["INC H"] = () => Registers.XH = Execute_INC(Registers.XH);
        _opCodes["INC L"] = () => Registers.XL = Execute_INC(Registers.XL);
        // Read-modify-write. The extra cycle between the read and the write is charged at HL in
        // the plain form and at the computed index address otherwise.
        _opCodes["INC (HL)"] = () =>
        {
            var address = CalculateExtendedHL(5);
            var value = ReadByte(address);

            Clock.AddMemoryContention(Registers.Context == RegisterContext.HL ? Registers.HL : address, 1, 1);
            
            WriteByte(address, Execute_INC(value));
        };

        _opCodes["DEC A"] = () => Registers.A = Execute_DEC(Registers.A);
        _opCodes["DEC B"] = () => Registers.B = Execute_DEC(Registers.B);
        _opCodes["DEC C"] = () => Registers.C = Execute_DEC(Registers.C);
        _opCodes["DEC D"] = () => Registers.D = Execute_DEC(Registers.D);
        _opCodes["DEC E"] = () => Registers.E = Execute_DEC(Registers.E);
        _opCodes["DEC H"] = () => Registers.XH = Execute_DEC(Registers.XH);
        _opCodes["DEC L"] = () => Registers.XL = Execute_DEC(Registers.XL);
        _opCodes["DEC (HL)"] = () =>
        {
            var address = CalculateExtendedHL(5);
            var value = ReadByte(address);
            
            Clock.AddMemoryContention(Registers.Context == RegisterContext.HL ? Registers.HL : address, 1, 1);

            WriteByte(address, Execute_DEC(value));
        };
    }

    /// <summary>
    /// 8-bit ADD into A, which also serves ADC through addCarry. S, Y and X are bits 7, 5 and 3 of
    /// the result. H is bit 4 of old^value^result: 0x0F + 0x01 = 0x10 gives 0x1E, so H is set. N is
    /// cleared, C is set when the int sum exceeds 0xFF, and P/V marks signed overflow, as in 0x7F +
    /// 0x01 = 0x80.
    /// </summary>
    private void Execute_ADD(byte value, bool addCarry = false)
    {
        var oldValue = Registers.A;

        // We carry only for ADC
        var result = Registers.A + value + (addCarry ? ((byte)Registers.F & 1) : 0);
        var resultByte = (byte) result;

        Registers.F = (Flags)(0xA8 /*1010 1000 */ & resultByte);
        Registers.F |= resultByte == 0 ? Flags.Z : Flags.None;
        Registers.F |= (Flags)((oldValue ^ value ^ resultByte) & 0x10);
        Registers.F |= result > 0xFF ? Flags.C : Flags.None;
        Registers.F |= (((oldValue ^ value) & 0x80) == 0) && (((oldValue ^ resultByte) & 0x80) != 0)
            ? Flags.P
            : Flags.None;

        Registers.A = resultByte;
    }

    private void Execute_ADC(byte value)
    {
        Execute_ADD(value, addCarry: true);
    }

    /// <summary>
    /// 8-bit SUB/SBC, with the same flag layout as Execute_ADD but N set. C is set when the int
    /// result is negative, as in 0x00 - 0x01. P/V is set when the operands differ in sign and the
    /// result's sign differs from the old A, as in 0x80 - 0x01 = 0x7F.
    /// </summary>
    private void Execute_SUB(byte value, bool subCarry = false)
    {
        var oldValue = Registers.A;

        // We borrow only for SBC
        var result = Registers.A - value - (subCarry ? ((byte)Registers.F & 1) : 0);
        var resultByte = (byte) result;

        Registers.F = (Flags)(0xA8 & resultByte) | Flags.N;
        Registers.F |= resultByte == 0 ? Flags.Z : Flags.None;
        Registers.F |= (Flags)((oldValue ^ value ^ resultByte) & 0x10);
        Registers.F |= result < 0 ? Flags.C : Flags.None;
        Registers.F |= (((oldValue ^ value) & 0x80) != 0) && (((oldValue ^ resultByte) & 0x80) != 0)
            ? Flags.P
            : Flags.None;

        Registers.A = resultByte;
    }

    private void Execute_SBC(byte value)
    {
        Execute_SUB(value, subCarry: true);
    }

    /// <summary>
    /// The logical operations replace every flag: S, Y and X from the new A, P/V from the parity
    /// table entry, Z on zero, and C and N cleared. Only AND sets H.
    /// </summary>
    private void Execute_AND(byte value)
    {
        Registers.A &= value;
        Registers.F = (Flags)((0xA8 & Registers.A) | (byte)Flags.H | (byte) Parity.Lookup[Registers.A]);
        Registers.F |= Registers.A == 0 ? Flags.Z : Flags.None;
    }

    private void Execute_OR(byte value)
    {
        Registers.A |= value;
        Registers.F = (Flags)((0xA8 & Registers.A) | (byte)Parity.Lookup[Registers.A]);
        Registers.F |= Registers.A == 0 ? Flags.Z : Flags.None;
    }

    private void Execute_XOR(byte value)
    {
        Registers.A ^= value;
        Registers.F = (Flags)((0xA8 & Registers.A) | (byte)Parity.Lookup[Registers.A]);
        Registers.F |= Registers.A == 0 ? Flags.Z : Flags.None;
    }

    /// <summary>
    /// Compare works like SUB but leaves A unchanged, and Y and X are copied from the operand
    /// rather than the difference; A=0x10 with CP 0x28 sets both. The int difference keeps its
    /// sign, so the overflow test reads bit 7 of its two's-complement form.
    /// </summary>
    private void Execute_CP(byte value)
    {
        var result = Registers.A - value;
        var resultByte = (byte)result;

        Registers.F = Flags.N;
        Registers.F |= (Flags)(0x80 & resultByte);
        Registers.F |= (Flags)(0x28 & value);
        Registers.F |= (Flags)((Registers.A ^ value ^ resultByte) & 0x10);
        Registers.F |= result == 0 ? Flags.Z : Flags.None;
        Registers.F |= (((Registers.A ^ value) & 0x80) != 0) && (((Registers.A ^ result) & 0x80) != 0)
            ? Flags.P
            : Flags.None;
        Registers.F |= result < 0 ? Flags.C : Flags.None;
    }

    /// <summary>
    /// 8-bit INC keeps C and rebuilds the other flags. P/V is set only when 0x7F becomes 0x80, and
    /// H when the low nibble was 0xF, as in 0x0F to 0x10.
    /// </summary>
    private byte Execute_INC(byte value)
    {
        var result = (byte)(value + 1);

        Registers.F &= Flags.C;
        Registers.F |= (Flags)(0xA8 & result);
        Registers.F |= value == 0x7F ? Flags.P : Flags.None;
        Registers.F |= (value & 0x0F) == 0X0F ? Flags.H : Flags.None;
        Registers.F |= result == 0 ? Flags.Z : Flags.None;
        
        return result;
    }

    /// <summary>
    /// 8-bit DEC keeps C and sets N. P/V is set only when 0x80 becomes 0x7F, and H when the low
    /// nibble was 0, a borrow out of bit 4.
    /// </summary>
    private byte Execute_DEC(byte value)
    {
        var result = (byte)(value - 1);

        Registers.F &= Flags.C;
        Registers.F |= Flags.N;
        Registers.F |= (Flags)(0xA8 & result);
        Registers.F |= value == 0x80 ? Flags.P : Flags.None;
        Registers.F |= (value & 0x0F) == 0 ? Flags.H : Flags.None;
        Registers.F |= result == 0 ? Flags.Z : Flags.None;
        
        return result;
    }

    /// <summary>
    /// Register names H and L map to XH and XL, so under a DD or FD prefix LD H,B loads into the
    /// high half of IX or IY.
    /// </summary>
    private void Add8BitLoadInstructions()
    {
        _opCodes["LD A,n"] = () => Registers.A = FetchByte();
        _opCodes["LD B,n"] = () => Registers.B = FetchByte();
        _opCodes["LD C,n"] = () => Registers.C = FetchByte();
        _opCodes["LD D,n"] = () => Registers.D = FetchByte();
        _opCodes["LD E,n"] = () => Registers.E = FetchByte();
        _opCodes["LD H,n"] = () => Registers.XH = FetchByte();
        _opCodes["LD L,n"] = () => Registers.XL = FetchByte();

        _opCodes["LD A,A"] = () => { };
        _opCodes["LD A,B"] = () => Registers.A = Registers.B;
        _opCodes["LD A,C"] = () => Registers.A = Registers.C;
        _opCodes["LD A,D"] = () => Registers.A = Registers.D;
        _opCodes["LD A,E"] = () => Registers.A = Registers.E;
        _opCodes["LD A,H"] = () => Registers.A = Registers.XH;
        _opCodes["LD A,L"] = () => Registers.A = Registers.XL;

        _opCodes["LD B,A"] = () => Registers.B = Registers.A;
        _opCodes["LD B,B"] = () => { };
        _opCodes["LD B,C"] = () => Registers.B = Registers.C;
        _opCodes["LD B,D"] = () => Registers.B = Registers.D;
        _opCodes["LD B,E"] = () => Registers.B = Registers.E;
        _opCodes["LD B,H"] = () => Registers.B = Registers.XH;
        _opCodes["LD B,L"] = () => Registers.B = Registers.XL;

        _opCodes["LD C,A"] = () => Registers.C = Registers.A;
        _opCodes["LD C,B"] = () => Registers.C = Registers.B;
        _opCodes["LD C,C"] = () => { };
        _opCodes["LD C,D"] = () => Registers.C = Registers.D;
        _opCodes["LD C,E"] = () => Registers.C = Registers.E;
        _opCodes["LD C,H"] = () => Registers.C = Registers.XH;
        _opCodes["LD C,L"] = () => Registers.C = Registers.XL;

        _opCodes["LD D,A"] = () => Registers.D = Registers.A;
        _opCodes["LD D,B"] = () => Registers.D = Registers.B;
        _opCodes["LD D,C"] = () => Registers.D = Registers.C;
        _opCodes["LD D,D"] = () => { };
        _opCodes["LD D,E"] = () => Registers.D = Registers.E;
        _opCodes["LD D,H"] = () => Registers.D = Registers.XH;
        _opCodes["LD D,L"] = () => Registers.D = Registers.XL;

        _opCodes["LD E,A"] = () => Registers.E = Registers.A;
        _opCodes["LD E,B"] = () => Registers.E = Registers.B;
        _opCodes["LD E,C"] = () => Registers.E = Registers.C;
        _opCodes["LD E,D"] = () => Registers.E = Registers.D;
        _opCodes["LD E,E"] = () => { };
        _opCodes["LD E,H"] = () => Registers.E = Registers.XH;
        _opCodes["LD E,L"] = () => Registers.E = Registers.XL;

        _opCodes["LD H,A"] = () => Registers.XH = Registers.A;
        _opCodes["LD H,B"] = () => Registers.XH = Registers.B;
        _opCodes["LD H,C"] = () => Registers.XH = Registers.C;
        _opCodes["LD H,D"] = () => Registers.XH = Registers.D;
        _opCodes["LD H,E"] = () => Registers.XH = Registers.E;
        _opCodes["LD H,H"] = () => { };
        _opCodes["LD H,L"] = () => Registers.XH = Registers.XL;

        _opCodes["LD L,A"] = () => Registers.XL = Registers.A;
        _opCodes["LD L,B"] = () => Registers.XL = Registers.B;
        _opCodes["LD L,C"] = () => Registers.XL = Registers.C;
        _opCodes["LD L,D"] = () => Registers.XL = Registers.D;
        _opCodes["LD L,E"] = () => Registers.XL = Registers.E;
        _opCodes["LD L,H"] = () => Registers.XL = Registers.XH;
        _opCodes["LD L,L"] = () => { };

        // Loads through (HL) target the real H and L, not XH/XL, so LD H,(IX+d) writes H while the
        // address still uses IX. The same holds for LD (HL),H below.
        _opCodes["LD A,(HL)"] = () => Registers.A = ReadByteAtExtendedHL(5);
        _opCodes["LD B,(HL)"] = () => Registers.B = ReadByteAtExtendedHL(5);
        _opCodes["LD C,(HL)"] = () => Registers.C = ReadByteAtExtendedHL(5);
        _opCodes["LD D,(HL)"] = () => Registers.D = ReadByteAtExtendedHL(5);
        _opCodes["LD E,(HL)"] = () => Registers.E = ReadByteAtExtendedHL(5);
        _opCodes["LD H,(HL)"] = () => Registers.H = ReadByteAtExtendedHL(5);
        _opCodes["LD L,(HL)"] = () => Registers.L = ReadByteAtExtendedHL(5);

        _opCodes["LD (HL),A"] = () => WriteByte(CalculateExtendedHL(5), Registers.A);
        _opCodes["LD (HL),B"] = () => WriteByte(CalculateExtendedHL(5), Registers.B);
        _opCodes["LD (HL),C"] = () => WriteByte(CalculateExtendedHL(5), Registers.C);
        _opCodes["LD (HL),D"] = () => WriteByte(CalculateExtendedHL(5), Registers.D);
        _opCodes["LD (HL),E"] = () => WriteByte(CalculateExtendedHL(5), Registers.E);
        _opCodes["LD (HL),H"] = () => WriteByte(CalculateExtendedHL(5), Registers.H);
        _opCodes["LD (HL),L"] = () => WriteByte(CalculateExtendedHL(5), Registers.L);
        // The displacement is fetched before the immediate, matching the DD 36 d n encoding. The
        // extra indexed time is charged at the immediate's address, which is why 0 is passed to
        // CalculateExtendedHL.
        _opCodes["LD (HL),n"] = () =>
        {
            var address = CalculateExtendedHL(0);
            var value = FetchByte();

            if (Registers.UseIndexRegister)
            {
                Clock.AddMemoryContention((ushort) (Registers.PC - 1), 2, 1);
            }
            
            WriteByte(address, value);
        };
        
        _opCodes["LD A,(BC)"] = () => Registers.A = ReadByte(Registers.BC);
        _opCodes["LD A,(DE)"] = () => Registers.A = ReadByte(Registers.DE);
        _opCodes["LD A,(nn)"] = () => Registers.A = ReadByte(FetchWord());

        _opCodes["LD (BC),A"] = () => WriteByte(Registers.BC, Registers.A);
        _opCodes["LD (DE),A"] = () => WriteByte(Registers.DE, Registers.A);
        _opCodes["LD (nn),A"] = () => WriteByte(FetchWord(), Registers.A);

        _opCodes["LD I,A"] = () =>
        {
            Clock.AddMemoryContention(Registers.IR, 1, 1);
            
            Registers.I = Registers.A;
        };

        _opCodes["LD A,I"] = () =>
        {
            Clock.AddMemoryContention(Registers.IR, 1, 1);
            
            Registers.A = Registers.I;

            Registers.F &= Flags.C;
            Registers.F |= Registers.A == 0 ? Flags.Z : Flags.None;
            Registers.F |= IFF2 ? Flags.P : Flags.None;
            Registers.F |= (Flags)(Registers.A & 0xA8);
        };

        // R is written whole here, whereas IncrementR later keeps bit 7 and counts only in the low
        // 7 bits.
        _opCodes["LD R,A"] = () =>
        {
            Clock.AddMemoryContention(Registers.IR, 1, 1);
            
            Registers.R = Registers.A;
        };

        _opCodes["LD A,R"] = () =>
        {
            Clock.AddMemoryContention(Registers.IR, 1, 1);
            
            Registers.A = Registers.R;

            Registers.F &= Flags.C;
            Registers.F |= Registers.A == 0 ? Flags.Z : Flags.None;
            Registers.F |= IFF2 ? Flags.P : Flags.None;
            Registers.F |= (Flags)(Registers.A & 0xA8);
        };
    }

    /// <summary>
    /// The loop copies b into bit because each lambda captures its variable. Without the copy,
    /// every entry would see the shared for-loop variable's final value 8 and index past BitMasks.
    /// </summary>
    private void AddBitSetResetTestInstructions()
    {
        for (var b = 0; b <= 7; b++)
        {
            var bit = b;

            _opCodes[$"BIT {bit},A"] = () => Execute_BIT(bit, Registers.A);
            _opCodes[$"BIT {bit},B"] = () => Execute_BIT(bit, Registers.B);
            _opCodes[$"BIT {bit},C"] = () => Execute_BIT(bit, Registers.C);
            _opCodes[$"BIT {bit},D"] = () => Execute_BIT(bit, Registers.D);
            _opCodes[$"BIT {bit},E"] = () => Execute_BIT(bit, Registers.E);
            _opCodes[$"BIT {bit},H"] = () => Execute_BIT(bit, Registers.H);
            _opCodes[$"BIT {bit},L"] = () => Execute_BIT(bit, Registers.L);
            _opCodes[$"BIT {bit},(HL)"] = () => Execute_BIT(bit, useHL: true);

            _opCodes[$"SET {bit},A"] = () => Registers.A = Execute_SET(bit, Registers.A);
            _opCodes[$"SET {bit},B"] = () => Registers.B = Execute_SET(bit, Registers.B);
            _opCodes[$"SET {bit},C"] = () => Registers.C = Execute_SET(bit, Registers.C);
            _opCodes[$"SET {bit},D"] = () => Registers.D = Execute_SET(bit, Registers.D);
            _opCodes[$"SET {bit},E"] = () => Registers.E = Execute_SET(bit, Registers.E);
            _opCodes[$"SET {bit},H"] = () => Registers.H = Execute_SET(bit, Registers.H);
            _opCodes[$"SET {bit},L"] = () => Registers.L = Execute_SET(bit, Registers.L);
            _opCodes[$"SET {bit},(HL)"] = () => Execute_SET(bit, useHL: true);

            _opCodes[$"RES {bit},A"] = () => Registers.A = Execute_RES(bit, Registers.A);
            _opCodes[$"RES {bit},B"] = () => Registers.B = Execute_RES(bit, Registers.B);
            _opCodes[$"RES {bit},C"] = () => Registers.C = Execute_RES(bit, Registers.C);
            _opCodes[$"RES {bit},D"] = () => Registers.D = Execute_RES(bit, Registers.D);
            _opCodes[$"RES {bit},E"] = () => Registers.E = Execute_RES(bit, Registers.E);
            _opCodes[$"RES {bit},H"] = () => Registers.H = Execute_RES(bit, Registers.H);
            _opCodes[$"RES {bit},L"] = () => Registers.L = Execute_RES(bit, Registers.L);
            _opCodes[$"RES {bit},(HL)"] = () => Execute_RES(bit, useHL: true);
        }
    }

    /// <summary>
    /// Sets Z and P/V together when the bit is clear, always sets H, keeps C, and sets S only when
    /// bit 7 is found set. In indexed and (HL) forms the operand is read from XHL plus the stored
    /// displacement, which is 0 in the plain form.
    /// </summary>
    private void Execute_BIT(int bit, byte value = 0, bool useHL = false)
    {
        ushort address = 0;
        var useExtendedHL = Registers.UseIndexRegister || useHL;

        // Perform check with the value from (HL) or (IX/IY + D)
        if (useExtendedHL)
        {
            // The ushort cast wraps the sum, so a negative displacement below address 0 lands near
            // 0xFFFF.
            address = (ushort) (Registers.XHL + _indexRegisterOffset);
            value = ReadByte(address);
            
            Clock.AddMemoryContention(address, 1, 1);
        }
        
        var bitResult = value & BitMasks[bit];

        Registers.F &= Flags.C;
        Registers.F |= Flags.H;
        Registers.F |= bitResult == 0 ? (Flags.P | Flags.Z) : Flags.None;
        Registers.F |= bitResult != 0 && bit == 7 ? Flags.S : Flags.None;

        if (useExtendedHL)
        {
            // Undocumented: with (IX/IY + D) the X and Y flags come from the high byte of the address
            if (Registers.UseIndexRegister)
            {
                Registers.F |= (Flags) ((address >> 8) & 0x28);
                return;
            }

            Registers.F |= (Flags)(value & 0x28);
            return;
        }

        Registers.F |= (Flags)(value & 0x28);
    }

    /// <summary>
    /// Returns the new value so that register forms can store it; memory forms also write it back.
    /// The memory path is taken whenever UseIndexRegister or useHL is true, at XHL plus the CB
    /// displacement, with one extra cycle charged between the read and the write.
    /// </summary>
    private byte Execute_SET(int bit, byte value = 0, bool useHL = false)
    {
        ushort address = 0;
        
        // With (IX/IY + D), the result is written not only to the operand,
        // but also to the specified CPU register
        var useExtendedHL = Registers.UseIndexRegister || useHL;

        if (useExtendedHL)
        {
            address = (ushort) (Registers.XHL + _indexRegisterOffset);
            value = ReadByte(address);
            
            Clock.AddMemoryContention(address, 1, 1);
        }
        
        var result = (byte) (value | BitMasks[bit]);

        if (useExtendedHL)
        {
            WriteByte(address, result);
        }

        return result;
    }

    private byte Execute_RES(int bit, byte value = 0, bool useHL = false)
    {
        ushort address = 0;
        
        // With (IX/IY + D), the result is written not only to the operand,
        // but also to the specified CPU register
        var useExtendedHL = Registers.UseIndexRegister || useHL;

        if (useExtendedHL)
        {
            address = (ushort) (Registers.XHL + _indexRegisterOffset);
            value = ReadByte(address);
            
            Clock.AddMemoryContention(address, 1, 1);
        }
        
        // ANDing with the inverted mask clears a single bit: RES 3 on 0xFF gives 0xF7.
        var result = (byte) (value & InvertedBitMasks[bit]);

        if (useExtendedHL)
        {
            WriteByte(address, result);
        }
        
        return result;
    }

    /// <summary>
    /// Each condition tests a single flag: C for carry, Z for zero, P/V for PE when set and PO when
    /// clear, and S for M when set and P when clear.
    /// </summary>
    private void AddCallAndReturnInstructions()
    {
        _opCodes["CALL nn"] = () => Execute_CALL();
        _opCodes["CALL C,nn"] = () => Execute_CALL((Registers.F & Flags.C) != 0);
        _opCodes["CALL NC,nn"] = () => Execute_CALL((Registers.F & Flags.C) == 0);
        _opCodes["CALL Z,nn"] = () => Execute_CALL((Registers.F & Flags.Z) != 0);
        _opCodes["CALL NZ,nn"] = () => Execute_CALL((Registers.F & Flags.Z) == 0);
        _opCodes["CALL PE,nn"] = () => Execute_CALL((Registers.F & Flags.P) != 0);
        _opCodes["CALL PO,nn"] = () => Execute_CALL((Registers.F & Flags.P) == 0);
        _opCodes["CALL M,nn"] = () => Execute_CALL((Registers.F & Flags.S) != 0);
        _opCodes["CALL P,nn"] = () => Execute_CALL((Registers.F & Flags.S) == 0);

        _opCodes["RET"] = Execute_RET;
        _opCodes["RET C"] = () => Execute_RET((Registers.F & Flags.C) != 0);
        _opCodes["RET NC"] = () => Execute_RET((Registers.F & Flags.C) == 0);
        _opCodes["RET Z"] = () => Execute_RET((Registers.F & Flags.Z) != 0);
        _opCodes["RET NZ"] = () => Execute_RET((Registers.F & Flags.Z) == 0);
        _opCodes["RET PE"] = () => Execute_RET((Registers.F & Flags.P) != 0);
        _opCodes["RET PO"] = () => Execute_RET((Registers.F & Flags.P) == 0);
        _opCodes["RET M"] = () => Execute_RET((Registers.F & Flags.S) != 0);
        _opCodes["RET P"] = () => Execute_RET((Registers.F & Flags.S) == 0);
        // RETN and RETI share one action, which copies IFF2 back into IFF1 before returning.
        _opCodes["RETI"] = Execute_RETI;
        _opCodes["RETN"] = Execute_RETI;

        _opCodes["RST 00h"] = () => Execute_RST(0x00);
        _opCodes["RST 08h"] = () => Execute_RST(0x08);
        _opCodes["RST 10h"] = () => Execute_RST(0x10);
        _opCodes["RST 18h"] = () => Execute_RST(0x18);
        _opCodes["RST 20h"] = () => Execute_RST(0x20);
        _opCodes["RST 28h"] = () => Execute_RST(0x28);
        _opCodes["RST 30h"] = () => Execute_RST(0x30);
        _opCodes["RST 38h"] = () => Execute_RST(RST38);
    }

    /// <summary>
    /// Always fetches the target word, so a call that is not taken still moves PC past its operand.
    /// When taken, it charges one extra cycle at the last operand byte, pushes the return address
    /// high byte first, and jumps.
    /// </summary>
    private void Execute_CALL(bool shouldCall = true)
    {
        var wz = FetchWord();

        if (!shouldCall)
        {
            return;
        }

        var (pcH, pcL) = Registers.PC;

        Clock.AddMemoryContention((ushort) (Registers.PC - 1), 1, 1);

        Registers.SP--;
        WriteByte(Registers.SP, pcH);

        Registers.SP--;
        WriteByte(Registers.SP, pcL);

        Registers.PC = wz;
    }

    /// <summary>
    /// Unconditional RET pops a little-endian word from SP with no extra internal cycle. The
    /// conditional overload charges one cycle at IR before testing, so that cycle is paid whether
    /// or not the return happens.
    /// </summary>
    private void Execute_RET()
    {
        Registers.PC = (ushort) (ReadByte(Registers.SP) | ReadByte((ushort) (Registers.SP + 1)) << 8);
        Registers.SP += 2;
    }

    private void Execute_RET(bool shouldReturn)
    {
        Clock.AddMemoryContention(Registers.IR, 1, 1);
        
        if (!shouldReturn)
        {
            return;
        }

        Execute_RET();
    }

    private void Execute_RETI()
    {
        IFF1 = IFF2;
        Execute_RET();
    }

    /// <summary>
    /// PC already points past the one-byte RST opcode, so that is the address pushed; the target is
    /// the fixed vector passed in.
    /// </summary>
    private void Execute_RST(byte pc)
    {
        var (pcH, pcL) = Registers.PC;
        
        Clock.AddMemoryContention(Registers.IR, 1, 1);

        Registers.SP--;
        WriteByte(Registers.SP, pcH);

        Registers.SP--;
        WriteByte(Registers.SP, pcL);

        Registers.PC = pc;
    }

    private void AddControlInstructions()
    {
        _opCodes["NOP"] = () =>{};
        // Only sets the flag. PC stays past the HALT opcode, and Run idles until TriggerInt or
        // TriggerNmi clears the flag.
        _opCodes["HALT"] = () => IsHalted = true;
        _opCodes["DI"] = () =>
        {
            IFF1 = false;
            IFF2 = false;
        };
        // Sets both flip-flops at once, while _isEIPending holds off the maskable interrupt for
        // one more instruction.
        _opCodes["EI"] = () =>
        {
            IFF1 = true;
            IFF2 = true;
            _isEIPending = true;
        };
        _opCodes["IM 0"] = () => IM = InterruptMode.Mode0;
        _opCodes["IM 1"] = () => IM = InterruptMode.Mode1;
        _opCodes["IM 2"] = () => IM = InterruptMode.Mode2;
    }

    private void AddExchangeBlockInstructions()
    {
        // EX DE,HL swaps with the real HL even under a prefix, whereas EX (SP),HL below uses XHL.
        _opCodes["EX DE,HL"] = () => (Registers.HL, Registers.DE) = (Registers.DE, Registers.HL);
        // Swaps A and F with their shadow copies in Registers.Prime; EXX swaps BC, DE and HL but
        // leaves AF alone.
        _opCodes["EX AF,AF"] = () => (Registers.A, Registers.Prime.A, Registers.F, Registers.Prime.F) = (Registers.Prime.A, Registers.A, Registers.Prime.F, Registers.F);
        _opCodes["EXX"] = () =>
        {
            (Registers.B, Registers.Prime.B) = (Registers.Prime.B, Registers.B);
            (Registers.C, Registers.Prime.C) = (Registers.Prime.C, Registers.C);
            (Registers.D, Registers.Prime.D) = (Registers.Prime.D, Registers.D);
            (Registers.E, Registers.Prime.E) = (Registers.Prime.E, Registers.E);
            (Registers.H, Registers.Prime.H) = (Registers.Prime.H, Registers.H);
            (Registers.L, Registers.Prime.L) = (Registers.Prime.L, Registers.L);
        };
        // Reads the stack word low byte first and writes it back high byte first. Contention is
        // charged at SP+1 before the writes and at SP after them, so this order of accesses
        // determines the timing.
        _opCodes["EX (SP),HL"] = () =>
        {
            var (highByte, lowByte) = Registers.XHL;
            
            var oldLowByte = ReadByte(Registers.SP);
            var oldHighByte = ReadByte((ushort)(Registers.SP + 1));
            
            Clock.AddMemoryContention((ushort) (Registers.SP + 1), 1, 1);
            
            WriteByte((ushort) (Registers.SP + 1), highByte);
            WriteByte(Registers.SP, lowByte);

            Clock.AddMemoryContention(Registers.SP, 2, 1);
            
            Registers.XH = oldHighByte;
            Registers.XL = oldLowByte;
        };

        _opCodes["LDI"] = () => Execute_LDI_LDD(true);
        _opCodes["LDIR"] = () => Execute_LDIR_LDDR(true);
        _opCodes["LDD"] = () => Execute_LDI_LDD(false);
        _opCodes["LDDR"] = () => Execute_LDIR_LDDR(false);

        _opCodes["CPI"] = () => Execute_CPI_CPD(true);
        _opCodes["CPIR"] = () => Execute_CPIR_CPDR(true);
        _opCodes["CPD"] = () => Execute_CPI_CPD(false);
        _opCodes["CPDR"] = () => Execute_CPIR_CPDR(false);
    }

    /// <summary>
    /// Copies one byte from (HL) to (DE), steps both pointers and decrements BC. S, Z and C
    /// survive, H and N are cleared, and P/V shows whether BC is nonzero. Y and X are bits 1 and 3
    /// of A plus the byte: A=0x00 with byte 0x0A sets both.
    /// </summary>
    private void Execute_LDI_LDD(bool increment)
    {
        var value = ReadByte(Registers.HL);

        WriteByte(Registers.DE, value);
        
        // Extra internal cycles after the write, charged at DE before it moves.
        Clock.AddMemoryContention(Registers.DE, 2, 1);
        
        // Address is increased or decreased without any flag changes
        if (increment)
        {
            Registers.HL++;
            Registers.DE++;
        }
        else
        {
            Registers.HL--;
            Registers.DE--;
        }

        // The value of the byte counter for the number of loop iterations is reduced
        Registers.BC--;
        
        // Reset several flags regardless of operation performed
        Registers.F &= Flags.C | Flags.Z | Flags.S;

        value = (byte) (value + Registers.A);
        
        // Undocumented flag that copies bit 1 of the sum of A and the byte
        Registers.F |= (value & 0x02) != 0 ? Flags.Y : Flags.None;
        
        // Undocumented flag that copies bit 3 of the sum of A and the byte
        Registers.F |= (value & 0x08) != 0 ? Flags.X : Flags.None;
        
        // If the value of the byte counter is not zero, P is set
        Registers.F |= Registers.BC != 0 ? Flags.P : Flags.None;
    }

    /// <summary>
    /// Runs one LDI/LDD per Step. While BC is nonzero, PC is wound back 2 bytes onto the ED prefix,
    /// so the same instruction is fetched again and interrupts can be taken between iterations. The
    /// repeat time is charged at the DE value from before the copy.
    /// </summary>
    private void Execute_LDIR_LDDR(bool increment)
    {
        var de = Registers.DE;
        
        Execute_LDI_LDD(increment);

        if (Registers.BC == 0)
        {
            return;
        }

        Registers.PC -= 2;
        Clock.AddMemoryContention(de, 5, 1);
    }

    /// <summary>
    /// Compares A with (HL) without storing, steps HL and decrements BC; C is kept and N is always
    /// set. The int difference keeps its sign: A=0x00 with (HL)=0x01 gives -1, whose bit 7 sets S.
    /// Y and X come from bits 1 and 3 of the difference minus H. The difference is returned so the
    /// repeat form can stop on a match.
    /// </summary>
    private int Execute_CPI_CPD(bool increment)
    {
        var value = ReadByte(Registers.HL);
        Clock.AddMemoryContention(Registers.HL, 5, 1);
        
        if (increment)
        {
            Registers.HL++;
        }
        else
        {
            Registers.HL--;
        }

        Registers.BC--;

        var result = Registers.A - value;

        Registers.F &= Flags.C;
        Registers.F |= Flags.N | (Flags)(result & 0x80); // + sign
        Registers.F |= result == 0 ? Flags.Z : Flags.None;
        Registers.F |= (Flags)((Registers.A ^ value ^ result) & 0x10);

        var w = result - ((Registers.F & Flags.H) == Flags.H ? 1 : 0);

        Registers.F |= (w & 0x02) != 0 ? Flags.Y : Flags.None;
        Registers.F |= (w & 0x08) != 0 ? Flags.X : Flags.None;
        Registers.F |= Registers.BC != 0 ? Flags.P : Flags.None;
        
        return result;
    }

    /// <summary>
    /// Repeats until BC reaches 0 or a byte equal to A is found, rewinding PC by 2 otherwise. The
    /// repeat time is charged at HL from before the step.
    /// </summary>
    private void Execute_CPIR_CPDR(bool increment)
    {
        var hl = Registers.HL;
        
        var result = Execute_CPI_CPD(increment);

        if (Registers.BC == 0 || result == 0)
        {
            return;
        }

        Registers.PC -= 2;
        Clock.AddMemoryContention(hl, 5, 1);
    }

    private void AddGeneralPurposeArithmeticInstructions()
    {
        // Corrects A for BCD using N, H and C from the previous instruction. It adds or subtracts
        // 0x60 when C was set or A > 0x99, also setting C, and 0x06 when H was set or the low
        // digit exceeds 9. For example, 0x15 + 0x27 leaves A=0x3C with H and C clear; the low
        // digit 0xC gives d=0x06, so A becomes 0x42 and H is set.
        _opCodes["DAA"] = () =>
        {
            var c = Registers.F & Flags.C;
            var h = Registers.F & Flags.H;
            var n = Registers.F & Flags.N;

            var l = Registers.A & 0x0F;
            var d = (byte)0x00;

            // Keeps only N; C, H and the rest are rebuilt from the values captured above.
            Registers.F &= Flags.N;
            
            if (c != 0 || Registers.A > 0x99)
            {
                d = 0x60;
                Registers.F |= Flags.C;
            }

            if (h != 0 || l > 0x09)
            {
                d += 0x06;
            }

            Registers.A = n != 0 ? (byte) (Registers.A - d) : (byte) (Registers.A + d);
            if (Parity.Lookup[Registers.A] != 0)
            {
                Registers.F |= Flags.P;
            }
            
            Registers.F |= (Flags)(0xA8 & Registers.A);
            if (Registers.A == 0)
            {
                Registers.F |= Flags.Z;
            }

            // Half-carry after the correction: on addition when the low digit exceeded 9, and on
            // subtraction when H was set and the low digit was below 6.
            if ((n == 0 && l > 0x09) || (n != 0 && h != 0 && l < 0x06))
            {
                Registers.F |= Flags.H;
            }
        };
        // Inverts A, sets H and N, takes Y and X from the new A, and keeps C, P/V, Z and S.
        _opCodes["CPL"] = () =>
        {
            Registers.A = (byte) ~Registers.A;

            Registers.F &= Flags.C | Flags.P | Flags.Z | Flags.S;
            Registers.F |= Flags.H | Flags.N | (Flags)(0x28 & Registers.A);
        };
        
        // Computes 0 - A through two's complement. C is set unless A was 0, P/V only when A was
        // 0x80 (which negates to itself), and H from bit 4 of old^new.
        _opCodes["NEG"] = () =>
        {
            var a = Registers.A;

            Registers.A = (byte) (~a + 1);
            
            Registers.F = Flags.N;
            Registers.F |= (Flags)((0xA8 & Registers.A) | (0x10 & (a ^ Registers.A)));
            Registers.F |= Registers.A == 0 ? Flags.Z : Flags.None;
            Registers.F |= Registers.A == 0x80 ? Flags.P : Flags.None;
            Registers.F |= a != 0 ? Flags.C : Flags.None;
        };
        
        // Copies the old carry into H and toggles C with the final xor. S, Z and P/V survive, N is
        // cleared, and Y and X come from A.
        _opCodes["CCF"] = () => 
        {
            var h = (Registers.F & Flags.C) == Flags.C;

            Registers.F = (Registers.F & (Flags.C | Flags.P | Flags.Z | Flags.S) | (Flags)(0x28 & Registers.A)) ^ Flags.C;
            Registers.F |= h ? Flags.H : Flags.None;
        };
        
        // Keeps S, Z and P/V, sets C, clears H and N, and copies Y and X from A.
        _opCodes["SCF"] = () => Registers.F = Registers.F & (Flags.P | Flags.Z | Flags.S) | Flags.C | (Flags)(0x28 & Registers.A);
    }

    /// <summary>
    /// (C) forms address the port as B:C. (n) forms put A in the high byte and the fetched n in the
    /// low byte, and leave the flags untouched.
    /// </summary>
    private void AddInputOutputInstructions()
    {
        _opCodes["IN A,(C)"] = () => Registers.A = Execute_IN();
        _opCodes["IN B,(C)"] = () => Registers.B = Execute_IN();
        _opCodes["IN C,(C)"] = () => Registers.C = Execute_IN();
        _opCodes["IN D,(C)"] = () => Registers.D = Execute_IN();
        _opCodes["IN E,(C)"] = () => Registers.E = Execute_IN();
        _opCodes["IN H,(C)"] = () => Registers.H = Execute_IN();
        _opCodes["IN L,(C)"] = () => Registers.L = Execute_IN();
        // Performs the read and sets the flags but discards the value.
        _opCodes["IN F,(C)"] = () => Execute_IN();
        _opCodes["IN A,(n)"] = () => Registers.A = ReadBus(Registers.A, FetchByte());
        _opCodes["OUT (C),A"] = () => WriteBus(Registers.B, Registers.C, Registers.A);
        _opCodes["OUT (C),B"] = () => WriteBus(Registers.B, Registers.C, Registers.B);
        _opCodes["OUT (C),C"] = () => WriteBus(Registers.B, Registers.C, Registers.C);
        _opCodes["OUT (C),D"] = () => WriteBus(Registers.B, Registers.C, Registers.D);
        _opCodes["OUT (C),E"] = () => WriteBus(Registers.B, Registers.C, Registers.E);
        _opCodes["OUT (C),H"] = () => WriteBus(Registers.B, Registers.C, Registers.H);
        _opCodes["OUT (C),L"] = () => WriteBus(Registers.B, Registers.C, Registers.L);
        // Writes 0 to port B:C.
        _opCodes["OUT (C),F"] = () => WriteBus(Registers.B, Registers.C, 0);
        _opCodes["OUT (n),A"] = () => WriteBus(Registers.A, FetchByte(), Registers.A);

        _opCodes["INI"] = () => Execute_INI_IND(true);
        _opCodes["OUTI"] = () => Execute_OUTI_OUTD(true);

        _opCodes["IND"] = () => Execute_INI_IND(false);
        _opCodes["OUTD"] = () => Execute_OUTI_OUTD(false);

        _opCodes["INIR"] = () => ExecuteRepeated(true, Execute_INI_IND, true);
        _opCodes["OTIR"] = () => ExecuteRepeated(true, Execute_OUTI_OUTD, false);
        
        _opCodes["INDR"] = () => ExecuteRepeated(false, Execute_INI_IND, true);
        _opCodes["OTDR"] = () => ExecuteRepeated(false, Execute_OUTI_OUTD, false);
    }

    /// <summary>
    /// Sets S, Z, Y, X and parity from the byte read, keeps C, and clears H and N.
    /// </summary>
    private byte Execute_IN()
    {
        var value = ReadBus(Registers.B, Registers.C);

        Registers.F &= Flags.C;
        Registers.F |= (Flags)(0x80 & value);
        Registers.F |= Parity.Lookup[value];
        
        Registers.F |= value == 0 ? Flags.Z : Flags.None;
        Registers.F |= (Flags)(value & 0x28);
        
        return value;
    }

    /// <summary>
    /// Reads port B:C into (HL), then decrements B and steps HL. The flags use k = C + value ± 1 as
    /// a byte. C and H are set when k wrapped below value; for INI, C=0xFE with value 0x05 gives
    /// 0x04. N comes from bit 7 of value, P/V from the parity of (k &amp; 7) xor B, and Z, S, Y and
    /// X from the new B.
    /// </summary>
    private void Execute_INI_IND(bool increment)
    {
        Clock.AddMemoryContention(Registers.IR, 1, 1);
        
        var value = ReadBus(Registers.B, Registers.C);

        WriteByte(Registers.HL, value);
        Registers.B--;

        byte result = 0;
        
        // The address is increased or decreased by 1
        if (increment)
        {
            Registers.HL++;
            result = (byte) (Registers.C + value + 1);
        }
        else
        {
            Registers.HL--;
            result = (byte) (Registers.C + value - 1);
        }
        
        Registers.F = Registers.B == 0 ? Flags.Z : Flags.None;
        Registers.F |= (value & 0x80) != 0 ? Flags.N : Flags.None;
        Registers.F |= result < value ? (Flags.C | Flags.H) : Flags.None;
        Registers.F |= Parity.Lookup[(result & 0x07) ^ Registers.B];

        // Undocumented flags
        Registers.F |= (Flags)(0xA8 & Registers.B);
    }

    /// <summary>
    /// Decrements B before the write, so the port's high byte is the new B. Here k is value + L,
    /// using L after HL has moved, and the flags follow the same rules as INI.
    /// </summary>
    private void Execute_OUTI_OUTD(bool increment)
    {
        Clock.AddMemoryContention(Registers.IR, 1, 1);
        
        var value = ReadByte(Registers.HL);
        
        Registers.B--;
        WriteBus(Registers.B, Registers.C, value);

        // The address is increased or decreased by 1
        if (increment)
        {
            Registers.HL++;
        }
        else
        {
            Registers.HL--;
        }

        var result = (byte) (value + Registers.L);
        Registers.F = Registers.B == 0 ? Flags.Z : Flags.None ;
        Registers.F |= (value & 0x80) != 0 ? Flags.N : Flags.None;
        Registers.F |= result < value ? (Flags.C | Flags.H) : Flags.None;
        Registers.F |= Parity.Lookup[(result & 0x07) ^ Registers.B];

        // Undocumented flags
        Registers.F |= (Flags)(0xA8 & Registers.B);
    }

    /// <summary>
    /// Shared repeat wrapper for INIR, INDR, OTIR and OTDR. It runs one step and, while B is
    /// nonzero, rewinds PC by 2 onto the ED prefix. The repeat time is charged at HL from before
    /// the step for input, and at BC after it for output.
    /// </summary>
    private void ExecuteRepeated(bool increment, Action<bool> instruction, bool isInput)
    {
        var hl = Registers.HL;
        
        instruction(increment);
        
        // If the result after decrementing B is non-zero, PC is decreased by 2,
        // otherwise it is not changed, and the instruction continues executing
        if (Registers.B == 0)
        {
            return;
        }

        Registers.PC -= 2;
        Clock.AddMemoryContention(isInput ? hl : Registers.BC, 5, 1);
    }

    /// <summary>
    /// Order matters. AddUndocumentedInstructions and the ED aliases copy entries looked up by
    /// mnemonic, so those entries must be registered first, and BuildFastIndex runs only after
    /// every entry exists.
    /// </summary>
    private void SetupInstructions()
    {
        AddControlInstructions();
        AddCallAndReturnInstructions();
        AddJumpInstructions();
        AddExchangeBlockInstructions();
        AddGeneralPurposeArithmeticInstructions();
        Add8BitLoadInstructions();
        Add8BitArithmeticInstructions();
        Add16BitLoadInstructions();
        Add16BitArithmeticInstructions();
        AddRotateShiftInstructions();
        AddBitSetResetTestInstructions();
        AddInputOutputInstructions();
        AddUndocumentedInstructions();
        
        _opCodes.BuildFastIndex();
    }

    private void AddJumpInstructions()
    {
        _opCodes["JP nn"] = () => Execute_JP();
        _opCodes["JP C,nn"] = () => Execute_JP((Registers.F & Flags.C) != 0);
        _opCodes["JP NC,nn"] = () => Execute_JP((Registers.F & Flags.C) == 0);
        _opCodes["JP Z,nn"] = () => Execute_JP((Registers.F & Flags.Z) != 0);
        _opCodes["JP NZ,nn"] = () => Execute_JP((Registers.F & Flags.Z) == 0);
        _opCodes["JP PE,nn"] = () => Execute_JP((Registers.F & Flags.P) != 0);
        _opCodes["JP PO,nn"] = () => Execute_JP((Registers.F & Flags.P) == 0);
        _opCodes["JP M,nn"] = () => Execute_JP((Registers.F & Flags.S) != 0);
        _opCodes["JP P,nn"] = () => Execute_JP((Registers.F & Flags.S) == 0);

        _opCodes["JR e"] = () => Execute_JR();
        _opCodes["JR C,e"] = () => Execute_JR((Registers.F & Flags.C) != 0);
        _opCodes["JR NC,e"] = () => Execute_JR((Registers.F & Flags.C) == 0);
        _opCodes["JR Z,e"] = () => Execute_JR((Registers.F & Flags.Z) != 0);
        _opCodes["JR NZ,e"] = () => Execute_JR((Registers.F & Flags.Z) == 0);

        // Loads PC from XHL itself, not from memory, and follows a DD or FD prefix to IX or IY.
        _opCodes["JP (HL)"] = () => Registers.PC = Registers.XHL;

        _opCodes["DJNZ"] = Execute_DJNZ;
    }

    /// <summary>
    /// Fetches the target before testing, so a jump that is not taken still steps past its two
    /// operand bytes.
    /// </summary>
    private void Execute_JP(bool shouldJump = true)
    {
        var wz = FetchWord();

        if (!shouldJump)
        {
            return;
        }

        Registers.PC = wz;
    }

    /// <summary>
    /// When not taken, skips the displacement without reading it and charges time at its address
    /// instead. When taken, reads it as signed and adds it to PC, which already points past it: JR
    /// at 0x8000 with 0xFE lands at 0x8002 - 2 = 0x8000, looping on itself.
    /// </summary>
    private void Execute_JR(bool shouldJump = true)
    {
        if (!shouldJump)
        {
            Clock.AddMemoryContention(Registers.PC, 1, 3);

            Registers.PC++;
        
            return;
        }
        
        var pc = Registers.PC; // PC points to the next instruction address

        var delta = FetchByte();

        Clock.AddMemoryContention(pc, 5, 1);
        
        Registers.PC = (ushort)(Registers.PC + (sbyte)delta); // PC is incremented / decremented
    }

    /// <summary>
    /// Decrements B without touching the flags and jumps while B is nonzero; B=0 on entry wraps to
    /// 255, so the loop runs 256 times.
    /// </summary>
    private void Execute_DJNZ()
    {
        Clock.AddMemoryContention(Registers.IR, 1, 1);
        
        Registers.B--;
        Execute_JR(Registers.B != 0);
    }

    private void AddRotateShiftInstructions()
    {
        // The A-only rotates keep S, Z and P/V, clear H and N, put the bit shifted out into C, and
        // copy Y and X from the new A. RLA and RRA feed the old carry into the vacated bit.
        _opCodes["RLCA"] = () =>
        {
            var c = Registers.A >> 7;
            
            Registers.A = (byte)((Registers.A << 1) | c);

            Registers.F &= Flags.P | Flags.Z | Flags.S;
            Registers.F |= (Flags) c;
            Registers.F |= (Flags)(0x28 & Registers.A); // YF/XF
        };
        
        _opCodes["RRCA"] = () =>
        {
            var c = Registers.A & 0x01;
            
            Registers.A = (byte)((Registers.A >> 1) | (c << 7));

            Registers.F &= Flags.P | Flags.Z | Flags.S;
            Registers.F |= (Flags) c;
            Registers.F |= (Flags)(0x28 & Registers.A); // YF/XF
        };
        
        _opCodes["RLA"] = () =>
        {
            var c = Registers.A >> 7;

            Registers.A = (byte)((Registers.A << 1) | (byte)(Registers.F & Flags.C));

            Registers.F &= Flags.P | Flags.Z | Flags.S;
            Registers.F |= (Flags) c;
            Registers.F |= (Flags)(0x28 & Registers.A); // YF/XF
        };
        
        _opCodes["RRA"] = () =>
        {
            var c = Registers.A & 0x01;
            
            Registers.A = (byte)((Registers.A >> 1) | (((byte)(Registers.F & Flags.C)) << 7));

            Registers.F &= Flags.P | Flags.Z | Flags.S;
            Registers.F |= (Flags) c;
            Registers.F |= (Flags)(0x28 & Registers.A); // YF/XF
        };
        
        // Rotates three nibbles left: with (HL)=0x12 and A=0x34, memory becomes 0x24 and A becomes
        // 0x31. Extra time is charged at HL between the read and the write. C is kept, H and N are
        // cleared, and S, Z, Y, X and parity come from A.
        _opCodes["RLD"] = () =>
        {
            var value = ReadByte(Registers.HL);

            var newValue = (byte) (((value << 4) | (Registers.A & 0x0F)));
            
            Clock.AddMemoryContention(Registers.HL, 4, 1);
            
            Registers.A = (byte) ((value >> 4) | Registers.A & 0xF0);
                
            WriteByte(Registers.HL, newValue);

            Registers.F &= Flags.C;
            Registers.F |= Registers.A == 0 ? Flags.Z : Flags.None;
            Registers.F |= (Flags)(0xA8 & Registers.A); // YF/XF
            Registers.F |= Parity.Lookup[Registers.A];
        };
        
        // Rotates right: with (HL)=0x12 and A=0x34, memory becomes 0x41 and A becomes 0x32.
        _opCodes["RRD"] = () =>
        {
            var value = ReadByte(Registers.HL);
            
            var newValue = (byte) ((value >> 4) | (Registers.A << 4));
            
            Clock.AddMemoryContention(Registers.HL, 4, 1);
            
            Registers.A = (byte) ((value & 0x0F) | (Registers.A & 0xF0));
            
            WriteByte(Registers.HL, newValue);
            
            Registers.F &= Flags.C;
            Registers.F |= Registers.A == 0 ? Flags.Z : Flags.None;
            Registers.F |= (Flags)(0xA8 & Registers.A); // YF/XF
            Registers.F |= Parity.Lookup[Registers.A];
        };

        _opCodes["RLC A"] = () => Registers.A = Execute_ShiftRotate(ShiftRotateOperation.RLC, Registers.A);
        _opCodes["RLC B"] = () => Registers.B = Execute_ShiftRotate(ShiftRotateOperation.RLC, Registers.B);
        _opCodes["RLC C"] = () => Registers.C = Execute_ShiftRotate(ShiftRotateOperation.RLC, Registers.C);
        _opCodes["RLC D"] = () => Registers.D = Execute_ShiftRotate(ShiftRotateOperation.RLC, Registers.D);
        _opCodes["RLC E"] = () => Registers.E = Execute_ShiftRotate(ShiftRotateOperation.RLC, Registers.E);
        _opCodes["RLC H"] = () => Registers.H = Execute_ShiftRotate(ShiftRotateOperation.RLC, Registers.H);
        _opCodes["RLC L"] = () => Registers.L = Execute_ShiftRotate(ShiftRotateOperation.RLC, Registers.L);
        _opCodes["RLC (HL)"] = () => Execute_ShiftRotate(ShiftRotateOperation.RLC, useHL: true);

        _opCodes["RL A"] = () => Registers.A = Execute_ShiftRotate(ShiftRotateOperation.RL, Registers.A);
        _opCodes["RL B"] = () => Registers.B = Execute_ShiftRotate(ShiftRotateOperation.RL, Registers.B);
        _opCodes["RL C"] = () => Registers.C = Execute_ShiftRotate(ShiftRotateOperation.RL, Registers.C);
        _opCodes["RL D"] = () => Registers.D = Execute_ShiftRotate(ShiftRotateOperation.RL, Registers.D);
        _opCodes["RL E"] = () => Registers.E = Execute_ShiftRotate(ShiftRotateOperation.RL, Registers.E);
        _opCodes["RL H"] = () => Registers.H = Execute_ShiftRotate(ShiftRotateOperation.RL, Registers.H);
        _opCodes["RL L"] = () => Registers.L = Execute_ShiftRotate(ShiftRotateOperation.RL, Registers.L);
        _opCodes["RL (HL)"] = () => Execute_ShiftRotate(ShiftRotateOperation.RL, useHL: true);

        _opCodes["RRC A"] = () => Registers.A = Execute_ShiftRotate(ShiftRotateOperation.RRC, Registers.A);
        _opCodes["RRC B"] = () => Registers.B = Execute_ShiftRotate(ShiftRotateOperation.RRC, Registers.B);
        _opCodes["RRC C"] = () => Registers.C = Execute_ShiftRotate(ShiftRotateOperation.RRC, Registers.C);
        _opCodes["RRC D"] = () => Registers.D = Execute_ShiftRotate(ShiftRotateOperation.RRC, Registers.D);
        _opCodes["RRC E"] = () => Registers.E = Execute_ShiftRotate(ShiftRotateOperation.RRC, Registers.E);
        _opCodes["RRC H"] = () => Registers.H = Execute_ShiftRotate(ShiftRotateOperation.RRC, Registers.H);
        _opCodes["RRC L"] = () => Registers.L = Execute_ShiftRotate(ShiftRotateOperation.RRC, Registers.L);
        _opCodes["RRC (HL)"] = () => Execute_ShiftRotate(ShiftRotateOperation.RRC, useHL: true);

        _opCodes["RR A"] = () => Registers.A = Execute_ShiftRotate(ShiftRotateOperation.RR, Registers.A);
        _opCodes["RR B"] = () => Registers.B = Execute_ShiftRotate(ShiftRotateOperation.RR, Registers.B);
        _opCodes["RR C"] = () => Registers.C = Execute_ShiftRotate(ShiftRotateOperation.RR, Registers.C);
        _opCodes["RR D"] = () => Registers.D = Execute_ShiftRotate(ShiftRotateOperation.RR, Registers.D);
        _opCodes["RR E"] = () => Registers.E = Execute_ShiftRotate(ShiftRotateOperation.RR, Registers.E);
        _opCodes["RR H"] = () => Registers.H = Execute_ShiftRotate(ShiftRotateOperation.RR, Registers.H);
        _opCodes["RR L"] = () => Registers.L = Execute_ShiftRotate(ShiftRotateOperation.RR, Registers.L);
        _opCodes["RR (HL)"] = () => Execute_ShiftRotate(ShiftRotateOperation.RR, useHL: true);

        _opCodes["SLA A"] = () => Registers.A = Execute_ShiftRotate(ShiftRotateOperation.SLA, Registers.A);
        _opCodes["SLA B"] = () => Registers.B = Execute_ShiftRotate(ShiftRotateOperation.SLA, Registers.B);
        _opCodes["SLA C"] = () => Registers.C = Execute_ShiftRotate(ShiftRotateOperation.SLA, Registers.C);
        _opCodes["SLA D"] = () => Registers.D = Execute_ShiftRotate(ShiftRotateOperation.SLA, Registers.D);
        _opCodes["SLA E"] = () => Registers.E = Execute_ShiftRotate(ShiftRotateOperation.SLA, Registers.E);
        _opCodes["SLA H"] = () => Registers.H = Execute_ShiftRotate(ShiftRotateOperation.SLA, Registers.H);
        _opCodes["SLA L"] = () => Registers.L = Execute_ShiftRotate(ShiftRotateOperation.SLA, Registers.L);
        _opCodes["SLA (HL)"] = () => Execute_ShiftRotate(ShiftRotateOperation.SLA, useHL: true);

        _opCodes["SRA A"] = () => Registers.A = Execute_ShiftRotate(ShiftRotateOperation.SRA, Registers.A);
        _opCodes["SRA B"] = () => Registers.B = Execute_ShiftRotate(ShiftRotateOperation.SRA, Registers.B);
        _opCodes["SRA C"] = () => Registers.C = Execute_ShiftRotate(ShiftRotateOperation.SRA, Registers.C);
        _opCodes["SRA D"] = () => Registers.D = Execute_ShiftRotate(ShiftRotateOperation.SRA, Registers.D);
        _opCodes["SRA E"] = () => Registers.E = Execute_ShiftRotate(ShiftRotateOperation.SRA, Registers.E);
        _opCodes["SRA H"] = () => Registers.H = Execute_ShiftRotate(ShiftRotateOperation.SRA, Registers.H);
        _opCodes["SRA L"] = () => Registers.L = Execute_ShiftRotate(ShiftRotateOperation.SRA, Registers.L);
        _opCodes["SRA (HL)"] = () => Execute_ShiftRotate(ShiftRotateOperation.SRA, useHL: true);

        _opCodes["SRL A"] = () => Registers.A = Execute_ShiftRotate(ShiftRotateOperation.SRL, Registers.A);
        _opCodes["SRL B"] = () => Registers.B = Execute_ShiftRotate(ShiftRotateOperation.SRL, Registers.B);
        _opCodes["SRL C"] = () => Registers.C = Execute_ShiftRotate(ShiftRotateOperation.SRL, Registers.C);
        _opCodes["SRL D"] = () => Registers.D = Execute_ShiftRotate(ShiftRotateOperation.SRL, Registers.D);
        _opCodes["SRL E"] = () => Registers.E = Execute_ShiftRotate(ShiftRotateOperation.SRL, Registers.E);
        _opCodes["SRL H"] = () => Registers.H = Execute_ShiftRotate(ShiftRotateOperation.SRL, Registers.H);
        _opCodes["SRL L"] = () => Registers.L = Execute_ShiftRotate(ShiftRotateOperation.SRL, Registers.L);
        _opCodes["SRL (HL)"] = () => Execute_ShiftRotate(ShiftRotateOperation.SRL, useHL: true);

        _opCodes["SLL A"] = () => Registers.A = Execute_ShiftRotate(ShiftRotateOperation.SLL, Registers.A);
        _opCodes["SLL B"] = () => Registers.B = Execute_ShiftRotate(ShiftRotateOperation.SLL, Registers.B);
        _opCodes["SLL C"] = () => Registers.C = Execute_ShiftRotate(ShiftRotateOperation.SLL, Registers.C);
        _opCodes["SLL D"] = () => Registers.D = Execute_ShiftRotate(ShiftRotateOperation.SLL, Registers.D);
        _opCodes["SLL E"] = () => Registers.E = Execute_ShiftRotate(ShiftRotateOperation.SLL, Registers.E);
        _opCodes["SLL H"] = () => Registers.H = Execute_ShiftRotate(ShiftRotateOperation.SLL, Registers.H);
        _opCodes["SLL L"] = () => Registers.L = Execute_ShiftRotate(ShiftRotateOperation.SLL, Registers.L);
        _opCodes["SLL (HL)"] = () => Execute_ShiftRotate(ShiftRotateOperation.SLL, useHL: true);
    }

    /// <summary>
    /// Applies one CB shift or rotate. In (HL) and indexed forms it reads memory at XHL plus the
    /// displacement, charges one extra cycle and writes the result back; an indexed register-target
    /// opcode also stores the result in that register through the returning lambda.
    /// </summary>
    private byte Execute_ShiftRotate(ShiftRotateOperation operation, byte value = 0, bool useHL = false)
    {
        ushort address = 0;
        var useExtendedHL = Registers.UseIndexRegister || useHL;
        
        if (useExtendedHL)
        {
            address = (ushort) (Registers.XHL + _indexRegisterOffset);
            value = ReadByte(address);
            
            Clock.AddMemoryContention(address, 1, 1);
        }

        var result = operation switch
        {
            ShiftRotateOperation.RLC => Execute_RLC(value),
            ShiftRotateOperation.RL => Execute_RL(value),
            ShiftRotateOperation.RRC => Execute_RRC(value),
            ShiftRotateOperation.RR => Execute_RR(value),
            ShiftRotateOperation.SLA => Execute_SLA(value),
            ShiftRotateOperation.SRA => Execute_SRA(value),
            ShiftRotateOperation.SRL => Execute_SRL(value),
            ShiftRotateOperation.SLL => Execute_SLL(value),
            _ => throw new ArgumentOutOfRangeException(nameof(operation), operation, null)
        };

        if (useExtendedHL)
        {
            WriteByte(address, result);
        }
        
        return result;
    }

    /// <summary>
    /// Each helper computes the bit shifted out as c before calling UpdateFlagsForShiftAndRotate.
    /// RL and RR read the old carry before the flags are overwritten. For example, RLC on 0x81
    /// gives 0x03 with C set.
    /// </summary>
    private byte Execute_RLC(byte value = 0)
    {
        var c = value >> 7;
        
        var result = (byte)((value << 1) | c);
        
        UpdateFlagsForShiftAndRotate(result, c);
        
        return result;
    }

    private byte Execute_RL(byte value = 0)
    {
        var c = value >> 7;
        
        var result = (byte)((value << 1) | (byte)(Registers.F & Flags.C));
            
        UpdateFlagsForShiftAndRotate(result, c);
        
        return result;
    }

    private byte Execute_RRC(byte value = 0)
    {
        var c = value & 0x01;
        
        var result = (byte)((value >> 1) | (byte)(c << 7));
        
        UpdateFlagsForShiftAndRotate(result, c);
        
        return result;
    }

    private byte Execute_RR(byte value = 0)
    {
        var c = value & 0x01;
        
        var result = (byte)((value >> 1) | ((byte)(Registers.F & Flags.C) << 7));
        
        UpdateFlagsForShiftAndRotate(result, c);
        
        return result;
    }

    private byte Execute_SLA(byte value = 0)
    {
        var c = value >> 7;
        
        var result = (byte)(value << 1);

        UpdateFlagsForShiftAndRotate(result, c);
        
        return result;
    }

    /// <summary>
    /// Keeps bit 7: 0x81 gives 0xC0 with C set, whereas SRL shifts in 0.
    /// </summary>
    private byte Execute_SRA(byte value = 0)
    {
        var c = value & 0x01;
        
        var result = (byte)((value & 0x80) | value >> 1);
        
        UpdateFlagsForShiftAndRotate(result, c);
        
        return result;
    }

    private byte Execute_SRL(byte value = 0)
    {
        var c = value & 0x01;
        
        var result = (byte)(value >> 1);
        
        UpdateFlagsForShiftAndRotate(result, c);
        
        return result;
    }

    /// <summary>
    /// Shifts left and sets bit 0: 0x80 gives 0x01 with C set.
    /// </summary>
    private byte Execute_SLL(byte value = 0)
    {
        var c = value >> 7;
        
        var result = (byte)(value << 1 | 0x01);
        
        UpdateFlagsForShiftAndRotate(result, c);
        
        return result;
    }

    /// <summary>
    /// Replaces F entirely: S, Y and X from the result, Z on zero, C from carry's low bit, and P/V
    /// from parity, leaving H and N cleared.
    /// </summary>
    private void UpdateFlagsForShiftAndRotate(byte result, int carry)
    {
        Registers.F = (Flags)(0xA8 & result); // YF/XF
        Registers.F |= result == 0 ? Flags.Z : Flags.None;
        Registers.F |= (Flags)(carry & 0x01);
        Registers.F |= Parity.Lookup[result];
    }

    /// <summary>
    /// Maps undocumented ED encodings onto existing actions by numeric key: seven more NEG mirrors,
    /// six RETN mirrors and five IM mirrors.
    /// </summary>
    private void AddUndocumentedInstructions()
    {
        _opCodes[0xED54] = _opCodes["NEG"];
        _opCodes[0xED64] = _opCodes["NEG"];
        _opCodes[0xED74] = _opCodes["NEG"];
        _opCodes[0xED4C] = _opCodes["NEG"];
        _opCodes[0xED5C] = _opCodes["NEG"];
        _opCodes[0xED6C] = _opCodes["NEG"];
        _opCodes[0xED7C] = _opCodes["NEG"];

        _opCodes[0xED55] = _opCodes["RETN"];
        _opCodes[0xED5D] = _opCodes["RETN"];
        _opCodes[0xED65] = _opCodes["RETN"];
        _opCodes[0xED6D] = _opCodes["RETN"];
        _opCodes[0xED75] = _opCodes["RETN"];
        _opCodes[0xED7D] = _opCodes["RETN"];

        _opCodes[0xED4E] = _opCodes["IM 0"];
        _opCodes[0xED66] = _opCodes["IM 0"];
        _opCodes[0xED6E] = _opCodes["IM 0"];
        _opCodes[0xED76] = _opCodes["IM 1"];
        _opCodes[0xED7E] = _opCodes["IM 2"];
    }

    /// <summary>
    /// M1 fetch, costing 4 ticks instead of 3 plus one R increment, so every prefix byte and the
    /// plain CB opcode also bump R.
    /// </summary>
    private byte FetchOpCode()
    {
        BeforeFetch?.Invoke(Registers.PC);
        
        var opCode = FetchByte(4);
        
        IncrementR();

        AfterFetch?.Invoke(Registers.PC);

        return opCode;
    }

    private byte FetchByte() => FetchByte(3);

    /// <summary>
    /// Reads at PC and advances PC, which wraps from 0xFFFF to 0.
    /// </summary>
    private byte FetchByte(int ticks)
    {
        var value = ReadByte(Registers.PC, ticks);
        
        Registers.PC++;
        
        return value;
    }

    /// <summary>
    /// Every memory read goes through here: contention for the address first, then the fixed ticks,
    /// then the memory call.
    /// </summary>
    private byte ReadByte(ushort address, int ticks = 3)
    {
        Clock.AddMemoryContention(address, 1, 0);
        Clock.AddTicks(ticks); // Read takes 3 cycles always (4 for M1)
        
        return _memory.Read(address);
    }

    /// <summary>
    /// C# evaluates the left operand first, so the low byte is fetched before the high byte, giving
    /// little-endian order.
    /// </summary>
    private ushort FetchWord()
    {
        return (ushort) (FetchByte() | FetchByte() << 8);
    }

    /// <summary>
    /// Little-endian read; the ushort cast wraps address+1, so a word at 0xFFFF takes its high byte
    /// from 0x0000.
    /// </summary>
    private ushort ReadWord(ushort address)
    {
        return (ushort) (ReadByte(address) | ReadByte((ushort) (address + 1)) << 8);
    }

    /// <summary>
    /// Every memory write pays contention and 3 ticks before the memory call.
    /// </summary>
    private void WriteByte(ushort address, byte data)
    {
        Clock.AddMemoryContention(address, 1, 0);
        Clock.AddTicks(3); // Write takes 3 cycles always
        
        _memory.Write(address, data);
    }

    /// <summary>
    /// Writes the low byte at address and the high byte at address+1, wrapping past 0xFFFF.
    /// </summary>
    void WriteWord(ushort address, ushort data)
    {
        WriteByte(address, (byte)data);
        WriteByte((ushort) (address + 1), (byte)(data >> 8));
    }

    /// <summary>
    /// In the plain HL context, returns HL without a fetch. Under DD or FD it fetches the signed
    /// displacement and adds it: IX=0x5C00 with d=0xFE gives 0x5BFE. extraIndexTicks is charged at
    /// the displacement's address only in that case.
    /// </summary>
    private ushort CalculateExtendedHL(int extraIndexTicks = 0)
    {
        sbyte d = 0;
        
        if (Registers.Context != RegisterContext.HL)
        {
            // The displacement byte follows the opcode; contention is applied at its address
            var oldPC = Registers.PC;

            d = (sbyte) FetchByte();
            Clock.AddMemoryContention(oldPC, extraIndexTicks, 1);
        }

        return (ushort) (Registers.XHL + d);
    }

    private byte ReadByteAtExtendedHL(int extraIndexTicks)
    {
        return ReadByte(CalculateExtendedHL(extraIndexTicks));
    }

    /// <summary>
    /// Set by HALT and cleared by TriggerInt, TriggerNmi or Reset; Run idles while it is true.
    /// </summary>
    public bool IsHalted { get; set; }
    /// <summary>
    /// IFF1 gates maskable interrupts. IFF2 holds the copy that TriggerNmi saves, LD A,I/R report
    /// and RETN/RETI restore.
    /// </summary>
    public bool IFF1 { get; set; }
    public bool IFF2 { get; set; }
    public InterruptMode IM { get; set; }
    /// <summary>
    /// Replaced by Reset. The actions read this property at run time, so they always see the
    /// current set.
    /// </summary>
    public RegisterSet Registers { get; private set; } = new ();
    public Clock Clock { get; }

    /// <summary>
    /// SetupInstructions only stores lambdas, which read Registers and _memory when they run, so
    /// assigning _memory last is harmless during construction.
    /// </summary>
    public Z80(IMemory memory)
    {
        Clock = new Clock();
        
        Reset();
        
        SetupInstructions();

        _memory = memory;
    }

    /// <summary>
    /// Executes one instruction, including all its prefix bytes. DD and FD set the register context
    /// and ED sets the extended flag, after which the loop fetches again; CB hands over to
    /// ExecuteBitOpCodes, and any other byte runs through the table. For example, DD 21 nn nn makes
    /// LD HL,nn load IX. Repeated prefixes each cost an M1 fetch, and the last DD or FD wins.
    /// </summary>
    public void Step()
    {
        var isDone = false;
        
        // Cleared here, after Run's interrupt check, so the instruction following EI always runs
        // before an interrupt is accepted.
        _isEIPending = false;

        while (!isDone)
        {
            var opCode = FetchOpCode();

            switch (opCode)
            {
                case 0xCB:
                    ExecuteBitOpCodes();
                    isDone = true;
                    break;
                case 0xED:
                    _isExtendedInstruction = true;
                    break;
                case 0xDD:
                    Registers.Context = RegisterContext.IX;
                    break;
                case 0xFD:
                    Registers.Context = RegisterContext.IY;
                    break;
                default:
                    _opCodes.Execute(_isExtendedInstruction ? 0xED00 | opCode : opCode);
                    isDone = true;
                    break;
            }
        }

        // Cleared after every instruction so prefix state cannot leak into the next one.
        Registers.Context = RegisterContext.HL;
        _isExtendedInstruction = false;
        _indexRegisterOffset = 0;
    }

    /// <summary>
    /// Runs until the clock reports a complete frame or Break is called. Each pass first offers a
    /// maskable interrupt, always with data 0xFF, when IFF1 is set, no EI is pending and the clock
    /// is inside its interrupt window.
    /// </summary>
    public void Run()
    {
        while (true)
        {
            if (IFF1 && !_isEIPending && Clock.IsInterruptWindow)
            {
                TriggerInt(0xFF);
            }

            // While halted, performs a 4-tick read at PC and bumps R without advancing PC, so time
            // keeps passing until an interrupt wakes the CPU or the frame ends.
            if (IsHalted)
            {
                ReadByte(Registers.PC, 4);
                IncrementR();

                if (Clock.IsFrameComplete)
                {
                    break;
                }
                
                continue;
            }
            
            BeforeInstruction?.Invoke(Registers.PC);
            
            // The flag is cleared before returning, so the next Run stops again only if Break is
            // called again.
            if (_isBreakpoint)
            {
                _isBreakpoint = false;
                break;
            }

            Step();
            
            if (Clock.IsFrameComplete)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Starts a new frame of the given length on the clock, then runs it.
    /// </summary>
    public void Run(int frameTicks)
    {
        Clock.NewFrame(frameTicks);
        Run();
    }
    
    public void Break() => _isBreakpoint = true;

    /// <summary>
    /// Accepts a maskable interrupt only when IFF1 is set and no EI is pending; otherwise it
    /// ignores the call. It wakes a halted CPU, clears both flip-flops and pushes PC. Mode 2 reads
    /// the handler address from the table entry at I:data, so I=0x3B with data 0xFF reads the word
    /// at 0x3BFF. Modes 0 and 1 both jump to 0x38 and ignore data.
    /// </summary>
    public void TriggerInt(byte data)
    {
        if (!IFF1 || _isEIPending)
        {
            return;
        }

        if (IsHalted)
        {
            IsHalted = false;
        }

        IFF1 = false;
        IFF2 = false;

        switch (IM)
        {
            case InterruptMode.Mode2:
            {
                PushPC();

                var address = (ushort) ((Registers.I << 8) | data);

                Registers.PC = ReadWord(address);
                break;
            }
            case InterruptMode.Mode0:
            case InterruptMode.Mode1:
            {
                PushPC();
                Registers.PC = RST38;
                break;
            }
        }

        // The acknowledge adds 7 ticks on top of the stack writes, and counts as one R increment.
        Clock.AddTicks(7); // Length of the IRQ routine acknowledgment
        IncrementR();
    }

    /// <summary>
    /// Ignores IFF1. It saves IFF1 into IFF2 so RETN can restore it, then disables maskable
    /// interrupts and jumps to the fixed vector.
    /// </summary>
    public void TriggerNmi()
    {
        if (IsHalted)
        {
            IsHalted = false;
        }

        IFF2 = IFF1;
        IFF1 = false;

        PushPC();

        Registers.PC = 0x66; // Jump to the service routine of the NMI
        Clock.AddTicks(5); // Length of the service routine acknowledgment
        IncrementR();
    }

    /// <summary>
    /// Builds a fresh register set with A=0xFF, all flags set, PC=0 and SP=0xFFFF; other registers
    /// take RegisterSet's defaults. IM and the clock are left as they are.
    /// </summary>
    public void Reset()
    {
        Registers = new RegisterSet
        {
            A = 0xFF,
            F = Flags.All,
            PC = 0x0000,
            SP = 0xFFFF
        };

        IFF1 = false;
        IFF2 = false;
        IsHalted = false;
        _isEIPending = false;
    }

    /// <summary>
    /// Returns this so the call can be chained after construction.
    /// </summary>
    public Z80 AddBus(IBus bus)
    {
        _bus = bus;
        return this;
    }

    /// <summary>
    /// In indexed form the encoding is DD CB d op: the displacement comes before the opcode, both
    /// are plain 3-tick reads so R is not bumped for them, and 2 extra cycles are charged at the
    /// opcode's address. Otherwise the second byte is a normal M1 fetch.
    /// </summary>
    private void ExecuteBitOpCodes()
    {
        byte opCode;

        if (Registers.UseIndexRegister)
        {
            // 0xCB Offset OpCode
            // 0xCB Extends the opcode to perform bit checks

            _indexRegisterOffset = (sbyte) FetchByte();

            var position = Registers.PC;
            opCode = FetchByte();
            Clock.AddMemoryContention(position, 2, 1);
        }
        else
        {
            opCode = FetchOpCode();
        }

        // Looks up 0xCB00 | opcode, so opcode 0x7E is keyed as 0xCB7E.
        _opCodes.Execute(0xCB00 | opCode);
    }

    /// <summary>
    /// Pushes PC high byte first, the same layout CALL uses, for the interrupt entries.
    /// </summary>
    private void PushPC()
    {
        Registers.SP--;
        WriteByte(Registers.SP, (byte) (Registers.PC >> 8));

        Registers.SP--;
        WriteByte(Registers.SP, (byte) (Registers.PC & 0xff));
    }

    private void IncrementR()
    {
        // Only the lower 7 bits are incremented
        Registers.R = (byte) ((Registers.R & 0x80) | ((Registers.R + 1) & 0x7F));
    }
}
