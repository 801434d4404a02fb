namespace Translator.Core.Ir;

/// <summary>
/// An SSA function held at an address.
/// </summary>
public sealed record IrFunction(uint Address);
