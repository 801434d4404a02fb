/*
 * Checks X86Semantics, which computes 16-bit x86 arithmetic, logic, shift, rotate, multiply and
 * divide results with the six arithmetic flags, moves those flags into and out of a FLAGS word,
 * and decides conditional and CX-counted branches. Most operations return a (value, CpuFlags)
 * tuple. Those that leave some flags alone take the incoming flags as a parameter, and the tests
 * pass flags in to show which ones survive.
 */
using Translator.IR;

namespace Translator.Core.Tests;

public class X86SemanticsTests
{
    /// <summary>
    /// Flags are found as substrings, so separators don't matter and an empty string clears all
    /// six; the constructor order is CF, PF, AF, ZF, SF, OF.
    /// </summary>
    private static CpuFlags Flags(string set) => new(
        set.Contains("CF"), set.Contains("PF"), set.Contains("AF"),
        set.Contains("ZF"), set.Contains("SF"), set.Contains("OF"));

    [Fact]
    public void AddAndSubtract_SetCarryAndOverflowApart()
    {
        // 0xFFFF + 1 carries out of bit 15 (CF) and out of the low nibble (AF); the zero low byte
        // has an even count of set bits (PF).
        Assert.Equal(((ushort)0x0000, Flags("CF PF AF ZF")), X86Semantics.Add16(0xFFFF, 1));
        // 0x7FFF + 1 turns a positive into a negative without a carry out, so OF is set and CF is
        // not.
        Assert.Equal(((ushort)0x8000, Flags("PF AF SF OF")), X86Semantics.Add16(0x7FFF, 1));
        Assert.Equal(((ushort)0xFFFF, Flags("PF SF")), X86Semantics.Add16(0xFFFE, 1));
        Assert.Equal(((ushort)0x0000, Flags("CF PF AF ZF")), X86Semantics.AddWithCarry16(0xFFFE, 1, true));
        // 0 - 1 borrows, giving CF and 0xFFFF.
        Assert.Equal(((ushort)0xFFFF, Flags("CF PF AF SF")), X86Semantics.Sub16(0, 1));
        // 0x8000 - 1 leaves the signed range with no borrow, so OF is set without CF.
        Assert.Equal(((ushort)0x7FFF, Flags("PF AF OF")), X86Semantics.Sub16(0x8000, 1));
        // The borrow-in must not wrap 0xFFFF + 1 to zero.
        Assert.Equal(((ushort)0x0000, Flags("CF PF AF ZF")), X86Semantics.SubtractWithBorrow16(0, 0xFFFF, true));
    }

    [Fact]
    public void IncrementAndDecrement_KeepCarry()
    {
        // The wrap to zero leaves CF as it came in, clear here and set in the next line.
        Assert.Equal(((ushort)0x0000, Flags("PF AF ZF")), X86Semantics.Increment16(0xFFFF, Flags("")));
        Assert.Equal(((ushort)0x8000, Flags("CF PF AF SF OF")), X86Semantics.Increment16(0x7FFF, Flags("CF")));
        Assert.Equal(((ushort)0x7FFF, Flags("CF PF AF OF")), X86Semantics.Decrement16(0x8000, Flags("CF")));
    }

    [Fact]
    public void Negate_SetsCarryForNonZeroAndOverflowForTheMinimum()
    {
        Assert.Equal(((ushort)0x0000, Flags("PF ZF")), X86Semantics.Negate16(0));
        Assert.Equal(((ushort)0xFFFF, Flags("CF PF AF SF")), X86Semantics.Negate16(1));
        // 0x8000 negates to itself, which sets OF.
        Assert.Equal(((ushort)0x8000, Flags("CF PF SF OF")), X86Semantics.Negate16(0x8000));
    }

