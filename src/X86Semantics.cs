/*
 * Models 16-bit x86 arithmetic, logic, shifts, rotates, multiply and divide as static functions
 * that take operands and earlier CpuFlags and return results with new flags; nothing is stored
 * between calls. Most flag-producing operations funnel into ArithmeticFlags, which derives PF, ZF
 * and SF from the result while the caller supplies CF, AF and OF. Operations that leave some flags
 * alone copy them from the previous CpuFlags through with-expressions. MergeFlagsIntoWord and
 * ReadFlagsFromWord move the six arithmetic flags to and from a FLAGS word, and EvaluateCondition
 * turns flags into branch decisions, with LOOP and JCXZ handled by separate CX helpers.
 */
using System.Numerics;
using Translator.IR;

namespace Translator.Core;

/// <summary>
/// Processor-flag values of the 16-bit target.
/// </summary>
public sealed record CpuFlags(bool CF, bool PF, bool AF, bool ZF, bool SF, bool OF);

public static class X86Semantics
{
    public static (ushort Result, CpuFlags Flags) Add16(ushort left, ushort right) =>
        AddWithCarry16(left, right, false);

    public static (ushort Result, CpuFlags Flags) AddWithCarry16(
        ushort left, ushort right, bool carryIn)
    {
        // Adding in uint keeps the seventeenth bit, so a sum above 0xFFFF is the carry: 0xFFFF +
        // 0x0001 gives 0x10000, result 0, with CF and ZF set.
        var unsignedSum = (uint)left + right + (carryIn ? 1U : 0U);
        var result = (ushort)unsignedSum;
        // The same addition on sign-reinterpreted operands is done in int, which cannot overflow,
        // so leaving the short range marks OF: 0x7FFF + 1 gives 32768 and sets OF.
        var signedSum = (short)left + (short)right + (carryIn ? 1 : 0);
        var overflow = signedSum is < short.MinValue or > short.MaxValue;
        // AF is a carry out of the low nibble: 0x000F + 0x0001 gives 0x10, which exceeds 0xF.
        var auxiliary = (left & 0xF) + (right & 0xF) + (carryIn ? 1 : 0) > 0xF;
        return (result, ArithmeticFlags(result, unsignedSum > 0xFFFF, auxiliary, overflow));
    }

    public static (ushort Result, CpuFlags Flags) Sub16(ushort left, ushort right) =>
        SubtractWithBorrow16(left, right, false);

    public static (ushort Result, CpuFlags Flags) SubtractWithBorrow16(
        ushort left, ushort right, bool borrowIn)
    {
        // The subtraction runs in int and is then truncated, so 0 - 1 wraps to 0xFFFF.
        var result = unchecked((ushort)(left - right - (borrowIn ? 1 : 0)));
        // 0x8000 - 1 is -32768 - 1 = -32769, below short.MinValue, so OF is set.
        var signedDifference = (short)left - (short)right - (borrowIn ? 1 : 0);
        // right plus the borrow-in is an int, so right = 0xFFFF with a borrow-in becomes 0x10000
        // and always borrows instead of wrapping to zero.
        var borrow = left < right + (borrowIn ? 1 : 0);
        var auxiliary = (left & 0xF) < (right & 0xF) + (borrowIn ? 1 : 0);
        return (result, ArithmeticFlags(
            result,
            borrow,
            auxiliary,
            signedDifference is < short.MinValue or > short.MaxValue));
    }

    public static (ushort Result, CpuFlags Flags) Increment16(
        ushort value, CpuFlags previous)
    {
        // CF is copied from previous, not computed; OF is set only when 0x7FFF becomes 0x8000, and
        // AF only when the low nibble was 0xF.
        var result = (ushort)(value + 1);
        return (result, ArithmeticFlags(
            result,
            previous.CF,
            (value & 0xF) == 0xF,
            value == 0x7FFF));
    }

    public static (ushort Result, CpuFlags Flags) Decrement16(
        ushort value, CpuFlags previous)
    {
        // Mirror of Increment16: CF is kept, AF is set when the low nibble was 0, and OF only when
        // 0x8000 becomes 0x7FFF.
        var result = (ushort)(value - 1);
        return (result, ArithmeticFlags(
            result,
            previous.CF,
            (value & 0xF) == 0,
            value == 0x8000));
    }

