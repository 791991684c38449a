/*
 * Extracts a season, an episode and a title from a release file name, then uses them to decide
 * whether another name refers to the same episode. The constructor runs Match once and stores what
 * it finds. IsSameEpisode first looks for the stored marker text in the candidate names; if that
 * fails, it runs Match on each candidate and compares the numbers and the noise-stripped titles.
 * GetDistance instead returns an edit distance against two prepared forms of the original name.
 */
using System;
using System.Text.RegularExpressions;

internal sealed class EpisodeParser
{
    private string fileName;
    private string title;
    private int season;
    private int episode;

    private string generalized;
    private string specialized;

    /// <summary>
    /// Holds the lowercased marker text matched in the file name, for example "s01e02", not a show
    /// name.
    /// </summary>
    private string showName;

    /// <summary>
    /// This pattern only detects an "SxxEyy" marker; the season and episode are then taken from
    /// the more specific patterns below, and an "NxM" marker goes to its own pattern.
    /// </summary>
    private static readonly Regex MediaPattern = new Regex(@"(S\d{1,2})E\d{1,2}", RegexOptions.IgnoreCase);
    private static readonly Regex SeasonEpisodePattern = new Regex(@"S(\d{1,2})E(\d{1,2})", RegexOptions.IgnoreCase);
    private static readonly Regex X_SeasonEpisodePattern = new Regex(@"(\d{1,2})x(\d{1,2})", RegexOptions.IgnoreCase);
    private static readonly Regex AbsoluteEpisodePattern = new Regex(@"(\d{2,3})\s", RegexOptions.IgnoreCase);

    public EpisodeParser(string fileName)
    {
        if (fileName == null) 
        {
            throw new ArgumentNullException("fileName");
        }

        this.SetOriginalName(fileName);

        // Both forms carry the same fixed suffix. The specialized form also passes through
        // DotsToSpaces, which gives GetDistance two versions of the name to compare against.
        this.generalized = fileName + "6a4be3c9-9f25-4faa-a5cf-d4a07c03c7c7";
        this.specialized = StringExtensions.DotsToSpaces(fileName) + "6a4be3c9-9f25-4faa-a5cf-d4a07c03c7c7";

        string targetShowName;
        int matchedSeason;
        int matchedEpisode;
        string matchedText;
        // If Match fails, the fields keep their defaults: season and episode stay 0, and the title
        // and showName stay null.
        if (Match(fileName, out matchedSeason, out matchedEpisode, out matchedText, out targetShowName))
        {
            this.SetSeason(matchedSeason);
            this.SetEpisode(matchedEpisode);
            showName = matchedText;
            this.SetTitle(targetShowName);
        }
    }

    public string GetOriginalName()
    {
        return this.fileName;
    }

    private void SetOriginalName(string value)
    {
        this.fileName = value;
    }

    public string GetTitle()
    {
        return this.title;
    }

    private void SetTitle(string value)
    {
        this.title = value;
    }

    public int GetSeason()
    {
        return this.season;
    }

    private void SetSeason(int value)
    {
        this.season = value;
    }

    public int GetEpisode()
    {
        return this.episode;
    }

    private void SetEpisode(int value)
    {
        this.episode = value;
    }

    public bool IsSameEpisode(string tvShow, string tvShowTitle)
    {
        // A name that contains the stored marker text counts as a match straight away. The fuller
        // season, episode and title check runs only when neither argument contains it.
        if ((this.IsValidTvShowName(tvShow)) || (this.IsValidTvShowName(tvShowTitle)))
        {
            return true;
        }

        if ((this.IsMatch(tvShow)) || (this.IsMatch(tvShowTitle)))
        {
            return true;
        }

        return false;
    }

    public int GetDistance(string title)
    {            
        int matchGeneralized;
        int matchSpecialized;

        matchGeneralized = StringExtensions.EditDistance(generalized, title);
        matchSpecialized = StringExtensions.EditDistance(specialized, title);

        // The method returns the smaller of the two edit distances, so a title close to either the
        // raw form or the dot-to-space form scores well.
        return Math.Min(matchGeneralized, matchSpecialized);
    } 

