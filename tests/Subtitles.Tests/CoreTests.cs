using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class EpisodeParserTests
{
    [Fact]
    public void ReadsSeasonEpisodeAndTitle()
    {
        var parser = new EpisodeParser("Show.Name.S02E05.720p");
        Assert.Equal(2, parser.GetSeason());
        Assert.Equal(5, parser.GetEpisode());
        Assert.Equal("Show Name", parser.GetTitle());

        var crossed = new EpisodeParser("Other Show 3x07");
        Assert.Equal(3, crossed.GetSeason());
        Assert.Equal(7, crossed.GetEpisode());
        Assert.Equal("Other Show", crossed.GetTitle());
    }

    [Fact]
    public void SameEpisodeNeedsShowMarkerOrEqualNumbersAndTitle()
    {
        var parser = new EpisodeParser("Show.Name.S02E05.720p");
        Assert.True(parser.IsSameEpisode("show.name.s02e05.hdtv", ""));
        Assert.True(parser.IsSameEpisode("", "Show_Name - 2x05"));
        Assert.False(parser.IsSameEpisode("Show.Name.S02E06", "Other.2x05"));
        // A name without a marker accepts every candidate.
        Assert.True(new EpisodeParser("Some Movie 1080p").IsSameEpisode("anything", null));
    }

    [Fact]
    public void DistanceIsTheCloserOfRawAndDottedName()
    {
        var parser = new EpisodeParser("a.b");
        int raw = StringExtensions.EditDistance("a.b6a4be3c9-9f25-4faa-a5cf-d4a07c03c7c7", "a b");
        int dotted = StringExtensions.EditDistance("a b6a4be3c9-9f25-4faa-a5cf-d4a07c03c7c7", "a b");
        Assert.Equal(Math.Min(raw, dotted), parser.GetDistance("a b"));
        Assert.True(parser.GetDistance("a b") < parser.GetDistance("zzz"));
    }
}

public class StringRulesTests
{
    [Fact]
    public void StringExtensionsRules()
    {
        Assert.Equal("a b c", StringExtensions.DotsToSpaces("a.b.c"));
        Assert.Equal(3, StringExtensions.EditDistance("kitten", "sitting"));
        Assert.Equal(4, StringExtensions.EditDistance(null, "abcd"));
        Assert.True(StringExtensions.ContainsIgnoreCase("The Show S01", "show s01"));
        Assert.Equal("ShowName2", StringExtensions.StripNoise("Show.Name - (2)"));
        Assert.Equal(12, ConversionExtensions.ToInt("12"));
        Assert.Equal(0, ConversionExtensions.ToInt("2010-01-02"));
    }

    [Fact]
    public void EncodingNamesResolve()
    {
        EncodingKind kind;
        Assert.True(CodePageResolver.TryGetEncoding("UTF-8", out kind));
        Assert.Equal(EncodingKind.UTF8, kind);
        Assert.True(CodePageResolver.TryGetEncoding("ISO-8859-1", out kind));
        Assert.Equal(EncodingKind.Latin1, kind);
        Assert.True(CodePageResolver.TryGetEncoding("windows-1251", out kind));
        Assert.Equal(EncodingKind.CP1251, kind);
        Assert.True(CodePageResolver.TryGetEncoding("windows-1257", out kind));
        Assert.Equal(EncodingKind.CP1257, kind);
        Assert.True(CodePageResolver.TryGetEncoding("utf-8" + "6a4be3c9-9f25-4faa-a5cf-d4a07c03c7c7", out kind));
        Assert.False(CodePageResolver.TryGetEncoding("klingon", out kind));
        Assert.Equal(EncodingKind.Unknown, kind);
        Assert.False(CodePageResolver.TryGetEncoding(null, out kind));
    }

    [Fact]
    public void LanguageLookups()
    {
        Assert.Equal("fre", Language.GetLanguage("FR").GetSearchCode());
        Assert.Equal("de", Language.GetLanguageByISOCode("ger").GetCode());
        Assert.Null(Language.GetLanguage("xx"));
        Assert.Null(Language.GetLanguageByISOCode("xxx"));
        Assert.Equal(new[] { "es", "en" }, Language.GetLanguages(new[] { "es", "xx", "en" }).Select(l => l.GetCode()));
        Assert.Empty(Language.GetLanguages(null));
    }
}

public class VideoHashTests
{
    private static byte[] Data(int length)
    {
        var data = new byte[length];
        for (int i = 0; i < length; i++)
        {
            data[i] = (byte)(i * 31 + 7);
        }
        return data;
    }

