/// <summary>
/// One character of a decoding table and the value it stands for.
/// </summary>
internal readonly record struct CharByteEntry<TChar, TValue>(TChar Char, TValue Value);
