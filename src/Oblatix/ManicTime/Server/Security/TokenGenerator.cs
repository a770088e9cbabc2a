using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Makes random secrets and tokens.
/// </summary>
public class TokenGenerator
{
    public string Generate() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
}
