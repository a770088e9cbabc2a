/*
 * Holds a license key either as the no-key marker or as a prefix and suffix pair, and converts it
 * to and from its stored string. Parse reads the stored text and Format writes it back with the
 * same colon separator. A key token with a missing or empty part formats to an empty string, which
 * Parse maps to null.
 */
using System;

internal record LicenseToken( LicenseKind Kind, string? Prefix, string? Suffix )
{
    /// <summary>
    /// The initializers trim the positional values, so " ab : cd " yields "ab" and "cd".
    /// </summary>
    public string? Prefix { get; } = Prefix?.Trim();
    
    public string? Suffix { get; } = Suffix?.Trim();
    
    
    public static LicenseToken Create( string prefix, string suffix )
        => new( LicenseKind.KeyValueLicenseKey, prefix, suffix );
    
    public string Format()
    {
        if ( Kind == LicenseKind.NoLicenseKey ) return NoLicenseKeyValue;
        
        if ( ( Kind == LicenseKind.KeyValueLicenseKey )
            && ( !string.IsNullOrEmpty( Prefix ) ) && ( !string.IsNullOrEmpty( Suffix ) ) )
        {
            // Joins with ':', which parsing splits on.
            return $"{ Prefix }:{ Suffix }";
        }
        
        return string.Empty;
    }
    
    
    // NoLicenseKey
    
    public static readonly LicenseToken Empty = new( LicenseKind.NoLicenseKey, null, null );
    
    
    public static LicenseToken? Parse( string? jsonString )
    {
        // No need to deserialize empty string
        if ( string.IsNullOrWhiteSpace( jsonString ) ) return null;

        // Only an exact match counts: the text with a space after the colon splits into two parts
        // and becomes a key token instead.
        if ( jsonString == NoLicenseKeyValue ) return new LicenseToken( LicenseKind.NoLicenseKey, null, null );


        var splittedData = jsonString.Split( ":", StringSplitOptions.None );
        // Only the first two parts are kept, so "a:b:c" yields prefix "a" and suffix "b".
        if ( splittedData.Length < 2 ) return null;
        
        return new LicenseToken( LicenseKind.KeyValueLicenseKey, splittedData[ 0 ], splittedData[ 1 ] );
    }
    
    
    #region Private
    private const string NoLicenseKeyValue = "{\"NoLicenseKey\":true}";

    #endregion
}
