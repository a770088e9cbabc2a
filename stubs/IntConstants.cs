// Stand-in for the encrypted number table, which is not part of this source. It decodes nothing:
// each id gives a number made from the id alone, the same on every call.
internal static class IntConstants
{
    public static int Get(int id) => 1000 + id;

    public static int ymi(int id) => 10 + id;
}
