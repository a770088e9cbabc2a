/*
 * Converts byte arrays to and from hex and a 32-symbol base-32 text, saves and loads RSA keys as
 * XML elements, signs and verifies with SHA-1, wraps a symmetric key and IV under RSA, and
 * encrypts strings and a settings table with a symmetric algorithm. EncodeBytes and DecodeText
 * choose between the two text encodings, and CreateRsaProvider builds the RSA object that the key,
 * signing and wrapping helpers take. Two static flags are shared state: UseCspProvider steers how
 * the provider is created, and ThrowOnFileError steers DeleteFileIfExists. Defining TRACE keeps
 * the Trace.WriteLine call in WriteTrace compiled in.
 */
#define TRACE

using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

internal static class CryptoHelpers
{
    private const string Base32Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    public static bool ThrowOnFileError { get; set; } = true;

    public static bool UseCspProvider { get; set; } = false;

    /// <summary>
    /// Null text hashes to 0 and yields "0". Taking the remainder before Math.Abs keeps the value
    /// below the divisor, so Math.Abs never sees int.MinValue, and the result is a decimal string
    /// from 0 up to the divisor minus one.
    /// </summary>
    public static string HashToBucket(string text)
    {
        int hash = text == null ? 0 : ComputeStringHash(text);
        hash = Math.Abs(hash % IntConstants.Get(25));
        return hash.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Keeps the order of the surviving characters and returns null for null text;
    /// charactersToRemove must be non-null whenever text has characters.
    /// </summary>
    public static string StripCharacters(string text, string charactersToRemove)
    {
        if (text == null)
            return null;

        StringBuilder builder = new StringBuilder();
        foreach (char ch in text)
        {
            if (charactersToRemove.IndexOf(ch, 0) < 0)
                builder.Append(ch);
        }
        return builder.ToString();
    }

    public static byte[] ReadBase64Element(XmlReader reader)
    {
        string text = reader.ReadElementString();
        // Drops every character of a configured set before decoding, so Base64 text broken up by
        // those characters still decodes.
        return Convert.FromBase64String(StripCharacters(text, StringConstants.Get(35876)));
    }

    public static byte[] ReadNamedBase64Element(XmlReader reader, string elementName)
    {
        string text = reader.ReadElementString(elementName);
        return Convert.FromBase64String(StripCharacters(text, StringConstants.Get(35881)));
    }

    public static void WriteBase64Element(XmlWriter writer, string elementName, byte[] data)
    {
        writer.WriteElementString(elementName, Convert.ToBase64String(data));
    }

    /// <summary>
    /// The child names match the cases ReadRsaKeyXml accepts, so its output reads back; the six
    /// private fields are written only when includePrivateParameters is true.
    /// </summary>
    public static void WriteRsaKeyXml(RSACryptoServiceProvider rsa, XmlWriter writer, string elementName, bool includePrivateParameters)
    {
        RSAParameters parameters = rsa.ExportParameters(includePrivateParameters);
        writer.WriteStartElement(elementName);
        WriteBase64Element(writer, "Modulus", parameters.Modulus);
        WriteBase64Element(writer, "Exponent", parameters.Exponent);
        if (includePrivateParameters)
        {
            WriteBase64Element(writer, "P", parameters.P);
            WriteBase64Element(writer, "Q", parameters.Q);
            WriteBase64Element(writer, "DP", parameters.DP);
            WriteBase64Element(writer, "DQ", parameters.DQ);
            WriteBase64Element(writer, "InverseQ", parameters.InverseQ);
            WriteBase64Element(writer, "D", parameters.D);
        }
        writer.WriteEndElement();
    }

    /// <summary>
    /// Children may come in any order. A repeated name keeps its last value, absent fields stay
    /// null for ImportParameters to judge, and any other name stops the read with an
    /// InvalidOperationException naming it.
    /// </summary>
    public static void ReadRsaKeyXml(RSACryptoServiceProvider rsa, XmlReader reader, string elementName)
    {
        RSAParameters parameters = default(RSAParameters);
        reader.ReadStartElement(elementName);
        while (reader.IsStartElement())
        {
            switch (reader.Name)
            {
                case "Modulus":
                    parameters.Modulus = ReadBase64Element(reader);
                    break;
                case "Exponent":
                    parameters.Exponent = ReadBase64Element(reader);
                    break;
                case "P":
                    parameters.P = ReadBase64Element(reader);
                    break;
                case "Q":
                    parameters.Q = ReadBase64Element(reader);
                    break;
                case "DP":
                    parameters.DP = ReadBase64Element(reader);
                    break;
                case "DQ":
                    parameters.DQ = ReadBase64Element(reader);
                    break;
                case "InverseQ":
                    parameters.InverseQ = ReadBase64Element(reader);
                    break;
                case "D":
                    parameters.D = ReadBase64Element(reader);
                    break;
                default:
                    string format = StringConstants.Get(36084);
                    throw new InvalidOperationException(string.Format(format, reader.Name));
            }
        }
        reader.ReadEndElement();
        rsa.ImportParameters(parameters);
    }

    /// <summary>
    /// Writes each byte with a configured format string and puts a separator before every even
    /// index except 0, so bytes come in pairs: four bytes give b0b1, separator, b2b3. An empty
    /// array gives an empty string.
    /// </summary>
    public static string ToDashedHex(byte[] data)
    {
        StringBuilder builder = new StringBuilder();
        for (int i = 0; i < data.Length; i++)
        {
            if (i > 0 && i % 2 == 0)
                builder.Append(StringConstants.Get(36048));
            builder.Append(data[i].ToString(StringConstants.Get(36054), CultureInfo.InvariantCulture));
        }
        return builder.ToString();
    }

    public static byte[] ParseHexBytes(string text)
    {
        // Separator characters are stripped first. An empty result yields an empty array, while
        // null or odd-length text throws FormatException.
        string hex = StripCharacters(text, StringConstants.Get(36053));
        if (hex == null || hex.Length % 2 != 0)
            throw new FormatException(StringConstants.Get(36063));

        byte[] result = new byte[PassThrough(hex.Length / 2)];
        // Each pass turns two hex characters into one byte, so "0AFF" gives 0x0A then 0xFF.
        for (int charIndex = 0, byteIndex = 0; charIndex < hex.Length; byteIndex++)
        {
            string pair = hex.Substring(charIndex, 2);
            result[byteIndex] = byte.Parse(pair, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            charIndex += 2;
        }
        return result;
    }

    /// <summary>
    /// Bits are taken least significant first, and bitPosition minus 5 is the offset in data[index]
    /// where the next 5-bit group starts. For the single byte 0xFF, the first group is the low 5
    /// bits (31, 'Z'), then bitPosition becomes 10 and the top 3 bits give 7 ('9'), so the output
    /// is "Z9".
    /// </summary>
    public static string ToBase32String(byte[] data)
    {
        StringBuilder builder = new StringBuilder();
        char separator = (char)IntConstants.Get(33);
        int index = 0;
        int bitPosition = 5;
        while (index < data.Length)
        {
            byte value;
            // The group runs past this byte: its high bits come from the current byte, and, when a
            // byte follows, its low bits fill the group's upper positions.
            if (bitPosition > 8)
            {
                value = (byte)(data[index++] >> (bitPosition - 5));
                if (index != data.Length)
                    value = (byte)(((byte)(data[index] << (16 - bitPosition)) >> 3) | value);
                bitPosition -= 3;
            }
            else if (bitPosition == 8)
            {
                value = (byte)(data[index++] >> 3);
                bitPosition -= 3;
            }
            else
            {
                value = (byte)((byte)(data[index] << (8 - bitPosition)) >> 3);
                bitPosition += 5;
            }
            builder.Append(Base32Alphabet[value]);

            // A separator goes in whenever the length reaches 4, 9, 14 and so on, which gives
            // groups of four symbols. A separator left at the very end is removed after the loop.
            int nextLength = builder.Length + 1;
            if (nextLength > 0 && nextLength % 5 == 0)
                builder.Append(separator);
        }
        if (builder.Length > 0 && builder[builder.Length - 1] == separator)
            builder.Remove(builder.Length - 1, 1);
        return builder.ToString();
    }

    /// <summary>
    /// Upper-casing lets lower-case input decode. The byte count is the number of symbols times 5
    /// divided by 8, rounded down, so the spare bits of the last symbol are dropped: "Z9" gives 10
    /// bits and so one byte. At least two symbols must remain after stripping.
    /// </summary>
    public static byte[] FromBase32String(string text)
    {
        text = StripCharacters(text, StringConstants.Get(35995));
        text = text.ToUpper();
        int length = text.Length * 5 / 8;
        byte[] result = new byte[length];
        if (text.Length < 3)
        {
            // Two or fewer symbols make a single byte: 31 | 7 << 5 gives 0xFF, the reverse of the
            // encoder's example.
            result[0] = (byte)(Base32Alphabet.IndexOf(text[0]) | Base32Alphabet.IndexOf(text[1]) << 5);
            return result;
        }

        // buffer holds bits not yet emitted, least significant first, and bitsInBuffer counts
        // them. Each output byte takes the low 8 bits, and then 5-bit symbols are added until at
        // least 8 bits are waiting or the text runs out.
        int buffer = Base32Alphabet.IndexOf(text[0]) | Base32Alphabet.IndexOf(text[1]) << 5;
        int bitsInBuffer = 10;
        int charIndex = 2;
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = (byte)buffer;
            buffer >>= 8;
            bitsInBuffer -= 8;
            for (; bitsInBuffer < 8 && charIndex < text.Length; bitsInBuffer += 5)
            {
                buffer |= Base32Alphabet.IndexOf(text[charIndex++]) << bitsInBuffer;
            }
        }
        return result;
    }

    public static string EncodeBytes(byte[] data, CryptoSettings encoding)
    {
        // Any CryptoSettings value other than Base32 selects the hex form; DecodeText makes the
        // same choice, so a pair of calls with the same setting round-trips.
        if (encoding == CryptoSettings.Base32)
            return ToBase32String(data);
        return ToDashedHex(data);
    }

    public static byte[] DecodeText(string text, CryptoSettings encoding)
    {
        if (encoding == CryptoSettings.Base32)
            return FromBase32String(text);
        return ParseHexBytes(text);
    }

    /// <summary>
    /// Unless UseCspProvider is set, tries a plain provider with the configured key size and
    /// ignores any exception from it. It falls back to a machine-key-store CSP with the same key
    /// size, which is only allowed on Windows; elsewhere it throws InvalidOperationException.
    /// </summary>
    public static RSACryptoServiceProvider CreateRsaProvider()
    {
        RSACryptoServiceProvider rsa = null;
        if (!UseCspProvider)
        {
            try
            {
                rsa = new RSACryptoServiceProvider(IntConstants.Get(34));
            }
            catch
            {
            }
        }
        if (rsa == null)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                throw new InvalidOperationException(StringConstants.Get(36162));

            CspParameters cspParameters = new CspParameters();
            cspParameters.Flags = CspProviderFlags.UseMachineKeyStore;
            rsa = new RSACryptoServiceProvider(IntConstants.Get(34), cspParameters);
        }
        return rsa;
    }

