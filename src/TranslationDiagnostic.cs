/*
 * Immutable record of one translation problem: code, stage, message, optional source details.
 */
using Translator.IR;

namespace Translator.Core;

public sealed record TranslationDiagnostic(
    string Code,
    string Stage,
    string Message,
    SourceLocation? Source = null,
    string? OriginalText = null);
