/*
 * Tests CanonicalIrDictionary, a read-only view whose keys come from the caller's address list and
 * whose values are fetched from an ICanonicalIrProvider. The stub provider holds one function per
 * address it is given, so each test can make the key list and the provider disagree in either
 * direction.
 */
using System.Diagnostics.CodeAnalysis;
using Translator.Core.Ir;
using Translator.Core.Translation;

namespace Translator.Core.Tests;

public class CanonicalIrDictionaryTests
{
    /// <summary>
    /// Builds a new IrFunction per address; the assertions still match because records compare by
    /// value.
    /// </summary>
    private sealed class Provider(params uint[] addresses) : ICanonicalIrProvider
    {
        private readonly Dictionary<uint, IrFunction> _functions =
            addresses.ToDictionary(address => address, address => new IrFunction(address));

        public bool TryGet(uint address, [MaybeNullWhen(false)] out IrFunction function) =>
            _functions.TryGetValue(address, out function);
    }

    [Fact]
    public void View_KeepsTheCallersOrderAndFetchesFromTheProvider()
    {
        // 0x2000 is in the provider but not in the key list, so Count is 2 and 0x2000 never
        // appears.
        var view = new CanonicalIrDictionary(new Provider(0x1000, 0x2000, 0x3000), [0x3000u, 0x1000u]);

        Assert.Equal(2, view.Count);
        Assert.Equal([0x3000u, 0x1000u], view.Keys);
        Assert.Equal(new IrFunction(0x1000), view[0x1000]);
        Assert.Equal([new IrFunction(0x3000), new IrFunction(0x1000)], view.Values);
        Assert.Equal(
            [new(0x3000u, new IrFunction(0x3000)), new KeyValuePair<uint, IrFunction>(0x1000, new IrFunction(0x1000))],
            view);
    }

    [Fact]
    public void View_RejectsDuplicatesAndAddressesOutsideItsKeys()
    {
        // A repeated address fails when the view is built, not on a later lookup.
        Assert.Throws<ArgumentException>(() => new CanonicalIrDictionary(new Provider(1), [1u, 1u]));

        var view = new CanonicalIrDictionary(new Provider(0x1000, 0x2000), [0x1000u]);
        Assert.False(view.ContainsKey(0x2000));
        Assert.False(view.TryGetValue(0x2000, out _));
        Assert.Throws<KeyNotFoundException>(() => view[0x2000]);
    }

    [Fact]
    public void View_ThrowsForAMemberThatTheProviderLacks()
    {
        var view = new CanonicalIrDictionary(new Provider(0x1000), [0x1000u, 0x2000u]);

        // ContainsKey answers from the key list alone, so it is true although the provider has no
        // function there; only fetching throws.
        Assert.True(view.ContainsKey(0x2000));
        Assert.Throws<InvalidOperationException>(() => view.TryGetValue(0x2000, out _));
        // ToList forces Values to enumerate, which fetches every member and hits the missing
        // 0x2000.
        Assert.Throws<InvalidOperationException>(() => view.Values.ToList());
    }

    [Fact]
    public void View_IgnoresLaterChangesToTheCallersAddresses()
    {
        uint[] addresses = [0x1000, 0x2000];
        var view = new CanonicalIrDictionary(new Provider(0x1000, 0x2000, 0x3000), addresses);

        // The view holds its own copy of the addresses, so editing the array afterwards changes
        // neither Keys nor ContainsKey.
        addresses[0] = 0x3000;

        Assert.Equal([0x1000u, 0x2000u], view.Keys);
        Assert.False(view.ContainsKey(0x3000));
    }
}
