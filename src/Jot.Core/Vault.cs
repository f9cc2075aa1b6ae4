using System;
using System.Security.Cryptography;
using System.Text;

namespace Jot.Core;

/// <summary>
/// Password encryption for locked notes. Each note carries its own 16-byte salt (per-note salting), the key is
/// derived with PBKDF2-HMAC-SHA-256 at 600 000 iterations, and the note body is sealed with AES-256-GCM using a
/// fresh 96-bit nonce and a 128-bit authentication tag. The context is bound into the tag as associated data,
/// so a blob opened with a different context fails to open.
/// </summary>
public static class Vault
{
    public const int Iterations = 600_000;
    public const int SaltBytes = 16;
    public const int KeyBytes = 32;
    public const int NonceBytes = 12;
    public const int TagBytes = 16;

    public static byte[] Random(int bytes) => RandomNumberGenerator.GetBytes(bytes);

    /// <summary>
    /// Normalizing to form C lets a password typed with composed or decomposed accents give the
    /// same key. Changing the normalization, the encoding or the iteration count leaves existing
    /// notes unopenable.
    /// </summary>
    public static byte[] DeriveKey(string password, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password.Normalize(NormalizationForm.FormC)), salt, iterations,
            HashAlgorithmName.SHA256, KeyBytes);

    /// <summary>Encrypts <paramref name="plain"/>; the returned blob is nonce ‖ tag ‖ ciphertext.</summary>
    public static byte[] Seal(byte[] key, ReadOnlySpan<byte> plain, string context)
    {
        // The blob is 28 bytes longer than the text, so a 100-byte note seals to 128 bytes.
        var blob = new byte[NonceBytes + TagBytes + plain.Length];
        Span<byte> nonce = blob.AsSpan(0, NonceBytes);
        // A new nonce is drawn on every call, because GCM must never reuse a nonce under one key.
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagBytes);
        // The context is authenticated but not stored in the blob, so Open must be given the same
        // string.
        aes.Encrypt(nonce, plain, blob.AsSpan(NonceBytes + TagBytes), blob.AsSpan(NonceBytes, TagBytes), Encoding.UTF8.GetBytes(context));
        return blob;
    }

    /// <summary>Decrypts a blob from <see cref="Seal"/>; returns <c>null</c> for a wrong password or a damaged blob.</summary>
    public static byte[]? Open(byte[] key, ReadOnlySpan<byte> blob, string context)
    {
        // A blob shorter than 28 bytes cannot hold a nonce and tag. An empty note seals to exactly
        // 28 bytes and still opens.
        if (blob.Length < NonceBytes + TagBytes) return null;
        var plain = new byte[blob.Length - NonceBytes - TagBytes];
        try
        {
            using var aes = new AesGcm(key, TagBytes);
            // A wrong key, a different context or any changed byte fails the tag check and throws
            // CryptographicException. A key of a length AES rejects throws ArgumentException,
            // which is not caught.
            aes.Decrypt(blob[..NonceBytes], blob[(NonceBytes + TagBytes)..], blob.Slice(NonceBytes, TagBytes), plain, Encoding.UTF8.GetBytes(context));
            return plain;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    public static byte[] SealText(byte[] key, string text, string context) => Seal(key, Encoding.UTF8.GetBytes(text), context);

    public static string? OpenText(byte[] key, ReadOnlySpan<byte> blob, string context)
    {
        var bytes = Open(key, blob, context);
        return bytes is null ? null : Encoding.UTF8.GetString(bytes);
    }

    /// <summary>What the settings window says about how locked notes are kept.</summary>
    public static string Describe => $"PBKDF2-HMAC-SHA-256, {Iterations:N0} iterations, {SaltBytes * 8}-bit random salt per note; AES-256-GCM with a random {NonceBytes * 8}-bit nonce per encryption and a {TagBytes * 8}-bit authentication tag";
}