    public static (ushort Result, CpuFlags Flags) Negate16(ushort value)
    {
        // CF is set for every non-zero operand; 0x8000 negates to itself, the one input that sets
        // OF.
        var result = unchecked((ushort)(-value));
        return (result, ArithmeticFlags(
            result,
            value != 0,
            (value & 0xF) != 0,
            value == 0x8000));
    }

    /// <summary>
    /// Unlike AND, OR and XOR, this produces no flags at all.
    /// </summary>
    public static ushort Not16(ushort value) => (ushort)~value;

    public static (ushort Result, CpuFlags Flags) And16(ushort left, ushort right) =>
        Logical((ushort)(left & right));

    public static (ushort Result, CpuFlags Flags) Or16(ushort left, ushort right) =>
        Logical((ushort)(left | right));

    public static (ushort Result, CpuFlags Flags) Xor16(ushort left, ushort right) =>
        Logical((ushort)(left ^ right));

    public static (ushort Low, ushort High, CpuFlags Flags) MultiplyUnsigned16(
        ushort accumulator, ushort operand, CpuFlags previous)
    {
        // Two 16-bit factors always fit in a uint; any non-zero high half sets CF and OF, e.g.
        // 0x0100 * 0x0100 gives low 0 and high 1. The other four flags are copied from previous.
        uint product = (uint)accumulator * operand;
        bool overflow = (product >> 16) != 0;
        return ((ushort)product, (ushort)(product >> 16),
            previous with { CF = overflow, OF = overflow });
    }

    public static (ushort Low, ushort High, CpuFlags Flags) MultiplySigned16(
        ushort accumulator, ushort operand, CpuFlags previous)
    {
        // Operands are read as signed, so 0xFFFF * 0xFFFF is -1 * -1 = 1, which fits a short and
        // leaves CF and OF clear.
        int product = (short)accumulator * (short)operand;
        ushort low = unchecked((ushort)product);
        // The right shift of an int is arithmetic, so a negative product puts 0xFFFF in the high
        // word.
        ushort high = unchecked((ushort)(product >> 16));
        bool overflow = product is < short.MinValue or > short.MaxValue;
        return (low, high, previous with { CF = overflow, OF = overflow });
    }

    public static (ushort Quotient, ushort Remainder) DivideUnsigned16(
        uint dividend, ushort divisor)
    {
        // A zero divisor and a quotient wider than 16 bits both throw instead of returning;
        // 0x20000 / 1 reaches the overflow check.
        if (divisor == 0) throw new DivideByZeroException("Win16 DIV divisor is zero.");
        var quotient = dividend / divisor;
        if (quotient > ushort.MaxValue) throw new OverflowException("Win16 DIV quotient does not fit in AX.");
        return ((ushort)quotient, unchecked((ushort)(dividend % divisor)));
    }

    public static (ushort Quotient, ushort Remainder) DivideSigned16(
        int dividend, short divisor)
    {
        if (divisor == 0) throw new DivideByZeroException("Win16 IDIV divisor is zero.");
        // C# int division truncates toward zero: -7 / 2 gives quotient -3 and remainder -1,
        // returned as 0xFFFD and 0xFFFF. The range check runs on the full quotient before it is
        // narrowed.
        var quotient = dividend / divisor;
        if (quotient is < short.MinValue or > short.MaxValue)
            throw new OverflowException("Win16 IDIV quotient does not fit in AX.");
        // Remainder takes the dividend's sign (truncated division); the C#
        // % operator already agrees, this is the defining contract.
        var remainder = dividend % divisor;
        return (unchecked((ushort)(short)quotient), unchecked((ushort)(short)remainder));
    }

    /// <summary>Sign extension of AX across DX:AX, the staging step of signed division.</summary>
    public static short Cwd16(ushort ax) => (short)ax < 0 ? (short)-1 : (short)0;

