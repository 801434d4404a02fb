namespace Translator.Core;

/// <summary>
/// Resolves help keywords to HTML page names. There is no lookup table, so
/// every keyword is routed by its hash.
/// </summary>
public static class HelpKeywordRoute
{
    /// <summary>
    /// Invariant culture keeps the uppercase mapping, and so the file name, identical whatever the
    /// machine locale.
    /// </summary>
    public static string Normalize(string keyword) => keyword.ToUpperInvariant();

    public static string File(string keyword)
    {
        // 16 lowercase hexadecimal digits: the 64-bit FNV-1a hash of the
        // case-insensitive (uppercased) keyword.
        var hash = 14695981039346656037UL;
        var normalized = Normalize(keyword);

        for (var index = 0; index < normalized.Length; index++)
        {
            var character = normalized[index];
            // Two steps per character: the low byte, then the high byte of
            // the UTF-16 code unit.
            hash = unchecked((hash ^ (byte)character) * 1099511628211UL);
            hash = unchecked((hash ^ (byte)(character >> 8)) * 1099511628211UL);
        }

        // Fixed width keeps leading zeros, so every name is "k", sixteen digits, then ".htm".
        return $"k{hash:x16}.htm";
    }
}