    // The fingerprint by its definition: the length plus every 64-bit word of the first and the
    // last 64 KiB (they overlap in a short file), each window zero-padded to whole words.
    [Theory]
    [InlineData(100, "ee03182d5231103a")]
    [InlineData(300000, "5f9fe02060a553e0")]
    public async System.Threading.Tasks.Task StreamAndFileGiveTheFingerprint(int length, string expected)
    {
        byte[] data = Data(length);
        var fromStream = await SubtitleClient2.ComputeHashAsync(new MemoryStream(data));
        Assert.Equal(expected, fromStream.Item1);
        Assert.Equal(length, fromStream.Item2);

        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, data);
        var fromFile = await SubtitleClient2.ComputeHashAsync(new MediaFile(path));
        Assert.Equal(fromStream, fromFile);
        File.Delete(path);
    }
}

public class ConfigFileTests
{
    [Fact]
    public void ReplaceEntryKeepsOneKeyPerValue()
    {
        var file = new ConfigFile("/videos/movie.mkv");
        var english = new Subtitle("English", "movie.srt", "0", "h1", "en", false, false);
        var french = new Subtitle("French", "movie.fr.srt", "0", "h2", "fr", true, true);
        file.ReplaceEntry(english, "/videos/movie.en.srt");
        file.ReplaceEntry(french, "/videos/movie.en.srt");
        Assert.Equal(new[] { "fr" }, file.GetOrderedKeys());
        Assert.False(file.ContainsItem(english));
        Assert.True(file.ContainsItem(french));

        file.ReplaceEntry(english, "");
        Assert.Equal(new[] { "fr", "en" }, file.GetOrderedKeys());
        Assert.Equal("/videos/movie.en.srt", file.FindFirstValue());
        file.ReplaceEntry(english, "/videos/movie.en.srt");
        Assert.Equal(new[] { "en" }, file.GetOrderedKeys());
        Assert.True(file.HasEntry("en"));
        Assert.True(file.HasEntry(null));
        Assert.Equal("movie.mkv", file.GetFileName());
        Assert.Equal(EntryState.None, file.GetStatus());
    }

    [Fact]
    public void CountsAndKindsOfGroupedSubtitles()
    {
        var file = new ConfigFile("movie.mkv");
        Assert.Equal(0, file.CountItems());
        file.SetGroupedItems(new Dictionary<string, List<Subtitle>>
        {
            { "en", new List<Subtitle> { new Subtitle("English", "a", "0", "1", "en", false, false), new Subtitle("English", "b", "0", "2", "en", false, true) } },
            { "fr", new List<Subtitle> { new Subtitle("French", "c", "0", "3", "fr", false, false) } },
            { "de", null }
        });
        Assert.Equal(3, file.CountItems());
        Assert.Equal(new[] { ItemKind.Approximate, ItemKind.ExactFileMatch }, file.GetDistinctKinds());
    }
}

public class ProtectionTests
{
    [Fact]
    public void PayloadRoundTripAndRefusals()
    {
        byte[] data = Encoding.UTF8.GetBytes("licence payload");
        byte[] sealedData = PayloadProtector.Protect("secret", data);
        Assert.Equal(data, PayloadProtector.Unprotect("secret", sealedData));

        Assert.Null(PayloadProtector.Unprotect("secret", null));
        Assert.Null(PayloadProtector.Unprotect("secret", new byte[] { 0, 1 }));
        var wrongSuite = (byte[])sealedData.Clone();
        wrongSuite[1] = 99;
        Assert.Null(PayloadProtector.Unprotect("secret", wrongSuite));
        var notVersionZero = (byte[])sealedData.Clone();
        notVersionZero[0] = 1;
        Assert.Null(PayloadProtector.Unprotect("secret", notVersionZero));
        // A wrong key or a cut block fails the padding check.
        var cut = sealedData.Take(sealedData.Length - 1).ToArray();
        Assert.Null(PayloadProtector.Unprotect("secret", cut));
    }

