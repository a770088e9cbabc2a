/*
 * Hashes a license key by encoding it as UTF-8, computing an MD5 digest with one shared static
 * instance, and returning that digest as Base64.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Licensing;

public static class LicenseKeyHashGenerator
{
    
    public static string GenerateHash(string licenseKey)
    {
        var bytes = Encoding.UTF8.GetBytes(licenseKey);
        var hash = HashAlgorithm.ComputeHash(bytes);
        return Convert.ToBase64String(hash);
    }
    
    
    #region Private
    
    private static readonly HashAlgorithm HashAlgorithm = MD5.Create();
    
    #endregion
}
