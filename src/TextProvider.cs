/// <summary>
/// Returns a single string fetched from StringConstants by a fixed numeric id.
/// </summary>
internal class TextProvider
{
    public string GetText() => StringConstants.Get(34780);
}
