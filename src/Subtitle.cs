/// <summary>
/// One subtitle a search found: its file's name and hash, its language and flags.
/// </summary>
public sealed class Subtitle
{
    private readonly string languageName;
    private readonly string fileName;
    private readonly string source;
    private readonly string hash;
    private readonly string language;
    private readonly bool hearingImpaired;
    private bool matchedById;

    public Subtitle(string languageName, string fileName, string source, string hash, string language, bool hearingImpaired, bool matchedById)
    {
        this.languageName = languageName;
        this.fileName = fileName;
        this.source = source;
        this.hash = hash;
        this.language = language;
        this.hearingImpaired = hearingImpaired;
        this.matchedById = matchedById;
    }

    public string GetFileName()
    {
        return fileName;
    }

    /// <summary>
    /// The hash the service knows the subtitle file by; the download asks for it.
    /// </summary>
    public string GetHash()
    {
        return hash;
    }

    /// <summary>
    /// The two-letter code of the subtitle's language.
    /// </summary>
    public string GetLanguage()
    {
        return language;
    }

    public bool IsHearingImpaired()
    {
        return hearingImpaired;
    }

    public bool IsExactFileMatch()
    {
        return matchedById;
    }

    public void SetMatchedById(bool value)
    {
        matchedById = value;
    }

    /// <summary>
    /// A request keeps one chosen subtitle per language, so the language is the key.
    /// </summary>
    public string GetKey()
    {
        return language;
    }

    public ItemKind GetKind()
    {
        return IsExactFileMatch() ? ItemKind.ExactFileMatch : ItemKind.Approximate;
    }

    public override string ToString()
    {
        return string.Format("{0} [{1} {2}] {3}", fileName, language, languageName, source);
    }
}
