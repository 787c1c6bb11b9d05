/*
 * The instruction table of Z80: actions are set by mnemonic or by opcode, and run by opcode. An
 * unprefixed opcode is its byte, an ED-prefixed one is 0xED00 | byte and a CB-prefixed one is
 * 0xCB00 | byte; DD and FD reuse those entries under another register context.
 */
using QuariZo.Spectron.Disassembly.Instructions;

namespace QuariZo.Z80Cpu.OpCodes;

/// <summary>
/// Filled while Z80 is built, then BuildFastIndex turns it into an array by opcode for Execute.
/// </summary>
internal class OpCodesIndex
{
    /// <summary>
    /// Operands in the order of their three-bit codes, so code 6 is (HL).
    /// </summary>
    private static readonly string[] Registers = ["B", "C", "D", "E", "H", "L", "(HL)", "A"];
    private static readonly string[] Pairs = ["BC", "DE", "HL", "SP"];
    private static readonly string[] Conditions = ["NZ", "Z", "NC", "C", "PO", "PE", "P", "M"];
    private static readonly string[] Arithmetic = ["ADD A,", "ADC A,", "SUB ", "SBC A,", "AND ", "XOR ", "OR ", "CP "];

    /// <summary>
    /// Every mnemonic that Z80 registers, at its opcode. A mnemonic that is not here is a fault in
    /// the table, and the lookup throws KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string, int> Mnemonics = BuildMnemonics();

    private readonly Dictionary<int, Action> _actions = new();
    private Action?[] _fastIndex = [];

    public Action this[string mnemonic]
    {
        get => this[Mnemonics[mnemonic]];
        set => this[Mnemonics[mnemonic]] = value;
    }

    public Action this[int opCode]
    {
        get => _actions[opCode];
        set => _actions[opCode] = value;
    }

    /// <summary>
    /// Called once, after every entry is set.
    /// </summary>
    public void BuildFastIndex()
    {
        _fastIndex = new Action?[0x10000];

        foreach (var (opCode, action) in _actions)
        {
            _fastIndex[opCode] = action;
        }
    }

    /// <summary>
    /// An opcode with no entry, such as ED 00, does nothing, as on the chip; its fetches have
    /// already been charged.
    /// </summary>
    public void Execute(int opCode) => _fastIndex[opCode]?.Invoke();

    private static Dictionary<string, int> BuildMnemonics()
    {
        var map = new Dictionary<string, int>
        {
            ["NOP"] = 0x00, ["LD (BC),A"] = 0x02, ["RLCA"] = 0x07, ["EX AF,AF"] = 0x08, ["LD A,(BC)"] = 0x0A,
            ["RRCA"] = 0x0F, ["DJNZ"] = 0x10, ["LD (DE),A"] = 0x12, ["RLA"] = 0x17, ["JR e"] = 0x18,
            ["LD A,(DE)"] = 0x1A, ["RRA"] = 0x1F, ["JR NZ,e"] = 0x20, ["LD (nn),HL"] = 0x22, ["DAA"] = 0x27,
            ["JR Z,e"] = 0x28, ["LD HL,(nn)"] = 0x2A, ["CPL"] = 0x2F, ["JR NC,e"] = 0x30, ["LD (nn),A"] = 0x32,
            ["SCF"] = 0x37, ["JR C,e"] = 0x38, ["LD A,(nn)"] = 0x3A, ["CCF"] = 0x3F, ["HALT"] = 0x76,
            ["JP nn"] = 0xC3, ["RET"] = 0xC9, ["CALL nn"] = 0xCD, ["OUT (n),A"] = 0xD3, ["EXX"] = 0xD9,
            ["IN A,(n)"] = 0xDB, ["EX (SP),HL"] = 0xE3, ["JP (HL)"] = 0xE9, ["EX DE,HL"] = 0xEB, ["DI"] = 0xF3,
            ["LD SP,HL"] = 0xF9, ["EI"] = 0xFB,
            ["NEG"] = 0xED44, ["RETN"] = 0xED45, ["IM 0"] = 0xED46, ["LD I,A"] = 0xED47, ["RETI"] = 0xED4D,
            ["LD R,A"] = 0xED4F, ["IM 1"] = 0xED56, ["LD A,I"] = 0xED57, ["IM 2"] = 0xED5E, ["LD A,R"] = 0xED5F,
            ["RRD"] = 0xED67, ["RLD"] = 0xED6F,
            ["LDI"] = 0xEDA0, ["CPI"] = 0xEDA1, ["INI"] = 0xEDA2, ["OUTI"] = 0xEDA3,
            ["LDD"] = 0xEDA8, ["CPD"] = 0xEDA9, ["IND"] = 0xEDAA, ["OUTD"] = 0xEDAB,
            ["LDIR"] = 0xEDB0, ["CPIR"] = 0xEDB1, ["INIR"] = 0xEDB2, ["OTIR"] = 0xEDB3,
            ["LDDR"] = 0xEDB8, ["CPDR"] = 0xEDB9, ["INDR"] = 0xEDBA, ["OTDR"] = 0xEDBB
        };

        for (var i = 0; i < 8; i++)
        {
            var r = Registers[i];
            // ED 70 and ED 71 take no register: Z80 names them IN F,(C) and OUT (C),F
            var portRegister = i == 6 ? "F" : r;

            map[$"INC {r}"] = 0x04 | i << 3;
            map[$"DEC {r}"] = 0x05 | i << 3;
            map[$"LD {r},n"] = 0x06 | i << 3;
            map[$"RET {Conditions[i]}"] = 0xC0 | i << 3;
            map[$"JP {Conditions[i]},nn"] = 0xC2 | i << 3;
            map[$"CALL {Conditions[i]},nn"] = 0xC4 | i << 3;
            map[$"{Arithmetic[i]}n"] = 0xC6 | i << 3;
            map[$"RST {i * 8:X2}h"] = 0xC7 | i << 3;
            map[$"IN {portRegister},(C)"] = 0xED40 | i << 3;
            map[$"OUT (C),{portRegister}"] = 0xED41 | i << 3;

            for (var j = 0; j < 8; j++)
            {
                map[$"LD {r},{Registers[j]}"] = 0x40 | i << 3 | j;
                map[$"{Arithmetic[i]}{Registers[j]}"] = 0x80 | i << 3 | j;
            }
        }

        // 0x76 is HALT
        map.Remove("LD (HL),(HL)");

        for (var i = 0; i < 4; i++)
        {
            var rp = Pairs[i];
            // Z80 keeps the ED forms of LD (nn),HL and LD HL,(nn) apart from 0x22 and 0x2A
            var ed = i == 2 ? "ED " : "";
            var stackPair = i == 3 ? "AF" : rp;

            map[$"LD {rp},nn"] = 0x01 | i << 4;
            map[$"INC {rp}"] = 0x03 | i << 4;
            map[$"ADD HL,{rp}"] = 0x09 | i << 4;
            map[$"DEC {rp}"] = 0x0B | i << 4;
            map[$"POP {stackPair}"] = 0xC1 | i << 4;
            map[$"PUSH {stackPair}"] = 0xC5 | i << 4;
            map[$"SBC HL,{rp}"] = 0xED42 | i << 4;
            map[$"{ed}LD (nn),{rp}"] = 0xED43 | i << 4;
            map[$"ADC HL,{rp}"] = 0xED4A | i << 4;
            map[$"{ed}LD {rp},(nn)"] = 0xED4B | i << 4;
        }

        foreach (var (key, template) in BitShiftRotateInstructions.Index)
        {
            map[template.Pattern] = 0xCB00 | key;
        }

        return map;
    }
}