    [Fact]
    public void Logic_ClearsCarryAuxiliaryAndOverflow()
    {
        // The low byte 0xF0 has four set bits, so PF is set.
        Assert.Equal(((ushort)0x00F0, Flags("PF")), X86Semantics.And16(0xF0F0, 0x0FFF));
        // The low byte 0x01 has one set bit, so PF is clear.
        Assert.Equal(((ushort)0x8001, Flags("SF")), X86Semantics.Or16(0x8000, 0x0001));
        Assert.Equal(((ushort)0x0000, Flags("PF ZF")), X86Semantics.Xor16(0x1234, 0x1234));
        Assert.Equal((ushort)0xFF00, X86Semantics.Not16(0x00FF));
    }

    [Fact]
    public void Multiply_SetsCarryAndOverflowForAHighWordAndKeepsTheRest()
    {
        // 0x1000 * 0x0010 = 0x10000, returned as low 0x0000 then high 0x0001; the nonzero high
        // word sets CF and OF, while ZF passes through from the input.
        Assert.Equal(((ushort)0x0000, (ushort)0x0001, Flags("CF ZF OF")),
            X86Semantics.MultiplyUnsigned16(0x1000, 0x0010, Flags("ZF")));
        // 0xFF00 fits in the low word, so CF and OF are cleared, while the incoming ZF stays set.
        Assert.Equal(((ushort)0xFF00, (ushort)0x0000, Flags("ZF")),
            X86Semantics.MultiplyUnsigned16(0x00FF, 0x0100, Flags("CF ZF OF")));
        // 256 * 256 = 0x00010000, whose high word is not the sign extension of the low word, so CF
        // and OF are set.
        Assert.Equal(((ushort)0x0000, (ushort)0x0001, Flags("CF SF OF")),
            X86Semantics.MultiplySigned16(0x0100, 0x0100, Flags("SF")));
        // -1 * 2 = 0xFFFFFFFE; the high word 0xFFFF only sign-extends 0xFFFE, so CF and OF are
        // cleared.
        Assert.Equal(((ushort)0xFFFE, (ushort)0xFFFF, Flags("")),
            X86Semantics.MultiplySigned16(0xFFFF, 0x0002, Flags("CF OF")));
    }

    [Fact]
    public void Divide_TruncatesTowardZeroAndSignExtends()
    {
        // 14285 * 7 = 99995, leaving remainder 5; the tuple is (quotient, remainder).
        Assert.Equal(((ushort)14285, (ushort)5), X86Semantics.DivideUnsigned16(100000, 7));
        // The remainder takes the dividend's sign.
        Assert.Equal(((ushort)0xFFFD, (ushort)0xFFFF), X86Semantics.DivideSigned16(-7, 2));
        // 7 / -2 truncates to -3 (0xFFFD), not -4, and the remainder 1 keeps the dividend's
        // positive sign.
        Assert.Equal(((ushort)0xFFFD, (ushort)0x0001), X86Semantics.DivideSigned16(7, -2));
        // Cwd16 gives the high word that sign-extends its argument: -1 when bit 15 is set, else 0.
        Assert.Equal(-1, X86Semantics.Cwd16(0x8000));
        Assert.Equal(0, X86Semantics.Cwd16(0x7FFF));
    }

    [Fact]
    public void Divide_ThrowsForZeroDivisorsAndQuotientsThatDoNotFit()
    {
        Assert.Throws<DivideByZeroException>(() => X86Semantics.DivideUnsigned16(1, 0));
        // 0x10000 / 1 leaves a quotient that needs 17 bits.
        Assert.Throws<OverflowException>(() => X86Semantics.DivideUnsigned16(0x10000, 1));
        Assert.Throws<DivideByZeroException>(() => X86Semantics.DivideSigned16(1, 0));
        // 65536 is above the signed 16-bit maximum of 32767.
        Assert.Throws<OverflowException>(() => X86Semantics.DivideSigned16(65536, 1));
    }

