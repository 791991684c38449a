// STAND-IN: a small local server in place of the subtitle search service, whose address the
// program hides. It reads the JSON body ApiClient writes ({"params": {"text": method, "text_0":
// first parameter, ...}}, see BuildPayload) and answers in the XML shape ApiClient.ParseResponse
// reads. It answers LogIn, SearchSubtitles and DownloadSubtitles from a folder of videos and
// their subtitles: "Name.mkv" beside "Name.eng.srt", "Name.fre.hi.srt" and so on (the part before
// ".srt" is the ISO 639-2 language code, ".hi" marks hearing-impaired). A video file in the folder
// lets a subtitle match by the video's hash and size.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml.Linq;

public sealed class SubtitleServer : IDisposable
{
    private static readonly string[] VideoExtensions = { ".avi", ".mkv", ".mp4", ".m4v", ".mov", ".wmv", ".mpg" };
    private static readonly Regex EpisodePattern = new Regex(@"^(.*?)[ ._-]*S(\d{1,2})E(\d{1,2})", RegexOptions.IgnoreCase);
    private readonly string folder;
    private readonly HttpListener listener = new HttpListener();
    private readonly HashSet<string> tokens = new HashSet<string>();

    public SubtitleServer(string folder, int port)
    {
        this.folder = folder;
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Uri = new Uri("http://127.0.0.1:" + port + "/");
        listener.Prefixes.Add(Uri.ToString());
    }

    public Uri Uri { get; }

