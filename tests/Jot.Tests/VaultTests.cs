/*
 * Checks that text sealed under a passphrase-derived key opens only with that key and the same
 * context string, and that a truncated blob yields null.
 */
using Jot.Core;

namespace Jot.Tests;

public class VaultTests
{
    [Fact]
    public void SealOpensOnlyWithItsKeyAndContext()
    {
        var salt = Vault.Random(Vault.SaltBytes);
        var key = Vault.DeriveKey("correct horse", salt, 1000);
        var blob = Vault.SealText(key, "my secret", "note:7");

        Assert.Equal("my secret", Vault.OpenText(key, blob, "note:7"));
        Assert.Null(Vault.OpenText(Vault.DeriveKey("wrong", salt, 1000), blob, "note:7"));
        Assert.Null(Vault.OpenText(key, blob, "note:8"));
        Assert.Null(Vault.Open(key, blob.AsSpan(0, 10), "note:7"));
    }
}
