/*
 * Runs a few library calls and prints their results: help-keyword routing in three letter cases, a
 * 16-bit add with the branches its flags decide, an unsigned divide, and a CanonicalIrDictionary
 * view over a stub provider.
 */
using System.Diagnostics.CodeAnalysis;
using Translator.Core;
using Translator.Core.Ir;
using Translator.Core.Translation;
using Translator.IR;

Console.WriteLine($"File(\"Index\") = {HelpKeywordRoute.File("Index")}");
Console.WriteLine($"File(\"INDEX\") = {HelpKeywordRoute.File("INDEX")}");
Console.WriteLine($"File(\"WinHelp\") = {HelpKeywordRoute.File("WinHelp")}");

// 0xFFFF + 1 wraps to 0x0000 and sets CF and ZF, so both the Equal and Carry lines below print
// True.
var (sum, flags) = X86Semantics.Add16(0xFFFF, 1);
Console.WriteLine($"Add16(0xFFFF, 1) = 0x{sum:X4}, {flags}");
Console.WriteLine($"Equal: {X86Semantics.EvaluateCondition(BranchCondition.Equal, flags)}");
Console.WriteLine($"Carry: {X86Semantics.EvaluateCondition(BranchCondition.Carry, flags)}");
// The dividend is wider than 16 bits but the quotient fits, so this prints (14285, 5).
Console.WriteLine($"DivideUnsigned16(100000, 7) = {X86Semantics.DivideUnsigned16(100000, 7)}");

// The view lists its keys in the order given here, 0x2000 then 0x1000, not sorted.
var view = new CanonicalIrDictionary(new BuilderOutput(), [0x2000u, 0x1000u]);
Console.WriteLine($"Keys: {string.Join(", ", view.Keys.Select(key => $"0x{key:X4}"))}");
Console.WriteLine($"view[0x1000] = {view[0x1000]}");

/// <summary>
/// Stands where a translator's SSA builder would hand in its provider.
/// </summary>
sealed class BuilderOutput : ICanonicalIrProvider
{
    private readonly Dictionary<uint, IrFunction> _functions = new()
    {
        [0x1000] = new IrFunction(0x1000),
        [0x2000] = new IrFunction(0x2000),
    };

    public bool TryGet(uint address, [MaybeNullWhen(false)] out IrFunction function) =>
        _functions.TryGetValue(address, out function);
}
