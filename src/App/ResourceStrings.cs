/// <summary>
/// The screens' lookup of the program's hidden strings: the same table StringResolver reads.
/// </summary>
internal static class ResourceStrings
{
    public static string Get(int id)
    {
        return StringResolver.Resolve(id);
    }
}
