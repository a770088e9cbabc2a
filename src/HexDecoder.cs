/*
 * Turns a string into bytes with one byte per character, each byte being that character's position
 * in a fixed character table, rather than packing pairs of hex digits.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class HexDecoder
{
    private static readonly Dictionary<char, byte> CharValues;

    static HexDecoder()
    {
        // The first table character decodes to 0, the second to 1, and so on.
        CharValues = "0246813579ACEFGIHKMJLONQPSRUTWVZY".Select((character, index) => new { Char = character, Value = (byte)index }).ToDictionary(entry => entry.Char, entry => entry.Value);
    }

    public static byte[] HexStringToBytes(string text)
    {
        if (text == null)
        {
            return null;
        }
        byte[] bytes = new byte[text.Length];
        for (int index = 0; index < bytes.Length; index++)
        {
            bytes[index] = DecodeChar(text[index]);
        }
        return bytes;
    }

    private static byte DecodeChar(char character)
    {
        // Upper-casing lets lower-case letters match; any character outside the table throws.
        if (!CharValues.TryGetValue(char.ToUpper(character), out byte value))
        {
            throw new ArgumentException($"The input character {character} is not valid in a base-32 string", "c");
        }
        return value;
    }
}
