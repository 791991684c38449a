using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// A subtitle language: its two-letter ISO 639-1 code and the ISO 639-2 code the search service
/// uses.
/// </summary>
public sealed class Language
{
    private static readonly Language[] All =
    {
        new Language("en", "eng"), new Language("fr", "fre"), new Language("de", "ger"),
        new Language("es", "spa"), new Language("it", "ita"), new Language("pt", "por"),
        new Language("nl", "dut"), new Language("sv", "swe"), new Language("da", "dan"),
        new Language("no", "nor"), new Language("fi", "fin"), new Language("is", "ice"),
        new Language("pl", "pol"), new Language("cs", "cze"), new Language("sk", "slo"),
        new Language("hu", "hun"), new Language("ro", "rum"), new Language("bg", "bul"),
        new Language("ru", "rus"), new Language("uk", "ukr"), new Language("el", "gre"),
        new Language("tr", "tur"), new Language("ar", "ara"), new Language("he", "heb"),
        new Language("fa", "per"), new Language("hi", "hin"), new Language("zh", "chi"),
        new Language("ja", "jpn"), new Language("ko", "kor"), new Language("th", "tha"),
        new Language("vi", "vie"), new Language("id", "ind"), new Language("ms", "may"),
        new Language("hr", "hrv"), new Language("sr", "srp"), new Language("sl", "slv"),
        new Language("bs", "bos"), new Language("mk", "mac"), new Language("sq", "alb"),
        new Language("et", "est"), new Language("lv", "lav"), new Language("lt", "lit"),
        new Language("ca", "cat"), new Language("eu", "baq"), new Language("gl", "glg")
    };

    private readonly string code;
    private readonly string searchCode;

    private Language(string code, string searchCode)
    {
        this.code = code;
        this.searchCode = searchCode;
    }

    public string GetCode()
    {
        return code;
    }

    public string GetSearchCode()
    {
        return searchCode;
    }

    public static Language[] GetAllLanguages()
    {
        return (Language[])All.Clone();
    }

    /// <summary>
    /// By two-letter code, ignoring case; null when the code is unknown.
    /// </summary>
    public static Language GetLanguage(string code)
    {
        return Array.Find(All, l => string.Equals(l.code, code, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// By ISO 639-2 code, ignoring case; null when the code is unknown.
    /// </summary>
    public static Language GetLanguageByISOCode(string isoCode)
    {
        return Array.Find(All, l => string.Equals(l.searchCode, isoCode, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The known languages among the codes, in their order; unknown codes are left out.
    /// </summary>
    public static Language[] GetLanguages(string[] codes)
    {
        var languages = new List<Language>();
        if (codes != null)
        {
            foreach (string code in codes)
            {
                Language language = GetLanguage(code);
                if (language != null)
                {
                    languages.Add(language);
                }
            }
        }
        return languages.ToArray();
    }

    /// <summary>
    /// The language of the user's interface culture, when it is a known one.
    /// </summary>
    public static Language[] GetDefaultLanguages()
    {
        return GetLanguages(new[] { CultureInfo.CurrentUICulture.TwoLetterISOLanguageName });
    }
}