    /// <summary>
    /// Deposit arithmetic flags into a saved FLAGS word, replacing only the six
    /// arithmetic bits and preserving everything else.
    /// </summary>
    public static ushort MergeFlagsIntoWord(ushort previousWord, CpuFlags flags)
    {
        // Bits 0, 2, 4, 6, 7 and 11 hold CF, PF, AF, ZF, SF and OF, the same positions
        // ReadFlagsFromWord reads.
        const int arithmeticMask =
            (1 << 0) | (1 << 2) | (1 << 4) | (1 << 6) | (1 << 7) | (1 << 11);
        // Clearing the six bits first lets a false flag switch off a bit that was set: 0x0203 with
        // only ZF set becomes 0x0242.
        int word = previousWord & ~arithmeticMask;
        if (flags.CF) word |= 1 << 0;
        if (flags.PF) word |= 1 << 2;
        if (flags.AF) word |= 1 << 4;
        if (flags.ZF) word |= 1 << 6;
        if (flags.SF) word |= 1 << 7;
        if (flags.OF) word |= 1 << 11;
        return (ushort)word;
    }

    /// <summary>
    /// Inverse of MergeFlagsIntoWord for the six arithmetic bits; arguments follow the CpuFlags
    /// order CF, PF, AF, ZF, SF, OF.
    /// </summary>
    public static CpuFlags ReadFlagsFromWord(ushort word) => new(
        (word & (1 << 0)) != 0,
        (word & (1 << 2)) != 0,
        (word & (1 << 4)) != 0,
        (word & (1 << 6)) != 0,
        (word & (1 << 7)) != 0,
        (word & (1 << 11)) != 0);

    public static (ushort Result, CpuFlags Flags) ShiftLeft16(
        ushort value, int count, CpuFlags previous) =>
        Shift16(value, count, previous, ShiftKind.Left);

    public static (ushort Result, CpuFlags Flags) ShiftRight16(
        ushort value, int count, CpuFlags previous) =>
        Shift16(value, count, previous, ShiftKind.LogicalRight);

    public static (ushort Result, CpuFlags Flags) ShiftArithmeticRight16(
        ushort value, int count, CpuFlags previous) =>
        Shift16(value, count, previous, ShiftKind.ArithmeticRight);

    /// <summary>RCL through CF; carry-in comes from the input CF itself.</summary>
    public static (ushort Result, CpuFlags Flags) RotateCarryLeft16(
        ushort value, int count, CpuFlags previous)
    {
        // The count is masked to five bits, and a masked count of zero returns the value and flags
        // untouched.
        int bits = count & 31;
        if (bits == 0) return (value, previous);
        ushort current = value;
        bool carry = previous.CF;
        for (int iteration = 0; iteration < bits; iteration++)
        {
            // Each step rotates a seventeen-bit chain: the top bit goes to carry and the old carry
            // enters bit 0, so 0x8000 with CF clear becomes 0x0000 with CF set.
            bool wrap = (current & 0x8000) != 0;
            current = unchecked((ushort)((current << 1) | (carry ? 1 : 0)));
            carry = wrap;
        }
        // OF is computed only for a one-bit rotate, as the new top bit XOR the final carry, which
        // sets OF in the example above; larger counts keep the previous OF.
        bool overflow = bits == 1
            ? ((current & 0x8000) != 0) ^ carry
            : previous.OF;
        // Only CF and OF change; PF, AF, ZF and SF stay as in previous.
        return (current, previous with { CF = carry, OF = overflow });
    }

    /// <summary>
    /// Branch-condition semantics as the flags define them. The LOOP condition
    /// is intentionally absent: LOOP decrements CX and lives on
    /// <see cref="ExecuteLoop"/>, so any attempt to read it as a plain flag
    /// test throws.
    /// </summary>
    public static bool EvaluateCondition(BranchCondition condition, CpuFlags flags, ushort cx = 0) =>
        condition switch
        {
            BranchCondition.Equal => flags.ZF,
            BranchCondition.NotEqual => !flags.ZF,
            BranchCondition.Carry => flags.CF,
            BranchCondition.NotCarry => !flags.CF,
            BranchCondition.BelowOrEqual => flags.CF || flags.ZF,
            BranchCondition.Above => !flags.CF && !flags.ZF,
            BranchCondition.Less => flags.SF != flags.OF,
            BranchCondition.LessOrEqual => flags.ZF || (flags.SF != flags.OF),
            BranchCondition.GreaterOrEqual => flags.SF == flags.OF,
            BranchCondition.Greater => !flags.ZF && flags.SF == flags.OF,
            BranchCondition.Sign => flags.SF,
            BranchCondition.NotSign => !flags.SF,
            BranchCondition.Overflow => flags.OF,
            BranchCondition.NotOverflow => !flags.OF,
            BranchCondition.CxZero => cx == 0,
            BranchCondition.LoopNotZero =>
                throw new ArgumentException(
                    "LOOP decrements CX; use ExecuteLoop instead of a read-only condition check.",
                    nameof(condition)),
            _ => throw new ArgumentOutOfRangeException(nameof(condition), condition, "Not a conditional branch."),
        };