    /// <summary>
    /// Signs the SHA-1 digest of data; VerifySha1 hashes the same way, so it is the matching check.
    /// </summary>
    public static byte[] SignSha1(RSACryptoServiceProvider rsa, byte[] data)
    {
        SHA1 sha = SHA1.Create();
        byte[] hash = sha.ComputeHash(data);
        return rsa.SignHash(hash, null);
    }

    public static bool VerifySha1(RSACryptoServiceProvider rsa, byte[] data, byte[] signature)
    {
        SHA1 sha = SHA1.Create();
        byte[] hash = sha.ComputeHash(data);
        return rsa.VerifyHash(hash, null, signature);
    }

    /// <summary>
    /// Layout: a 4-byte length in BitConverter byte order, the RSA-encrypted key, then a 4-byte
    /// length and the encrypted IV, all as Base64. UnwrapSymmetricKey reads exactly this order, and
    /// both use PKCS#1 v1.5 padding (fOAEP false).
    /// </summary>
    public static string WrapSymmetricKey(RSACryptoServiceProvider rsa, SymmetricAlgorithm algorithm)
    {
        MemoryStream stream = new MemoryStream();
        byte[] encryptedKey = rsa.Encrypt(algorithm.Key, false);
        byte[] encryptedIv = rsa.Encrypt(algorithm.IV, false);
        int keyLength = encryptedKey.Length;
        stream.Write(BitConverter.GetBytes(keyLength), 0, 4);
        stream.Write(encryptedKey, 0, encryptedKey.Length);
        int ivLength = encryptedIv.Length;
        stream.Write(BitConverter.GetBytes(ivLength), 0, 4);
        stream.Write(encryptedIv, 0, encryptedIv.Length);
        stream.Flush();
        return Convert.ToBase64String(stream.ToArray());
    }

