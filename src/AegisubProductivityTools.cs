/*
 * Talks to a remote subtitle service: it uploads a subtitle, searches for subtitles that match a
 * stream, and fetches a release by hash, with a file-not-found exception type alongside. Each
 * public operation puts its request parameters in a string dictionary and passes it to
 * PerformRequest. PerformRequest encodes the parameters with GetData and signs the same parameters
 * for the authorization header. A signer must be set through SetSigner before any request, and
 * SetLanguages before SearchSubtitles. The logger is optional.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using SubtitlesIO;

#pragma warning disable 1591

/// <summary>
/// Keeps the path that could not be found next to the file name held by the base exception; the
/// base message is empty because Message builds its own text.
/// </summary>
public sealed class SubtitleFileNotFoundException : FileNotFoundException
{
    private readonly string _missingPath = string.Empty;

    public SubtitleFileNotFoundException(string fileName, string missingPath)
        : base(string.Empty, fileName)
    {
        _missingPath = missingPath;
    }

    public string GetMissingPath()
    {
        return _missingPath;
    }

    public override string Message
    {
        get
        {
            // Joins resolved text fragments around the missing path and FileName, in that order.
            return StringResolver.Resolve(1282398453) +
                   _missingPath + StringResolver.Resolve(1282398434) + FileName +
                   StringResolver.Resolve(1282398411);
        }
    }
}

internal sealed class SubtitleClient
{
    private SignatureProvider _signer;
    private ILogger _logger;
    private string[] _languages;
    private readonly string _clientId;
    /// <summary>
    /// UTF-8 bytes of the key string passed to the constructor; used only as the signing key in
    /// GetStringDataForAuthentication.
    /// </summary>
    private readonly byte[] _key;

    public SubtitleClient(string clientId, string key)
    {
        _clientId = clientId;
        _key = GetBytes(key);
    }

    public SignatureProvider GetSigner()
    {
        return _signer;
    }

    public void SetSigner(SignatureProvider signer)
    {
        _signer = signer;
    }

    public ILogger GetLogger()
    {
        return _logger;
    }

    public void SetLogger(ILogger logger)
    {
        _logger = logger;
    }

    public string[] GetLanguages()
    {
        return _languages;
    }

    public void SetLanguages(string[] languages)
    {
        _languages = languages;
    }

    private static byte[] GetBytes(string str)
    {
        return Encoding.UTF8.GetBytes(str);
    }

    /// <summary>
    /// Returns true only for a success status. Exceptions thrown by the request, including
    /// ArgumentNullException when any parameter value such as subtitle.Url is null, are logged and
    /// turned into false. Exceptions from hashing the stream are not caught and reach the caller.
    /// </summary>
    public async Task<bool> UploadSubtitle(Subtitle subtitle, byte[] contentBytes, string filePath,
        Stream subtitleStream, bool isCorrected)
    {
        // The hash helper returns a pair: Item2 is formatted into one parameter and Item1 is sent
        // unchanged in another.
        var results = await SubtitleClient2.ComputeHashAsync(subtitleStream);

        var subtitleValues = new Dictionary<string, string>();
        subtitleValues[StringResolver.Resolve(1282403473)] = subtitle.Format;
        subtitleValues[StringResolver.Resolve(1282403154)] = subtitle.Language;
        subtitleValues[StringResolver.Resolve(1282403189)] = Path.GetFileName(filePath);
        subtitleValues[StringResolver.Resolve(1282403151)] = filePath;
        subtitleValues[StringResolver.Resolve(1282403123)] = string.Format(StringResolver.Resolve(1282403107), results.Item2);
        subtitleValues[StringResolver.Resolve(1282403101)] = results.Item1;
        subtitleValues[StringResolver.Resolve(1282403468)] = subtitle.Filename;
        subtitleValues[StringResolver.Resolve(1282403444)] = subtitle.Url;
        // Both flags map to one of the same two resolved values, so the service receives the same
        // encoding for each flag.
        subtitleValues[StringResolver.Resolve(1282403417)] = subtitle.HearingImpaired
            ? StringResolver.Resolve(1282403398)
            : StringResolver.Resolve(1282403406);
        subtitleValues[StringResolver.Resolve(1282403390)] = isCorrected
            ? StringResolver.Resolve(1282403398)
            : StringResolver.Resolve(1282403406);

        using (var ms = new MemoryStream())
        {
            // The GZipStream leaves the MemoryStream open and is disposed before ToArray.
            // Disposing it flushes the compressed data; reading earlier would give incomplete
            // output.
            using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true))
                await gz.WriteAsync(contentBytes, 0, contentBytes.Length);

            subtitleValues[StringResolver.Resolve(1282399575)] = Convert.ToBase64String(ms.ToArray());
        }

        subtitleValues[StringResolver.Resolve(1282403370)] = StringResolver.Resolve(1282403362);

        try
        {
            var response = await PerformRequest(StringResolver.Resolve(1282403357), subtitleValues, true);

            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            Log(StringResolver.Resolve(1282403339), new object[] { ex });

            return false;
        }
    }

    /// <summary>
    /// Returns null when the status is not a success or when the body yields no result or no
    /// subtitle list. Otherwise it groups the subtitles by language in a new dictionary and logs
    /// the sent parameters along with the per-language counts.
    /// </summary>
    public async Task<Dictionary<string, List<Subtitle>>> SearchSubtitles(Stream subtitleStream, string filePath)
    {
        var results = await SubtitleClient2.ComputeHashAsync(subtitleStream);

        var values = new Dictionary<string, string>();
        // string.Join throws on a null array, so SetLanguages must have been called first.
        values[StringResolver.Resolve(1282403154)] = string.Join(StringResolver.Resolve(1282399583), GetLanguages());
        values[StringResolver.Resolve(1282403189)] = Path.GetFileName(filePath);
        values[StringResolver.Resolve(1282403151)] = filePath;
        values[StringResolver.Resolve(1282403123)] = string.Format(StringResolver.Resolve(1282403107), results.Item2);
        values[StringResolver.Resolve(1282403101)] = results.Item1;

        var response = await PerformRequest(StringResolver.Resolve(1282403085), values, false);

        if (!response.IsSuccessStatusCode)
            return null;

        var content = await response.Content.ReadAsByteArrayAsync();
        var result = new DataContractJsonSerializer(
            typeof(SubtitlesSearchResult)).ReadObject(
            new MemoryStream(content)) as SubtitlesSearchResult;

        if (result == null || result.Subtitles == null)
            return null;

        var dict = new Dictionary<string, List<Subtitle>>();
        foreach (var sub in result.Subtitles)
        {
            List<Subtitle> subs;
            // The first subtitle of a language creates its list. Later ones append to it, so three
            // results in two languages give two keys and lists of two and one.
            if (!dict.TryGetValue(sub.Language, out subs))
            {
                subs = new List<Subtitle>();
                dict[sub.Language] = subs;
            }

            subs.Add(sub);
        }

        var valueRows = new StringBuilder();
        foreach (var value in values)
        {
            if (valueRows.Length > 0)
                valueRows.Append(StringResolver.Resolve(1282399863));

            valueRows.AppendFormat(StringResolver.Resolve(1282399854), value.Key, value.Value);
        }

        // totalCount sums the lists' counts and therefore equals the number of subtitles returned
        // by the service.
        var totalCount = 0;
        var subtitleRows = new StringBuilder();
        foreach (var subtitleGroup in dict)
        {
            totalCount += subtitleGroup.Value.Count;
            subtitleRows.AppendFormat(StringResolver.Resolve(1282403579), subtitleGroup.Key, subtitleGroup.Value.Count);
            foreach (var value in subtitleGroup.Value)
                subtitleRows.AppendFormat(StringResolver.Resolve(1282399793), value);
        }

        Log(StringResolver.Resolve(1282403556),
            new object[] { valueRows, totalCount, subtitleRows });

        return dict;
    }

    /// <summary>
    /// The hash is sent under the same parameter name that the other requests use for the file
    /// name. The method returns null on a non-success status or when the body does not deserialize
    /// to a Release.
    /// </summary>
    public async Task<Release> FetchRelease(string hash)
    {
        var values = new Dictionary<string, string>() { { StringResolver.Resolve(1282403189), hash } };
        var response = await PerformRequest(StringResolver.Resolve(1282403170), values, false);
        if (!response.IsSuccessStatusCode)
            return null;

        var raw = await response.Content.ReadAsByteArrayAsync();
        return new DataContractJsonSerializer(typeof(Release)).ReadObject(
            new MemoryStream(raw)) as Release;
    }

    private async Task<HttpResponseMessage> PerformRequest(string path,
        IEnumerable<KeyValuePair<string, string>> parameters, bool isPost)
    {
        // A new HttpClient is created for every request and disposed once its reply has arrived.
        using var client = new HttpClient();
        // The signature is calculated from the parameters before they are encoded, so the header
        // and the sent data come from the same pairs.
        var authenticationHeaderValue = new AuthenticationHeaderValue(StringResolver.Resolve(1282403812), CalculateRequestAuthentication(parameters));
        client.DefaultRequestHeaders.Authorization = authenticationHeaderValue;

        var requestUri = string.Concat(StringResolver.Resolve(1282403784), path);
        var content = GetData(parameters);

        if (isPost)
        {
            // For POST the encoded pairs become the UTF-8 body. For GET they are appended to the
            // URI after a separator.
            var httpContent = new ByteArrayContent(GetBytes(content));
            httpContent.Headers.ContentType = new MediaTypeHeaderValue(StringResolver.Resolve(1282403759));

            return await client.PostAsync(requestUri, httpContent);
        }

        var parameterName = StringResolver.Resolve(1282403719);
        // If the URI already contains the first separator, the separator that joins the pairs is
        // used instead.
        if (requestUri.Contains(parameterName)) parameterName = StringResolver.Resolve(1282403711);

        requestUri = string.Concat(requestUri, parameterName, content);
        return await client.GetAsync(requestUri);
    }

    /// <summary>
    /// Throws on null. Longer text is escaped in pieces of at most 32766 characters, the length
    /// Uri.EscapeDataString accepts. For example, 70000 characters are escaped as 32766, 32766 and
    /// 4468.
    /// </summary>
    private static string Escape(string txt)
    {
        if (txt == null)
            throw new ArgumentNullException(StringResolver.Resolve(1282403703));
        if (txt.Length <= 32766)
            return Uri.EscapeDataString(txt);

        var sb = new StringBuilder(txt.Length * 2);
        var index = 0;
        while (index < txt.Length)
        {
            var length = Math.Min(txt.Length - index, 32766);
            var subString = txt.Substring(index, length);
            sb.Append(Uri.EscapeDataString(subString));
            index += subString.Length;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Keeps the dictionary's enumeration order, which can differ from the sorted order used for
    /// signing.
    /// </summary>
    private static string GetData(IEnumerable<KeyValuePair<string, string>> dictionary)
    {
        var parts = new List<string>();
        foreach (var kvp in dictionary)
            parts.Add(string.Format(StringResolver.Resolve(1282403680), Escape(kvp.Key), Escape(kvp.Value)));

        return string.Join(StringResolver.Resolve(1282403711), parts);
    }

    private string GetStringDataForAuthentication(IEnumerable<KeyValuePair<string, string>> dictionary)
    {
        var parts = new List<string>();
        foreach (var kvp in dictionary)
            parts.Add(string.Format(StringResolver.Resolve(1282403680), Escape(kvp.Key), Escape(kvp.Value)));

        // Ordinal sorting makes the signature independent of insertion order. Pairs whose escaped
        // forms begin with b and a are signed with the a pair first.
        parts.Sort(string.CompareOrdinal);

        var data = GetBytes(string.Join(StringResolver.Resolve(1282403711), parts));
        // GetSigner returns whatever SetSigner stored, so a request made before SetSigner fails
        // here.
        return Convert.ToBase64String(GetSigner().ComputeSignature(_key, data));
    }

    private string CalculateRequestAuthentication(IEnumerable<KeyValuePair<string, string>> dictionary)
    {
        // The header value combines the client id with the Base64 signature of the sorted pairs.
        return string.Format(StringResolver.Resolve(1282403678), _clientId, GetStringDataForAuthentication(dictionary));
    }

    /// <summary>
    /// Does nothing when no logger has been set, so callers need not check.
    /// </summary>
    private void Log(string operation, object[] parameters)
    {
        if (GetLogger() != null)
            GetLogger().Log(operation, parameters);
    }
}
