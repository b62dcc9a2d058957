/*
 * Encrypts and decrypts secrets with AES-GCM, and both directions use the one key from GetKey.
 * Under a lock, GetKey returns the cached key, or reads it from the Keychain through the security
 * tool. When that lookup fails, it creates a new key and stores it there. Each payload carries a
 * 12-byte nonce and a 16-byte tag, so it is 28 bytes longer than its plaintext.
 */
using System.Security.Cryptography;
using Torsatra.Hopscotch.Launcher.Core.Abstractions;
using Torsatra.Hopscotch.Launcher.Core.Logging;
using Torsatra.Hopscotch.Launcher.Mac.Platform.Processes;

namespace Torsatra.Hopscotch.Launcher.Mac.Platform.Security;

/// <summary>
/// Protects secrets with AES-GCM under one random 256-bit key kept in the login Keychain (through the
/// <c>security</c> tool). A payload is nonce, tag, then ciphertext.
/// </summary>
public sealed class KeychainSecretProtector : ISecretProtector
{
    internal const string ServiceName = "NorreNor.HopscotchLauncher";
    internal const string KeyAccount = "secret-protector-key";
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly IProcessRunner _processRunner;
    private readonly FileLogger _logger;
    private readonly object _lock = new();
    private byte[]? _key;

    public KeychainSecretProtector(IProcessRunner processRunner, FileLogger logger)
    {
        _processRunner = processRunner;
        _logger = logger;
    }

    /// <summary>'K', for Keychain.</summary>
    public byte FormatTag => 0x4B;

    public byte[] Protect(byte[] plaintext)
    {
        // For example, 10 plaintext bytes give a 38-byte payload (12 + 16 + 10), because GCM
        // ciphertext is as long as the plaintext.
        var payload = new byte[NonceSize + TagSize + plaintext.Length];
        var nonce = payload.AsSpan(0, NonceSize);
        // A fresh random nonce on each call avoids reusing a nonce under the same key.
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(GetKey(), TagSize);
        aes.Encrypt(nonce, plaintext, payload.AsSpan(NonceSize + TagSize), payload.AsSpan(NonceSize, TagSize));
        return payload;
    }

    /// <summary>Throws <see cref="CryptographicException"/> for a payload this protector didn't make.</summary>
    public byte[] Unprotect(byte[] payload)
    {
        // Under 28 bytes there is no room for a nonce and tag; exactly 28 bytes decrypts to an
        // empty plaintext.
        if (payload.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("The payload is too short to be one of this protector's.");
        }

        var plaintext = new byte[payload.Length - NonceSize - TagSize];
        using var aes = new AesGcm(GetKey(), TagSize);
        // Decrypt checks the tag and throws when the bytes were altered or made under another key.
        aes.Decrypt(payload.AsSpan(0, NonceSize), payload.AsSpan(NonceSize + TagSize), payload.AsSpan(NonceSize, TagSize), plaintext);
        return plaintext;
    }

    /// <summary>The Keychain's key, made and stored there the first time none is found.</summary>
    private byte[] GetKey()
    {
        // The lock makes concurrent first calls do the Keychain work once and then share the
        // cached key.
        lock (_lock)
        {
            if (_key is not null)
            {
                return _key;
            }

            // -w prints only the stored password, which here is the key as hex text.
            var found = _processRunner.Run("security", ["find-generic-password", "-s", ServiceName, "-a", KeyAccount, "-w"]);
            if (found.ExitCode == 0)
            {
                try
                {
                    // Non-hex text leaves _key null, and the length check below reports it like a
                    // wrong-length key.
                    _key = Convert.FromHexString(found.StandardOutput.Trim());
                }
                catch (FormatException)
                {
                }

                if (_key is not { Length: KeySize })
                {
                    // Clearing the cache makes the next call query the Keychain again.
                    _key = null;
                    throw new CryptographicException("The launcher's key in the Keychain is not a 256-bit key.");
                }

                return _key;
            }

            // Any nonzero exit from the lookup leads here to creating a new key.
            var key = RandomNumberGenerator.GetBytes(KeySize);
            var added = _processRunner.Run("security",
                ["add-generic-password", "-s", ServiceName, "-a", KeyAccount, "-w", Convert.ToHexString(key), "-U"]);
            if (added.ExitCode != 0)
            {
                throw new CryptographicException($"Couldn't store the launcher's key in the Keychain (security exited {added.ExitCode}): {added.StandardError.Trim()}");
            }

            _logger.Info("Created the launcher's secret key in the Keychain.");
            // The key is cached only after it has been stored, so a failed add leaves nothing
            // cached.
            return _key = key;
        }
    }
}