    /// <summary>
    /// The RSA object needs the private key matching the one that wrapped the data. Key and IV are
    /// replaced on the algorithm in place.
    /// </summary>
    public static void UnwrapSymmetricKey(RSACryptoServiceProvider rsa, SymmetricAlgorithm algorithm, string wrappedKey)
    {
        byte[] data = Convert.FromBase64String(wrappedKey);
        MemoryStream stream = new MemoryStream(data);
        byte[] lengthBuffer = new byte[4];
        stream.Read(lengthBuffer, 0, 4);
        int keyLength = BitConverter.ToInt32(lengthBuffer, 0);
        byte[] encryptedKey = new byte[keyLength];
        stream.Read(encryptedKey, 0, keyLength);
        stream.Read(lengthBuffer, 0, 4);
        int ivLength = BitConverter.ToInt32(lengthBuffer, 0);
        byte[] encryptedIv = new byte[ivLength];
        stream.Read(encryptedIv, 0, encryptedIv.Length);
        algorithm.Key = rsa.Decrypt(encryptedKey, false);
        algorithm.IV = rsa.Decrypt(encryptedIv, false);
    }

    /// <summary>
    /// Writes one child element per entry, named by the key's text and holding the value's text, so
    /// keys must be valid XML names and values non-null. The entries come out in Hashtable order.
    /// </summary>
    public static byte[] EncryptSettingsXml(SymmetricAlgorithm algorithm, Hashtable settings)
    {
        MemoryStream output = new MemoryStream();
        CryptoStream cryptoStream = new CryptoStream(output, algorithm.CreateEncryptor(), CryptoStreamMode.Write);
        XmlTextWriter writer = new XmlTextWriter(cryptoStream, Encoding.UTF8);
        writer.WriteStartElement(StringConstants.Get(36142));
        foreach (DictionaryEntry entry in settings)
        {
            writer.WriteElementString(entry.Key.ToString(), entry.Value.ToString());
        }
        writer.WriteEndElement();
        // Closing the writer and the CryptoStream before ToArray makes the encryptor emit its
        // final padded block; read too early, the output would lack it.
        writer.Close();
        cryptoStream.Close();
        output.Flush();
        return output.ToArray();
    }

