/*
 * Encrypts and decrypts XElements with AES, using a key and an IV held in static state.
 * SetKeyBytes and SetIvBytes must both be called before either operation, or it throws
 * InvalidOperationException. The setters capture the passed arrays in closures, so the same key
 * and IV serve every element, and later changes to those arrays are seen.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;

internal static class XmlEncryptionHelper
{
    private static Func<byte[]?>? _key = null;
    private static Func<byte[]?>? _initVector = null;

    internal static void SetKeyBytes(byte[]? keyBytes)
    {
        _key = () => keyBytes;
    }

    internal static void SetIvBytes(byte[]? ivBytes)
    {
        _initVector = () => ivBytes;
    }

    public static byte[] EncryptXml(XElement element)
    {
        if (_key == null || _initVector == null)
        {
            throw new InvalidOperationException("Cannot use DataProtectionKeysAesRepository when CategorySecretKey is not configured");
        }

        using var aesAlg = Aes.Create();
        // Aes defaults to CBC with PKCS7 padding. The key must be 16, 24 or 32 bytes long and the
        // IV 16 bytes, or this call throws.
        using var encryptor = aesAlg.CreateEncryptor(_key(), _initVector());

        using var ms = new MemoryStream();
        using var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write);
        element.Save(cs);
        // Writes the padded last block, without which the output would be cut short.
        cs.FlushFinalBlock();
        ms.Position = 0;

        return ms.ToArray();
    }

    public static XElement DecryptXml(byte[] input)
    {
        if (_key == null || _initVector == null)
        {
            throw new InvalidOperationException("Cannot use DataProtectionKeysAesRepository when CategorySecretKey is not configured");
        }

        using var aesAlg = Aes.Create();
        using var decryptor = aesAlg.CreateDecryptor(_key(), _initVector());

        using var ms = new MemoryStream();
        // Decrypts by writing the ciphertext through the decryptor into the memory stream, and
        // then parses the plain bytes.
        using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Write);
        cs.Write(input);
        // Checks and strips the padding. Bad padding, such as a wrong key produces, throws
        // CryptographicException here.
        cs.FlushFinalBlock();

        // Rewinds the stream so that Load reads from the start of the decrypted XML.
        ms.Position = 0;
        var loaded = XElement.Load(ms);

        return loaded;
    }
}
