using System.Text;

/// <summary>
/// The encodings a saved subtitle can be converted to, in the order the options list them.
/// </summary>
internal static class LanguageCatalog
{
    public static EncodingKind[] All()
    {
        return new[]
        {
            EncodingKind.UTF8, EncodingKind.Latin1, EncodingKind.Latin2, EncodingKind.CP1250, EncodingKind.CP1251,
            EncodingKind.CP1252, EncodingKind.CP1253, EncodingKind.CP1254, EncodingKind.CP1255, EncodingKind.CP1256,
            EncodingKind.ShiftJIS, EncodingKind.ISO2022JP
        };
    }
}

internal static class LanguageNames
{
    /// <summary>
    /// The encoding's name as the system gives it, e.g. "Unicode (UTF-8)".
    /// </summary>
    public static string DisplayName(EncodingKind kind)
    {
        return Encoding.GetEncoding((int)kind).EncodingName;
    }
}
