using System.Diagnostics.CodeAnalysis;

namespace Translator.Core.Ir;

/// <summary>
/// Handed in by the library's caller, in a translator from its SSA builder.
/// </summary>
public interface ICanonicalIrProvider
{
    bool TryGet(uint address, [MaybeNullWhen(false)] out IrFunction function);
}
