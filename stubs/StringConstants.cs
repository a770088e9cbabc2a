// Stand-in for the encrypted string table, which is not part of this source. It decodes nothing:
// each id gives a text made from the id alone, the same on every call.
internal static class StringConstants
{
    public static string Get(int id) => "S" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