    [Fact]
    public void FlagsWord_ReplacesOnlyTheSixArithmeticBits()
    {
        // The six flags sit at bits 0x0001, 0x0004, 0x0010, 0x0040, 0x0080 and 0x0800, so clearing
        // them gives 0xFFFF & ~0x08D5 = 0xF72A.
        Assert.Equal(0xF72A, X86Semantics.MergeFlagsIntoWord(0xFFFF, Flags("")));
        Assert.Equal(0x0A11, X86Semantics.MergeFlagsIntoWord(0x0200, Flags("CF AF OF")));
        Assert.Equal(0x02C4, X86Semantics.MergeFlagsIntoWord(0x0200, Flags("PF ZF SF")));
        // 0xFF3B has bits 0x0001, 0x0010 and 0x0800 set among the six, and 0x0004, 0x0040 and
        // 0x0080 clear.
        Assert.Equal(Flags("CF AF OF"), X86Semantics.ReadFlagsFromWord(0xFF3B));
        Assert.Equal(Flags("PF ZF SF"), X86Semantics.ReadFlagsFromWord(0xF7EE));
    }

    [Fact]
    public void Shift_SetsCarryFromTheLastBitOutAndOverflowOnlyForOneBit()
    {
        // For a one-bit shift, OF is the new CF xor the new top bit: 0 xor 1.
        Assert.Equal(((ushort)0x8000, Flags("PF SF OF")), X86Semantics.ShiftLeft16(0x4000, 1, Flags("")));
        // Bit 15 of 0xC000 goes out into CF and the top bit stays 1, so the incoming OF is
        // cleared.
        Assert.Equal(((ushort)0x8000, Flags("CF PF SF")), X86Semantics.ShiftLeft16(0xC000, 1, Flags("OF")));
        // Bit 0 goes out into CF; OF takes the original top bit, 1.
        Assert.Equal(((ushort)0x4000, Flags("CF PF OF")), X86Semantics.ShiftRight16(0x8001, 1, Flags("")));
        // The arithmetic shift copies the sign bit, giving 0xC000, and clears OF.
        Assert.Equal(((ushort)0xC000, Flags("CF PF SF")), X86Semantics.ShiftArithmeticRight16(0x8001, 1, Flags("OF")));
        // Multi-bit shifts keep OF and AF.
        Assert.Equal(((ushort)0x0010, Flags("CF AF OF")), X86Semantics.ShiftLeft16(0x1001, 4, Flags("AF OF")));
    }

    [Fact]
    public void Shift_UsesTheLowFiveBitsOfTheCount()
    {
        // A count of 32 masks to 0, so both the value and the flags stay as passed in.
        Assert.Equal(((ushort)0x1234, Flags("CF ZF")), X86Semantics.ShiftLeft16(0x1234, 32, Flags("CF ZF")));
        // 33 masks to 1: 3 >> 1 = 1 with CF set; the low byte 0x01 has an odd bit count, so PF is
        // clear.
        Assert.Equal(((ushort)0x0001, Flags("CF")), X86Semantics.ShiftRight16(0x0003, 33, Flags("")));
        Assert.Equal(((ushort)0x1234, Flags("ZF")), X86Semantics.RotateCarryLeft16(0x1234, 0, Flags("ZF")));
    }

    [Fact]
    public void RotateCarryLeft_RotatesSeventeenBitsThroughCarry()
    {
        // Bit 15 goes into CF and the old CF (0) into bit 0; OF = CF xor the new top bit = 1, and
        // the incoming ZF is kept.
        Assert.Equal(((ushort)0x0000, Flags("CF ZF OF")), X86Semantics.RotateCarryLeft16(0x8000, 1, Flags("ZF")));
        Assert.Equal(((ushort)0x8001, Flags("OF")), X86Semantics.RotateCarryLeft16(0x4000, 1, Flags("CF")));
        Assert.Equal(((ushort)0x8000, Flags("CF")), X86Semantics.RotateCarryLeft16(0xC000, 1, Flags("OF")));
        // (0x1234 << 2) = 0x48D0, plus the old CF in bit 1 gives 0x48D2; the new CF is the
        // original bit 14, which is 0, and the incoming OF stays for a count above one.
        Assert.Equal(((ushort)0x48D2, Flags("OF")), X86Semantics.RotateCarryLeft16(0x1234, 2, Flags("CF OF")));
        // 17 positions is a full turn of the 17-bit value-plus-carry, so nothing changes.
        Assert.Equal(((ushort)0x1234, Flags("CF")), X86Semantics.RotateCarryLeft16(0x1234, 17, Flags("CF")));
    }