    /// <summary>
    /// Needs the same Key and IV as EncryptSettingsXml. A repeated element name keeps its last
    /// value, and DTDs are refused before any element is read.
    /// </summary>
    public static Hashtable DecryptSettingsXml(SymmetricAlgorithm algorithm, byte[] data)
    {
        Hashtable settings = new Hashtable();
        using (MemoryStream input = new MemoryStream(data))
        using (CryptoStream cryptoStream = new CryptoStream(input, algorithm.CreateDecryptor(), CryptoStreamMode.Read))
        using (XmlTextReader reader = new XmlTextReader(cryptoStream, XmlNodeType.Element, null))
        {
            reader.DtdProcessing = DtdProcessing.Prohibit;
            reader.ReadStartElement(StringConstants.Get(36145));
            while (reader.IsStartElement())
            {
                settings[reader.Name] = reader.ReadElementString();
            }
            reader.ReadEndElement();
        }
        return settings;
    }

    /// <summary>
    /// Each call makes a new encryptor from the algorithm's current Key and IV and encrypts the
    /// whole UTF-8 text in one final block; DecryptString reverses it with the same settings.
    /// </summary>
    public static byte[] EncryptString(SymmetricAlgorithm algorithm, string text)
    {
        byte[] data = Encoding.UTF8.GetBytes(text);
        return algorithm.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
    }

    public static string DecryptString(SymmetricAlgorithm algorithm, byte[] data)
    {
        byte[] decrypted = algorithm.CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
        return Encoding.UTF8.GetString(decrypted);
    }

