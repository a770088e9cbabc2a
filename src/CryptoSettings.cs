/// <summary>
/// How key bytes are written as text: dashed hex or base 32.
/// </summary>
internal enum CryptoSettings
{
    Hex,
    Base32
}
