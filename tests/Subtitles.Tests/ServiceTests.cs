using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

public class ServiceTests
{
    private static string DataFolder
    {
        get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Service"); }
    }

    private sealed class Observer : IClientObserver
    {
        public readonly List<string> Errors = new List<string>();
        public void LogInfo(string format, object[] args) { }
        public void OnDebug(string format, object[] args) { }
        public void OnError(string format, object[] args) { Errors.Add(format); }
        public void OnRequestFailed(string format, object[] args) { Errors.Add(string.Format(format, args)); }
    }

    [Fact]
    public async Task SearchByVideoHashFindsBothLanguagesAndDownloads()
    {
        using (var server = new SubtitleServer(DataFolder, 0))
        {
            server.Start();
            var client = new ApiClient(server.Uri);
            object[] login = await client.FetchAsync("LogIn", new object[] { "", "", "en", "tests" });
            string token = (string)((IDictionary<string, object>)login[0])["token"];

            var hash = await SubtitleClient2.ComputeHashAsync(new MediaFile(Path.Combine(DataFolder, "Show.Name.S01E02.mkv")));
            var query = new Dictionary<string, object>
            {
                { "moviehash", hash.Item1 },
                { "moviebytesize", Convert.ToString(hash.Item2) },
                { "sublanguageid", Language.GetLanguage("en").GetSearchCode() + "," + Language.GetLanguage("fr").GetSearchCode() }
            };
            object[] reply = await client.FetchAsync("SearchSubtitles", new object[] { token, new object[] { query } });
            var found = ((object[])((IDictionary<string, object>)reply[0])["data"]).Cast<IDictionary<string, object>>().ToList();

            Assert.Equal(2, found.Count);
            Assert.Equal(new[] { "en", "fr" }, found.Select(f => Language.GetLanguageByISOCode((string)f["SubLanguageID"]).GetCode()));
            Assert.Equal(new[] { "Show.Name.S01E02.eng.srt", "Show.Name.S01E02.fre.hi.srt" }, found.Select(f => (string)f["SubFormat"]));
            Assert.Equal(new[] { "0", "1" }, found.Select(f => (string)f["SubHearingImpaired"]));
            Assert.All(found, f => Assert.Equal("UTF-8", f["SubEncoding"]));
            Assert.True(new EpisodeParser("Show.Name.S01E02").IsSameEpisode((string)found[1]["SubEncoding"], (string)found[1]["SubFormat"]));

            var byName = new Dictionary<string, object> { { "query", "Other Film" }, { "sublanguageid", "eng" } };
            reply = await client.FetchAsync("SearchSubtitles", new object[] { token, new object[] { byName } });
            var named = (object[])((IDictionary<string, object>)reply[0])["data"];
            Assert.Equal("Other.Film.2010.eng.srt", ((IDictionary<string, object>)named.Single())["SubFormat"]);

            reply = await client.FetchAsync("DownloadSubtitles", new object[] { token, new object[] { found[0]["SubHash"] } });
            var file = (IDictionary<string, object>)((object[])((IDictionary<string, object>)reply[0])["data"]).Single();
            Assert.Equal(File.ReadAllBytes(Path.Combine(DataFolder, "Show.Name.S01E02.eng.srt")), Convert.FromBase64String((string)file["data"]));
        }
    }

    [Fact]
    public async Task NonSuccessStatusWithAndWithoutObserver()
    {
        using (var server = new SubtitleServer(DataFolder, 0))
        {
            server.Start();
            var client = new ApiClient(server.Uri);
            // Without an observer the error body is still parsed; it is no XML, so null comes back.
            Assert.Null(await client.FetchAsync("SearchSubtitles", new object[] { "no token", new object[0] }));

            var observer = new Observer();
            client.SetObserver(observer);
            Assert.Null(await client.FetchAsync("NoSuchMethod"));
            Assert.Contains(observer.Errors, e => e.Contains("400") && e.Contains("Unknown method NoSuchMethod"));
        }
    }

    [Fact]
    public void PayloadIsJsonWhateverTheCulture()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            byte[] body = new ApiClient(new Uri("http://127.0.0.1/")).BuildPayload("Search", new object[]
            {
                5000000000L, 1.5, new object[] { "a\"b", 2 }, new Dictionary<string, object> { { "k", true }, { "none", new object[0] } }
            });
            var call = (IDictionary<string, object>)((IDictionary<string, object>)new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(body)))["params"];
            Assert.Equal("Search", call["text"]);
            Assert.Equal(5000000000L, call["text_0"]);
            Assert.Equal(1.5m, call["text_1"]);
            Assert.Equal(new object[] { "a\"b", 2 }, call["text_2"]);
            Assert.Equal(true, ((IDictionary<string, object>)call["text_3"])["k"]);
            Assert.Empty((object[])((IDictionary<string, object>)call["text_3"])["none"]);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void RepliesThatCannotBeRead()
    {
        var observer = new Observer();
        var client = new ApiClient(new Uri("http://127.0.0.1/"));
        client.SetObserver(observer);
        Assert.Null(client.ParseResponse("Service unavailable"));
        Assert.Single(observer.Errors);
        Assert.Null(client.ParseResponse("<other/>"));

        object[] values = client.ParseResponse("<resp><detection><result><type><array><item><type><number>7</number></type><type><boolean>T</boolean></type></item></array></type></result></detection></resp>");
        Assert.Equal(new object[] { 7, true }, (object[])values[0]);
        // An unknown value type stops the whole parse.
        Assert.ThrowsAny<Exception>(() => client.ParseResponse("<resp><detection><result><type><date>2010</date></type></result></detection></resp>"));
    }
}