    /// <summary>
    /// Each comma-separated entry is one flag set, and an empty entry means no flags; signed
    /// conditions compare SF with OF, so both set counts as equal.
    /// </summary>
    [Theory]
    [InlineData(BranchCondition.Equal, "ZF", "")]
    [InlineData(BranchCondition.NotEqual, "", "ZF")]
    [InlineData(BranchCondition.Carry, "CF", "")]
    [InlineData(BranchCondition.NotCarry, "", "CF")]
    [InlineData(BranchCondition.BelowOrEqual, "CF,ZF", "")]
    [InlineData(BranchCondition.Above, "", "CF,ZF")]
    [InlineData(BranchCondition.Less, "SF,OF", ",SF OF")]
    [InlineData(BranchCondition.LessOrEqual, "ZF,SF,ZF SF OF", ",SF OF")]
    [InlineData(BranchCondition.GreaterOrEqual, ",SF OF", "SF,OF")]
    [InlineData(BranchCondition.Greater, ",SF OF", "ZF,SF,ZF SF OF")]
    [InlineData(BranchCondition.Sign, "SF", "")]
    [InlineData(BranchCondition.NotSign, "", "SF")]
    [InlineData(BranchCondition.Overflow, "OF", "")]
    [InlineData(BranchCondition.NotOverflow, "", "OF")]
    public void EvaluateCondition_BranchesOnTheFlags(BranchCondition condition, string taken, string notTaken)
    {
        foreach (var set in taken.Split(','))
            Assert.True(X86Semantics.EvaluateCondition(condition, Flags(set)), set);
        foreach (var set in notTaken.Split(','))
            Assert.False(X86Semantics.EvaluateCondition(condition, Flags(set)), set);
    }

    [Fact]
    public void CountBranches_TestAndDecrementCx()
    {
        // CxZero reads the cx argument and ignores the flags: ZF set with cx = 1 is still false.
        Assert.True(X86Semantics.EvaluateCondition(BranchCondition.CxZero, Flags(""), 0));
        Assert.False(X86Semantics.EvaluateCondition(BranchCondition.CxZero, Flags("ZF"), 1));
        Assert.True(X86Semantics.ExecuteJcxz(0));
        Assert.False(X86Semantics.ExecuteJcxz(1));

        // ExecuteLoop decrements cx first and then branches while it is nonzero, so starting from
        // 0 it wraps to 0xFFFF and branches.
        ushort cx = 2;
        Assert.True(X86Semantics.ExecuteLoop(ref cx));
        Assert.Equal(1, cx);
        Assert.False(X86Semantics.ExecuteLoop(ref cx));
        Assert.Equal(0, cx);
        Assert.True(X86Semantics.ExecuteLoop(ref cx));
        Assert.Equal(0xFFFF, cx);

        Assert.Throws<ArgumentException>(() => X86Semantics.EvaluateCondition(BranchCondition.LoopNotZero, Flags("")));
        Assert.Throws<ArgumentOutOfRangeException>(() => X86Semantics.EvaluateCondition((BranchCondition)99, Flags("")));
    }

    [Fact]
    public void CarryControlAndExchange()
    {
        // ClearCarry and SetCarry change CF alone.
        Assert.Equal(Flags("ZF"), X86Semantics.ClearCarry(Flags("CF ZF")));
        Assert.Equal(Flags("CF OF"), X86Semantics.SetCarry(Flags("OF")));
        // Exchange returns its two arguments swapped.
        Assert.Equal(("right", "left"), X86Semantics.Exchange("left", "right"));
    }
}