    /// <summary>
    /// Looks for a resource under the assembly's simple name plus one suffix, then another, and
    /// returns null if neither exists. The resource must deserialize to an object array whose
    /// second item is a Hashtable. The value of the first trimmed key found that starts with the
    /// type's full name is returned, in Hashtable order.
    /// </summary>
    [Obsolete("BinaryFormatter is obsolete on .net 5")]
    internal static string ReadResourceSetting(Assembly assembly, Type type)
    {
        string result = null;
        string assemblyName = assembly.GetName().Name;
        string resourceName = assemblyName + StringConstants.Get(36152);
        Stream stream = assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
        {
            resourceName = assemblyName + StringConstants.Get(36106);
            stream = assembly.GetManifestResourceStream(resourceName);
        }
        if (stream == null)
            return result;

        IFormatter formatter = new BinaryFormatter();
        object[] content = formatter.Deserialize(stream) as object[];
        if (content != null)
        {
            Hashtable table = content[1] as Hashtable;
            if (table != null)
            {
                foreach (DictionaryEntry entry in table)
                {
                    string key = entry.Key as string;
                    if (key != null)
                    {
                        key = key.Trim();
                        if (key.IndexOf(type.FullName) == 0)
                        {
                            result = entry.Value as string;
                            break;
                        }
                    }
                }
            }
        }
        stream.Close();
        return result;
    }

    /// <summary>
    /// When ThrowOnFileError is false, the exception is rethrown with its stack intact; otherwise
    /// its message and the path are formatted and passed to WriteTrace.
    /// </summary>
    internal static void DeleteFileIfExists(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            if (!ThrowOnFileError)
                throw;

            string message = string.Format(LicenseMessages.DefaultMessage, ex.Message, path);
            WriteTrace(LicenseMessages.DefaultTitle, message);
        }
    }

    /// <summary>
    /// Writes only when the process is not user-interactive, joining title and message with a
    /// configured separator.
    /// </summary>
    internal static void WriteTrace(string title, string message)
    {
        if (!Environment.UserInteractive)
            Trace.WriteLine(title + StringConstants.Get(36116) + message);
    }

    /// <summary>
    /// Prefers the assembly path from the context's ITypeResolutionService. If that service is
    /// absent or gives null, it uses the directory of the type's assembly file, or the application
    /// base directory when type is null.
    /// </summary>
    internal static string ResolveAssemblyDirectory(LicenseContext context, Type type)
    {
        string directory = null;
        if (context != null && type != null)
        {
            ITypeResolutionService resolutionService = (ITypeResolutionService)context.GetService(typeof(ITypeResolutionService));
            if (resolutionService != null)
            {
                directory = resolutionService.GetPathOfAssembly(type.Assembly.GetName());
                directory = Path.GetDirectoryName(directory);
            }
        }
        if (directory == null)
        {
            if (type == null)
                directory = AppDomain.CurrentDomain.BaseDirectory;
            else
                directory = Path.GetDirectoryName(type.Assembly.Location);
        }
        return directory;
    }

    internal static int PassThrough(int value)
    {
        return value;
    }

    /// <summary>
    /// Same reference or both null gives true, and exactly one null gives false; otherwise the
    /// arrays are compared byte by byte, stopping at the first difference.
    /// </summary>
    internal static bool ByteArraysEqual(byte[] first, byte[] second)
    {
        if (first == second)
            return true;
        if (first == null || second == null)
            return false;
        if (first.Length != second.Length)
            return false;
        for (int i = 0; i < first.Length; i++)
        {
            if (first[i] != second[i])
                return false;
        }
        return true;
    }

    /// <summary>
    /// Uses the djb2 step (hash times 33, then XOR with the byte) from a configured seed, wrapping
    /// on overflow in the default unchecked context, then reduces by a configured modulus before
    /// narrowing to ushort.
    /// </summary>
    internal static ushort ComputeUShortHash(byte[] data)
    {
        int hash = IntConstants.Get(35);
        foreach (byte value in data)
        {
            hash = ((hash << 5) + hash) ^ value;
        }
        hash %= IntConstants.Get(10);
        return (ushort)hash;
    }

    /// <summary>
    /// Uses the same djb2 step over UTF-16 chars with no reduction; HashToBucket reduces the
    /// result.
    /// </summary>
    private static int ComputeStringHash(string text)
    {
        int hash = IntConstants.Get(35);
        foreach (char ch in text)
        {
            hash = ((hash << 5) + hash) ^ ch;
        }
        return hash;
    }
}
