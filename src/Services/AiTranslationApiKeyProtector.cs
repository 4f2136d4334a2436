/*
 * Protects stored AI provider API keys with AES-GCM under a 32-byte key read from configuration.
 * The constructor checks that key once, so a missing or malformed key stops the service from being
 * built. Encrypt returns the prefix followed by Base64 of nonce, tag and ciphertext, and Decrypt
 * reads the same layout back. Null or empty input gives an empty string in both directions.
 * Decrypt reports every failure as InvalidOperationException.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace Cheapskate.AITranslator.Services;

/// <summary>
/// Encrypts and decrypts AI provider API keys with AES-GCM, using a Base64-encoded
/// 32-byte key supplied through configuration.
/// </summary>
public sealed class AiTranslationApiKeyProtector
{
    public const string ConfigurationKey = "CheapskateAiTranslator:EncryptionKey";
    /// <summary>
    /// Marks a stored value as encrypted in this format, and Decrypt rejects any value without it.
    /// </summary>
    private const string EncryptedPrefix = "enc:v1:";
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>
    /// Bound into every tag, so data encrypted with different associated data fails authentication
    /// even under the same key.
    /// </summary>
    private static readonly byte[] AssociatedData = Encoding.UTF8.GetBytes("Cheapskate.AITranslator.ApiKey.v1");

    private readonly byte[] _key;

    public AiTranslationApiKeyProtector(IConfiguration configuration)
    {
        string? encodedKey = configuration[ConfigurationKey];
        if (string.IsNullOrWhiteSpace(encodedKey))
            throw new InvalidOperationException($"The required configuration value '{ConfigurationKey}' is missing. Supply a Base64-encoded {KeySize}-byte encryption key through protected runtime configuration.");

        try
        {
            _key = Convert.FromBase64String(encodedKey);
        }
        catch (FormatException exception)
        {
            throw new InvalidOperationException($"The configuration value '{ConfigurationKey}' must be Base64 encoded.", exception);
        }

        // The decoded key must be exactly 32 bytes (AES-256), so a wrong-length key fails here
        // rather than at the first encryption.
        if (_key.Length != KeySize)
            throw new InvalidOperationException($"The configuration value '{ConfigurationKey}' must decode to exactly {KeySize} bytes.");
    }

    public string Encrypt(string apiKey)
    {
        // An unset key stays empty instead of being encrypted, and Decrypt maps empty back to
        // empty.
        if (string.IsNullOrEmpty(apiKey))
            return string.Empty;

        byte[] plainBytes = Encoding.UTF8.GetBytes(apiKey);
        // Each call draws a new random nonce, so encrypting the same API key twice gives different
        // output.
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        byte[] cipherBytes = new byte[plainBytes.Length];
        byte[] tag = new byte[TagSize];
        try
        {
            using AesGcm aes = new(_key, TagSize);
            aes.Encrypt(nonce, plainBytes, cipherBytes, tag, AssociatedData);
            // The nonce takes bytes 0 to 11, the tag 12 to 27 and the ciphertext starts at 28; a
            // 40-byte key gives 68 bytes before Base64. Decrypt slices with the same offsets.
            byte[] output = new byte[NonceSize + TagSize + cipherBytes.Length];
            nonce.CopyTo(output, 0);
            tag.CopyTo(output, NonceSize);
            cipherBytes.CopyTo(output, NonceSize + TagSize);
            return EncryptedPrefix + Convert.ToBase64String(output);
        }
        finally
        {
            // Clears the UTF-8 copy of the plaintext whether or not encryption succeeds.
            CryptographicOperations.ZeroMemory(plainBytes);
        }
    }

    public string Decrypt(string protectedApiKey)
    {
        if (string.IsNullOrEmpty(protectedApiKey))
            return string.Empty;

        if (!protectedApiKey.StartsWith(EncryptedPrefix, StringComparison.Ordinal))
            throw new InvalidOperationException("A saved AI provider API key is not encrypted. Re-enter that provider's configuration.");

        byte[] protectedBytes;
        try
        {
            protectedBytes = Convert.FromBase64String(
                protectedApiKey.Substring(EncryptedPrefix.Length));
        }
        catch (FormatException exception)
        {
            throw new InvalidOperationException("A saved AI provider API key has invalid encrypted data.", exception);
        }

        // Fewer than 28 bytes cannot hold a nonce and a tag; exactly 28 decrypts to an empty key.
        if (protectedBytes.Length < NonceSize + TagSize)
            throw new InvalidOperationException("A saved AI provider API key has incomplete encrypted data.");

        byte[] decrypted = new byte[protectedBytes.Length - NonceSize - TagSize];
        try
        {
            using AesGcm aes = new(_key, TagSize);
            // A wrong key, altered bytes or different associated data throw
            // CryptographicException, which is rewrapped below.
            aes.Decrypt(
                protectedBytes.AsSpan(0, NonceSize),
                protectedBytes.AsSpan(NonceSize + TagSize),
                protectedBytes.AsSpan(NonceSize, TagSize),
                decrypted,
                AssociatedData);
            return Encoding.UTF8.GetString(decrypted);
        }
        catch (CryptographicException exception)
        {
            throw new InvalidOperationException($"Could not decrypt a saved AI provider API key. Verify that '{ConfigurationKey}' matches the key used to encrypt it, or re-enter the provider configuration.", exception);
        }
        finally
        {
            // Clears the buffer after GetString has already copied it into the returned string.
            CryptographicOperations.ZeroMemory(decrypted);
        }
    }
}
