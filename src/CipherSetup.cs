/*
 * Loads fixed key and IV bytes into two static ciphers. TripleDesCipher keeps them and uses them
 * to turn UTF-8 text into Base64 ciphertext and back. XmlEncryptionHelper receives Base64-decoded
 * bytes. InitializeKey and InitializeIv must both run before any TripleDesCipher call, because
 * Encrypt and Decrypt throw until both values are set.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

internal static class CipherSetup
{
    internal static void InitializeKey()
    {
        string key = "TripleDesKeyPlaceholder!";
        // Casting each char to byte keeps only its low 8 bits, and the 24 characters give a
        // 24-byte key, a size TripleDES accepts.
        TripleDesCipher.SetKey(key.Select(c => (byte)c).ToArray());
        // A placeholder of a size AES takes: 16 bytes.
        XmlEncryptionHelper.SetKeyBytes(Convert.FromBase64String("Base64KeyPlaceholderAA=="));
    }

    internal static void InitializeIv()
    {
        string iv = "IV_PLACE";
        // The 8 characters become an 8-byte IV, which matches the TripleDES block size.
        TripleDesCipher.SetIv(iv.Select(c => (byte)c).ToArray());
        // A placeholder of the size AES takes: 16 bytes.
        XmlEncryptionHelper.SetIvBytes(Convert.FromBase64String("Base64IvPlaceholderAAA=="));
    }
}

internal static class TripleDesCipher
{
    /// <summary>
    /// The lambdas capture the caller's array rather than a copy, so later changes to that array
    /// reach every following Encrypt or Decrypt.
    /// </summary>
    private static Func<byte[]>? _key;
    private static Func<byte[]>? _iv;

    internal static void SetKey(byte[] key)
    {
        _key = () => key;
    }

    internal static void SetIv(byte[] iv)
    {
        _iv = () => iv;
    }

    internal static string Encrypt(string plainText)
    {
        string result;
        // Checked before the provider is built, so an uninitialized call fails with
        // InvalidOperationException instead of invoking a null delegate.
        ThrowIfNotInitialized();

        using (var provider = TripleDES.Create())
        using (var cryptoTransform = provider.CreateEncryptor(_key!(), _iv!()))
        {
            byte[] bytes = Encoding.UTF8.GetBytes(plainText);
            // Encrypts and pads in one pass: with the default PKCS7 padding, "Hello" (5 UTF-8
            // bytes) becomes 8 bytes, which Base64 writes as 12 characters.
            byte[] encryptedBytes = cryptoTransform.TransformFinalBlock(bytes, 0, bytes.Length);
            result = Convert.ToBase64String(encryptedBytes);
        }

        return result;
    }

    internal static string Decrypt(string encryptedText)
    {
        string result;
        ThrowIfNotInitialized();

        using (var provider = TripleDES.Create())
        using (var cryptoTransform = provider.CreateDecryptor(_key!(), _iv!()))
        {
            // Malformed Base64 throws FormatException here, and a wrong key or IV can surface as a
            // CryptographicException from the padding check in the next step.
            byte[] bytes = Convert.FromBase64String(encryptedText);
            byte[] decryptedBytes = cryptoTransform.TransformFinalBlock(bytes, 0, bytes.Length);
            result = Encoding.UTF8.GetString(decryptedBytes);
        }

        return result;
    }

    private static void ThrowIfNotInitialized()
    {
        if (_key == null || _iv == null)
        {
            throw new InvalidOperationException(nameof(TripleDesCipher) + " is not initialized.");
        }
    }
}