    public static void Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.WriteLine("usage: SubtitleService <folder> [port]");
            return;
        }
        using (var server = new SubtitleServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 0))
        {
            server.Start();
            Console.WriteLine("Serving {0} at {1}; Enter stops.", args[0], server.Uri);
            Console.ReadLine();
        }
    }

    public void Start()
    {
        listener.Start();
        listener.BeginGetContext(OnRequest, null);
    }

    public void Dispose()
    {
        listener.Close();
    }

    private void OnRequest(IAsyncResult result)
    {
        HttpListenerContext context;
        try
        {
            context = listener.EndGetContext(result);
            listener.BeginGetContext(OnRequest, null);
        }
        catch (Exception)
        {
            return;
        }
        int status = 200;
        string reply;
        try
        {
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            var call = (IDictionary<string, object>)((IDictionary<string, object>)new JavaScriptSerializer().DeserializeObject(body))["params"];
            var args = Enumerable.Range(0, call.Count - 1).Select(i => call["text_" + i]).ToList();
            reply = Reply(Answer((string)call["text"], args));
        }
        catch (Exception e)
        {
            status = 400;
            reply = e.Message;
        }
        byte[] bytes = Encoding.UTF8.GetBytes(reply);
        context.Response.StatusCode = status;
        context.Response.ContentType = "text/xml; charset=utf-8";
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    private object Answer(string method, List<object> args)
    {
        switch (method)
        {
            case "LogIn":
                string token = Guid.NewGuid().ToString("N");
                lock (tokens)
                {
                    tokens.Add(token);
                }
                return new Dictionary<string, object> { { "token", token }, { "status", "200 OK" } };
            case "SearchSubtitles":
                CheckToken(args);
                var found = new List<object>();
                foreach (IDictionary<string, object> query in ((IEnumerable)args[1]).Cast<IDictionary<string, object>>())
                {
                    found.AddRange(Search(query).Select(Entry));
                }
                return new Dictionary<string, object> { { "data", found.ToArray() }, { "status", "200 OK" } };
            case "DownloadSubtitles":
                CheckToken(args);
                var files = new List<object>();
                foreach (string hash in ((IEnumerable)args[1]).Cast<string>())
                {
                    string path = Subtitles().FirstOrDefault(p => Md5(p) == hash);
                    if (path != null)
                    {
                        files.Add(new Dictionary<string, object> { { "SubHash", hash }, { "data", Convert.ToBase64String(File.ReadAllBytes(path)) } });
                    }
                }
                return new Dictionary<string, object> { { "data", files.ToArray() }, { "status", "200 OK" } };
            default:
                throw new InvalidOperationException("Unknown method " + method);
        }
    }

    private void CheckToken(List<object> args)
    {
        lock (tokens)
        {
            if (args.Count < 2 || !tokens.Contains(args[0] as string ?? string.Empty))
            {
                throw new InvalidOperationException("Not logged in");
            }
        }
    }

    private IEnumerable<string> Subtitles()
    {
        return Directory.GetFiles(folder, "*.srt").OrderBy(p => p, StringComparer.Ordinal);
    }

    /// <summary>
    /// The subtitles in the asked languages that match the video's hash and size, the query text,
    /// or the title, season and episode, whichever the query holds.
    /// </summary>
    private IEnumerable<string> Search(IDictionary<string, object> query)
    {
        string[] languages = (Get(query, "sublanguageid") ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        string hash = Get(query, "moviehash");
        string size = Get(query, "moviebytesize");
        string text = Get(query, "query");
        foreach (string path in Subtitles())
        {
            string release = Release(path, out string language, out _);
            if (languages.Length > 0 && !languages.Contains(language, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }
            bool match;
            if (hash != null)
            {
                string video = VideoExtensions.Select(e => Path.Combine(folder, release + e)).FirstOrDefault(File.Exists);
                match = video != null && VideoHash(video) == hash && new FileInfo(video).Length.ToString() == size;
            }
            else if (text != null)
            {
                match = Words(release).StartsWith(Words(text), StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                Match episode = EpisodePattern.Match(release);
                match = episode.Success && Words(episode.Groups[1].Value).Equals(Words(Get(query, "title") ?? string.Empty), StringComparison.OrdinalIgnoreCase)
                    && int.Parse(episode.Groups[2].Value) == Convert.ToInt32(query["season"]) && int.Parse(episode.Groups[3].Value) == Convert.ToInt32(query["episode"]);
            }
            if (match)
            {
                yield return path;
            }
        }
    }

    private static string Get(IDictionary<string, object> query, string key)
    {
        return query.TryGetValue(key, out object value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
    }

    private static string Words(string text)
    {
        return Regex.Replace(text, @"[\s._-]+", " ").Trim();
    }

    /// <summary>
    /// "Name.fre.hi.srt" gives "Name", language "fre" and hearing impaired.
    /// </summary>
    private static string Release(string path, out string language, out bool hearingImpaired)
    {
        string name = Path.GetFileNameWithoutExtension(path);
        hearingImpaired = name.EndsWith(".hi", StringComparison.OrdinalIgnoreCase);
        if (hearingImpaired)
        {
            name = name.Substring(0, name.Length - 3);
        }
        language = Path.GetExtension(name).TrimStart('.');
        return Path.GetFileNameWithoutExtension(name);
    }

    private Dictionary<string, object> Entry(string path)
    {
        Release(path, out string language, out bool hearingImpaired);
        byte[] data = File.ReadAllBytes(path);
        string encoding = "UTF-8";
        try
        {
            new UTF8Encoding(false, true).GetString(data);
        }
        catch (ArgumentException)
        {
            encoding = "windows-1252";
        }
        CultureInfo culture = CultureInfo.GetCultures(CultureTypes.NeutralCultures).FirstOrDefault(c => c.ThreeLetterISOLanguageName == language);
        return new Dictionary<string, object>
        {
            { "SubBad", "0" },
            { "SubHash", Md5(path) },
            { "SubFormat", Path.GetFileName(path) },
            { "LanguageName", culture != null ? culture.EnglishName : language },
            { "SubLanguageID", language },
            { "SubEncoding", encoding },
            { "SubAddDate", File.GetLastWriteTimeUtc(path).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) },
            { "SubHearingImpaired", hearingImpaired ? "1" : "0" }
        };
    }

    private static string Md5(string path)
    {
        using (var md5 = MD5.Create())
        {
            return string.Concat(md5.ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2")));
        }
    }

    /// <summary>
    /// The video fingerprint: the length plus the 64-bit words of the first and last 64 KiB.
    /// </summary>
    private static string VideoHash(string path)
    {
        byte[] data = File.ReadAllBytes(path);
        ulong hash = (ulong)data.Length;
        foreach (int start in new[] { 0, Math.Max(0, data.Length - 65536) })
        {
            var window = new byte[65536 + 8];
            int count = Math.Min(65536, data.Length - start);
            Array.Copy(data, start, window, 0, count);
            for (int i = 0; i < count; i += 8)
            {
                hash += BitConverter.ToUInt64(window, i);
            }
        }
        return hash.ToString("x16");
    }

    private static string Reply(object value)
    {
        return new XElement("resp", new XElement("detection", new XElement("result", Type(value)))).ToString(SaveOptions.DisableFormatting);
    }

    private static XElement Type(object value)
    {
        XElement inner;
        switch (value)
        {
            case int number:
                inner = new XElement("number", number);
                break;
            case bool flag:
                inner = new XElement("boolean", flag ? "1" : "0");
                break;
            case double real:
                inner = new XElement("double", real.ToString(CultureInfo.InvariantCulture));
                break;
            case string text:
                inner = new XElement("string", text);
                break;
            case IDictionary<string, object> members:
                inner = new XElement("struct", members.Select(m => new XElement("member", new XElement("name", m.Key), Type(m.Value))));
                break;
            default:
                inner = new XElement("array", new XElement("item", ((IEnumerable)value).Cast<object>().Select(Type)));
                break;
        }
        return new XElement("type", inner);
    }
}
