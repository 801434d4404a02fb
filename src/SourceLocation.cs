/*
 * Immutable record pairing a file name with a line number, compared by value.
 */
namespace Translator.IR;

public sealed record SourceLocation(string File, int Line);