    [Fact]
    public void DictionaryAndByteHelpers()
    {
        var values = new Dictionary<string, string> { { "a", "1" }, { "b", "" } };
        Assert.Equal(values, DictionaryExtensions.Deserialize(values.Serialize()));
        Assert.Null(DictionaryExtensions.Deserialize(new byte[0]));

        Assert.Equal("00ff10", new byte[] { 0, 255, 16 }.ToHexString());
        Assert.True(((byte[])null).ContentEquals(null));
        Assert.False(new byte[] { 1 }.ContentEquals(null));
        Assert.False(new byte[] { 1, 2 }.ContentEquals(new byte[] { 1, 3 }));
        Assert.True(new byte[] { 1, 2 }.ContentEquals(new byte[] { 1, 2 }));
        Assert.Equal(new byte[] { 3, 3, 3, 7 }, new byte[] { 2, 1, 0, 6 }.XorWithKey(new byte[] { 1, 2, 3 }));
    }
}

public class FileTests
{
    // The logger keeps its file open and has no close of its own.
    private static void Log(string path, Action<FileLogger> write)
    {
        FileLogger logger = FileLogger.CreateForFile(path);
        write(logger);
        ((Stream)typeof(FileLogger).GetField("fileStream", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(logger)).Dispose();
    }

    private static string Read(string path)
    {
        return File.ReadAllText(path);
    }

    [Fact]
    public void FileLoggerWritesToAnExistingFileOnly()
    {
        string path = Path.GetTempFileName();
        Log(path, logger => logger.LogInfo("found {0}", 3));
        Assert.Contains("[Information] found 3", Read(path));
        Log(path, logger => ((IClientObserver)logger).OnError("bad {0}", new object[] { Encoding.UTF8.GetBytes("reply") }));
        Assert.Contains("[Warning] bad reply", Read(path));

        string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        FileLogger.CreateForFile(missing).LogInfo("nothing");
        Assert.False(File.Exists(missing));
    }

    [Fact]
    public void PosixFileSystemEntriesChecksAndAttributes()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        string file = Path.Combine(folder, "a.txt");
        var fs = new PosixFileSystem();
        Assert.True(fs.TryWriteAllBytes(file, new byte[] { 1 }));
        Assert.Equal(2, fs.ListEntries(folder).Length);
        Assert.Empty(fs.ListEntries(Path.Combine(folder, "none")));
        Assert.True(fs.IsFile(file));
        Assert.False(fs.IsFile(Path.Combine(folder, "sub")));
        Assert.True(fs.IsDirectory(Path.Combine(folder, "sub")));
        Assert.False(fs.IsDirectory(Path.Combine(folder, "none")));
        Assert.True(fs.TrySetExtendedAttribute(file, "user.subtitles", "checked"));
        Assert.Equal("checked", fs.GetExtendedAttribute(file, "user.subtitles"));
        Assert.Null(fs.GetExtendedAttribute(file, "user.none"));
        Directory.Delete(folder, true);
    }
}

public class MeasureTests
{
    [Fact]
    public void PercentageAndLimits()
    {
        var price = new Measure();
        price.SetMaximum(200);
        price.SetMinimum(25);
        Assert.Equal(12.5, price.GetPercentage());
        price.ExplicitPercentage = 40;
        Assert.Equal(40, price.GetPercentage());
        Assert.Throws<ArgumentException>(() => price.SetMinimum(200));
        Assert.Throws<ArgumentException>(() => price.SetMaximum(10));
        Assert.Equal(0, new Measure().GetPercentage());
        Assert.Equal("Operations/s", new Measure().GetUnit());
    }

    [Fact]
    public void FormatValueByUnit()
    {
        Assert.Equal(1.5.ToString("F2") + " Op/s", Measure.FormatValue(1.5, "Operations/s"));
        Assert.Equal(2.0.ToString("F2") + " S/s", Measure.FormatValue(2, "Subtitles/s"));
        Assert.Equal(2.0.ToString("F2") + " EUR/s", Measure.FormatValue(2, "EUR"));
    }
}

public class StringCacheTests
{
    [Fact]
    public void InsertReplaceAndGrowth()
    {
        var cache = new StringResolver.StringCache();
        cache.Insert(5, "five");
        cache.Insert(21, "twenty-one"); // same home slot as 5 in 16 slots
        cache.Insert(5, "FIVE");
        Assert.Equal(2, cache.GetCount());
        Assert.Equal("FIVE", cache.Find(5));
        Assert.Equal("twenty-one", cache.Find(21));
        Assert.Null(cache.Find(37));

        for (int i = 100; i < 120; i++)
        {
            cache.Insert(i, i.ToString());
        }
        Assert.Equal(22, cache.GetCount());
        for (int i = 100; i < 120; i++)
        {
            Assert.Equal(i.ToString(), cache.Find(i));
        }
        Assert.Equal("twenty-one", cache.Find(21));
    }
}