    /// <summary>LOOP: decrement the count and branch while non-zero (no flags result).</summary>
    public static bool ExecuteLoop(ref ushort cx)
    {
        // The decrement happens before the test and wraps, so CX = 1 exits at once while CX = 0
        // becomes 0xFFFF and keeps looping.
        cx = unchecked((ushort)(cx - 1));
        return cx != 0;
    }

    /// <summary>JCXZ: branch on a zero count, without modifying anything.</summary>
    public static bool ExecuteJcxz(ushort cx) => cx == 0;

    /// <summary>
    /// ClearCarry and SetCarry change only CF and leave the other five flags as they were.
    /// </summary>
    public static CpuFlags ClearCarry(CpuFlags previous) => previous with { CF = false };

    public static CpuFlags SetCarry(CpuFlags previous) => previous with { CF = true };

    /// <summary>The XCHG register-register move: values cross and no cell is lost.</summary>
    public static (T Left, T Right) Exchange<T>(T left, T right) => (right, left);

    private enum ShiftKind
    {
        Left,
        LogicalRight,
        ArithmeticRight,
    }

    /// <summary>
    /// Shared body of the three shift entry points; the kind chooses how one bit moves in each
    /// iteration.
    /// </summary>
    private static (ushort Result, CpuFlags Flags) Shift16(
        ushort value, int count, CpuFlags previous, ShiftKind kind)
    {
        // Masking to five bits means a count of 32 acts as zero and returns the input and previous
        // flags unchanged.
        int bits = count & 31;
        if (bits == 0) return (value, previous);

        ushort current = value;
        // After the loop, carry holds the last bit shifted out.
        bool carry = previous.CF;
        for (int iteration = 0; iteration < bits; iteration++)
        {
            switch (kind)
            {
                case ShiftKind.Left:
                    carry = (current & 0x8000) != 0;
                    current = unchecked((ushort)(current << 1));
                    break;
                case ShiftKind.LogicalRight:
                    carry = (current & 0x0001) != 0;
                    current = (ushort)(current >> 1);
                    break;
                default:
                    carry = (current & 0x0001) != 0;
                    // Casting to short makes the shift copy the sign bit, so 0x8000 shifted once
                    // gives 0xC000.
                    current = unchecked((ushort)((short)current >> 1));
                    break;
            }
        }

        // OF is set here only for single-bit shifts, and larger counts keep the previous OF.
        // Shifting 0x4000 left by one gives 0x8000 with carry clear, so OF is set; an arithmetic
        // right shift by one always clears it.
        bool overflow = bits != 1
            ? previous.OF
            : kind switch
            {
                ShiftKind.Left => ((current & 0x8000) != 0) ^ carry,
                // The original sign determines OF; shifting toward zero can
                // change it, so it must be read from the input value.
                ShiftKind.LogicalRight => (value & 0x8000) != 0,
                _ => false,
            };

        // PF, ZF and SF come from the shifted result, while AF is passed through from previous.
        return (current, ArithmeticFlags(current, carry, previous.AF, overflow));
    }

    /// <summary>
    /// AND, OR and XOR clear CF, AF and OF; only PF, ZF and SF depend on the result.
    /// </summary>
    private static (ushort Result, CpuFlags Flags) Logical(ushort result) =>
        (result, ArithmeticFlags(result, false, false, false));

    /// <summary>
    /// Callers choose CF, AF and OF; PF, ZF and SF are always derived here from the result.
    /// </summary>
    private static CpuFlags ArithmeticFlags(
        ushort result, bool carry, bool auxiliary, bool overflow)
    {
        // Parity counts only the low byte: for 0x0103 the byte 0x03 has two set bits, so PF is
        // set.
        bool parity = (BitOperations.PopCount((byte)result) & 1) == 0;
        return new CpuFlags(
            carry,
            parity,
            auxiliary,
            result == 0,
            (result & 0x8000) != 0,
            overflow);
    }
}
