/*
 * Exposes a fixed, ordered set of addresses as a read-only dictionary whose values come from the
 * provider on each lookup rather than being stored. Keys, Values and enumeration follow the order
 * the addresses were given in. Membership is checked against a hash set. A member address the
 * provider cannot resolve raises InvalidOperationException instead of reading as absent.
 */
using System.Collections;
using Translator.Core.Ir;

namespace Translator.Core.Translation;

/// <summary>
/// Deterministic address-to-SSA view.
/// </summary>
public sealed class CanonicalIrDictionary : IReadOnlyDictionary<uint, IrFunction>
{
    private readonly ICanonicalIrProvider _provider;
    private readonly IReadOnlyList<uint> _addresses;
    private readonly HashSet<uint> _membership;

    public CanonicalIrDictionary(ICanonicalIrProvider provider, IEnumerable<uint> addresses)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(addresses);

        _provider = provider;
        // The caller's sequence is copied to an array so it is enumerated once; for example {0x10,
        // 0x20, 0x10} gives a set of 2 against 3 entries and is rejected.
        uint[] ordered = addresses.ToArray();
        _membership = new HashSet<uint>(ordered);
        if (_membership.Count != ordered.Length) {
            throw new ArgumentException("Canonical IR addresses must be unique.", nameof(addresses));
        }

        _addresses = Array.AsReadOnly(ordered);
    }

    public int Count => _addresses.Count;
    public IEnumerable<uint> Keys => _addresses;
    public IEnumerable<IrFunction> Values
    {
        get
        {
            foreach (uint address in _addresses) {
                // Each value goes through the indexer, so one unresolvable address throws partway
                // through enumeration.
                yield return this[address];
            }
        }
    }

    public IrFunction this[uint key]
    {
        get
        {
            if (!TryGetValue(key, out IrFunction? value)) {
                throw new KeyNotFoundException(
                    $"Address 0x{key:X8} is outside the canonical SSA snapshot.");
            }
            return value;
        }
    }

    public bool ContainsKey(uint key) => _membership.Contains(key);

    public bool TryGetValue(uint key, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out IrFunction value)
    {
        // Non-member addresses return false without consulting the provider.
        if (!_membership.Contains(key)) {
            value = null;
            return false;
        }
        if (!_provider.TryGet(key, out value)) {
            throw new InvalidOperationException(
                $"Missing canonical SSA for snapshot address 0x{key:X8}.");
        }

        return true;
    }

    public IEnumerator<KeyValuePair<uint, IrFunction>> GetEnumerator()
    {
        foreach (uint address in _addresses) {
            yield return new KeyValuePair<uint, IrFunction>(address, this[address]);
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