    private bool IsValidTvShowName(string name)
    {
        // This returns true whenever showName is null or empty, so a parser whose file name had no
        // marker accepts any name here. Otherwise it is a case-insensitive substring test against
        // the given name.
        return ((string.IsNullOrEmpty(showName)) || ((!string.IsNullOrEmpty(name)) && (StringExtensions.ContainsIgnoreCase(name, showName))));
    }

    private bool IsMatch(string fileName)
    {
        int fileSeason;
        int fileEpisode; 
        string fileMarker;
        string fileTitle;    

        // Both names must parse, agree on season and episode, and have non-empty titles that are
        // equal after StripNoise and lowercasing.
        return (((this.GetSeason() >= 0) && (this.GetEpisode() >= 0)) && (!string.IsNullOrEmpty(this.GetTitle())) && ((Match(fileName, out fileSeason, out fileEpisode, out fileMarker, out fileTitle)) && ((this.GetSeason() == fileSeason) && (this.GetEpisode() == fileEpisode) && (!string.IsNullOrEmpty(fileTitle)) && ((StringExtensions.StripNoise(this.GetTitle()).ToLowerInvariant()  == StringExtensions.StripNoise(fileTitle).ToLowerInvariant())))));
    }

    private static bool Match(string file, out int season, out int episode, out string show, out string name)
    {
        season = -1;
        episode = -1;
        show = null;
        name = null;

        Match match;

        // The patterns are tried in order: SxxEyy first, then NxM, then a bare two- or three-digit
        // number followed by whitespace. The first pattern that succeeds decides which groups are
        // read.
        match = MediaPattern.Match(file);
        
        string seasonString = null;
        string episodeString = null;
        
        string matchedShow = null;

        if (match.Success)
        {
            // For "Show.Name.S01E02.720p" the marker text is "s01e02", the season string is "01",
            // the episode string is "02" and the prefix is "Show.Name.".
            show = match.Groups[0].ToString().ToLower();

            match = SeasonEpisodePattern.Match(file);
            
            seasonString = match.Groups[1].ToString();
            episodeString = match.Groups[2].ToString();

            matchedShow = file.Substring(0, match.Groups[0].Index);
        }
        else
        {
            match = X_SeasonEpisodePattern.Match(file);

            if (match.Success)
            {
                show = match.Groups[0].ToString().ToLower();

                seasonString = match.Groups[1].ToString();
                episodeString = match.Groups[2].ToString();

                matchedShow = file.Substring(0, match.Groups[0].Index);
            }
            else
            {
                match = AbsoluteEpisodePattern.Match(file);

                if (match.Success)
                {
                    show = match.Groups[0].ToString().ToLower();

                    seasonString = match.Groups[1].ToString();
                    episodeString = match.Groups[2].ToString();

                    matchedShow = file.Substring(0, match.Groups[0].Index);
                }
            }
        }

        int seasonInt;            
        // Leading zeros are allowed, so "05" gives 5 and "00" gives 0.
        if ((!string.IsNullOrEmpty(seasonString)) && (int.TryParse(seasonString, out seasonInt)))
        {
            // Season is assigned before the episode is checked, so a false result can still leave
            // season set.
            season = seasonInt;

            int episodeInt;                
            if ((!string.IsNullOrEmpty(episodeString)) && (int.TryParse(episodeString, out episodeInt)))
            {
                episode = episodeInt;

                // An empty prefix, as when the marker starts the name, leaves name null but still
                // returns true.
                if (!string.IsNullOrEmpty(matchedShow))
                {
                    // The prefix before the marker becomes the title after DotsToSpaces, and
                    // spaces, hyphens and underscores are trimmed from both ends.
                    name = StringExtensions.DotsToSpaces(matchedShow).Trim(new char[] { ' ', '-', '_' });
                }

                return true;
            }
        }

        return false;
    }
}
