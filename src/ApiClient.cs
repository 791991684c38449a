/*
 * Sends one text, plus an optional batch of values, as a hand-built JSON body in an HTTP POST to a
 * fixed URI, and turns the XML reply into an array of .NET values. FetchAsync builds the payload
 * on the thread pool, adds any configured headers to a new HttpClient, posts, and passes the body
 * to ParseResponse. ParseResponse walks resp, detection and result elements and decodes each type
 * element recursively through ParseElement. The optional observer receives debug, error and
 * request-failure messages, and when no observer is set those calls are skipped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

internal sealed class ApiClient
{
    private readonly Uri _uri;
    /// <summary>
    /// Optional: when null, no extra headers are sent. The dictionary is stored as given rather
    /// than copied, so later changes by the caller show up in the next request.
    /// </summary>
    private Dictionary<string, string> _headers;
    private IClientObserver _observer;


    public ApiClient(Uri uri)
    {
        _uri = uri;
    }

    public ApiClient(Uri uri, Dictionary<string, string> headers)
    {
        _uri = uri;
        SetHeaders(headers);
    }

    public Dictionary<string, string> GetHeaders()
    {
        return _headers;
    }

    public void SetHeaders(Dictionary<string, string> value)
    {
        _headers = value;
    }

    public IClientObserver GetObserver()
    {
        return _observer;
    }

    public void SetObserver(IClientObserver value)
    {
        _observer = value;
    }

    public Uri GetEndpoint() { return _uri; }

    /// <summary>
    /// Same as the two-argument overload with no batch, so the payload holds only the text key.
    /// </summary>
    public async Task<object[]> FetchAsync(string text)
    {
        return await FetchAsync(text, null);
    }

    /// <summary>
    /// Returns null when the reply is not XML, when its root is not resp, or when it has no
    /// detection element. Example: a 500 reply with an observer set reports the status code and
    /// body through OnRequestFailed and returns null.
    /// </summary>
    public async Task<object[]> FetchAsync(string text, IEnumerable batch)
    {
        var postData = await BuildPayloadAsync(text, batch);
        DebugCallback(@"About to post {0}", new object[] { postData });
        // A client is created and disposed for each call, so the configured headers are applied
        // afresh every time.
        using var client = new HttpClient();
        if (GetHeaders() != null)
        {
            // Entries go on the request headers, which do not accept content headers, so
            // Content-Type is set on the body content below instead.
            foreach (var kvp in GetHeaders())
            {
                client.DefaultRequestHeaders.Add(kvp.Key, kvp.Value);
            }
        }
        var arrayContent = new ByteArrayContent(postData);
        arrayContent.Headers.Add("Content-Type", "application/json; charset=utf-8");
        var result = await client.PostAsync(_uri, arrayContent);

        // The body is read before the status check so that the failure message can include it.
        string content = await result.Content.ReadAsStringAsync();

        if (!result.IsSuccessStatusCode && GetObserver() != null)
        {
            GetObserver().OnRequestFailed(@"Invalid reponse received {0} {1}", new object[] { (int)result.StatusCode, content });
            return null;
        }

        var tList = await ParseResponseAsync(content);
        return tList;
    }

    internal Task<byte[]> BuildPayloadAsync(string text, IEnumerable batch)
    {
        // Runs the synchronous builder on the thread pool so that the caller's thread is not held
        // while the string is formed.
        return Task.Run(() => BuildPayload(text, batch));
    }

    /// <summary>
    /// Example: text a"b with no batch gives {"params": {"text": "a\"b"}}; each batch value follows
    /// as "text_0", "text_1" and so on. Null text formats as an empty string between the quotes.
    /// </summary>
    internal byte[] BuildPayload(string text, IEnumerable batch)
    {
        var sb = new StringBuilder("{\"params\": {");
        sb.Append("\"text\": ");
        sb.AppendFormat("\"{0}\"", Escape(text));

        if (batch != null)
        {
            // This leading comma is written before it is known whether the batch has items. The
            // single trim after the loop removes either the last item's comma or, for an empty
            // batch, this one. Example: batch [1, true] ends with "text_0": 1, "text_1": true}},
            // and an empty batch gives the same bytes as no batch.
            sb.Append(",");
            int index = 0;
            foreach (var item in batch)
            {
                sb.AppendFormat(" \"text_{0}\": ", index++);
                AppendValue(sb, item);
                sb.Append(",");
            }
         
            sb.Length--;
        }
        sb.Append("}}");
        // Encoded as UTF-8 to match the charset declared in the Content-Type header.
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Escapes a string for use inside JSON quotes: quote and backslash get a backslash, and the
    /// common control characters get their short escapes. Null is returned as null.
    /// </summary>
    private static string Escape(string s)
    {
        if (s == null)
        {
            return s;
        }
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
        {
            switch (c)
            {
                case '"':
                    sb.Append("\\\"");
                    break;
                case '\\':
                    sb.Append("\\\\");
                    break;
                case '\b':
                    sb.Append("\\b");
                    break;
                case '\f':
                    sb.Append("\\f");
                    break;
                case '\n':
                    sb.Append("\\n");
                    break;
                case '\r':
                    sb.Append("\\r");
                    break;
                case '\t':
                    sb.Append("\\t");
                    break;
                default:
                    if (c < 0x20 || c == '\u2028' || c == '\u2029')
                    {
                        sb.AppendFormat(CultureInfo.InvariantCulture, "\\u{0:x4}", (int)c);
                    }
                    else
                    {
                        sb.Append(c);
                    }
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Writes one value as JSON text according to its runtime type. The checks are ordered so that
    /// string comes before the general IEnumerable case, which would otherwise enumerate it
    /// character by character, and IDictionary also comes before IEnumerable because dictionaries
    /// are enumerable.
    /// </summary>
    internal void AppendValue(StringBuilder sb, object o)
    {
        Type type = o.GetType();
        if (type == typeof(int) || type == typeof(short) || type == typeof(long))
        {
            sb.AppendFormat(CultureInfo.InvariantCulture, @"{0}", o);
        }
        else if (type == typeof(bool) || type == typeof(bool))
        {
            // bool's own formatting gives True or False, so the lowercase JSON literals are
            // written explicitly.
            sb.AppendFormat(@"{0}", (bool)o ? "true" : "false");
        }
        else if (type == typeof(string) || type == typeof(string))
        {
            sb.AppendFormat(@"""{0}""", Escape((string)o));
        }
        else if ((type == typeof(float)) || (type == typeof(double)) || (type == typeof(double)))
        {
            // Invariant culture keeps the decimal separator a dot whatever the current culture, so
            // 1.5 is written 1.5, not 1,5.
            sb.AppendFormat(CultureInfo.InvariantCulture, @"{0}", o);
        }
        else if (o is IDictionary)
        {
            IDictionary dict = o as IDictionary;
            sb.Append("{");
            // Keys are read as IEnumerable<string>, so the dictionary's key collection must
            // implement it, as one with string keys does.
            foreach (string key in dict.Keys as IEnumerable<string>)
            {
                sb.AppendFormat("\"{0}\":", Escape(key));
                AppendValue(sb, dict[key]);
                sb.Append(",");
            }
            // An empty dictionary leaves the opening brace as the last character, so nothing is
            // trimmed and it is written as {}. An empty list becomes [] the same way below.
            if (sb[sb.Length - 1] == ',')
            {
                sb.Length--;
            }
            sb.Append("}");
        }
        else if (o is IEnumerable)
        {
            sb.Append("[");
            foreach (object item in o as IEnumerable)
            {
                AppendValue(sb, item);
                sb.Append(",");
            }
            if (sb[sb.Length - 1] == ',')
            {
                sb.Length--;
            }
            sb.Append("]");
        }
    }

    internal Task<object[]> ParseResponseAsync(string s)
    {
        return Task.Run(() => ParseResponse(s));
    }

    /// <summary>
    /// Expects a resp root holding a detection element whose result children each carry one type
    /// element, and returns the results in document order. Malformed XML is reported through the
    /// observer's error channel and yields null.
    /// </summary>
    internal object[] ParseResponse(string s)
    {
        DebugCallback(@"Parsing result {0}", new object[] { s });
        XDocument xdoc;
        try
        {
            xdoc = XDocument.Parse(s);

        }
        catch (System.Xml.XmlException ex)
        {
            ErrorCallback(@"Unexpected result was received {0} {1}", new object[] { s, ex });
            return null;
        }

        XElement root = xdoc.Root;

        if (root.Name != @"resp") { return null; }
        var detection = root.Element(@"detection");
        if (detection == null)
            return null;
        List<object> oList = new List<object>();
        foreach (var result in detection.Elements("result"))
        {
            var type = result.Element("type");
            object n = ParseElement(type);
            oList.Add(n);
        }
        return oList.ToArray();
    }

    /// <summary>
    /// Decodes one type element from its first child element. Number and double are parsed with
    /// invariant number formats, string returns its text, array and struct recurse into nested type
    /// elements, and an element with no children gives null.
    /// </summary>
    internal object ParseElement(XElement xNode)
    {
        if (xNode.NodeType == System.Xml.XmlNodeType.Text)
        {
            return xNode.Value;
        }
        if (xNode.HasElements)
        {
            var children = xNode.Elements().GetEnumerator();
            children.MoveNext();
            var valueElement = children.Current;
            string nodeName = valueElement.Name.ToString();
            switch (nodeName)
            {
                case @"number":
                    return int.Parse(valueElement.Value, NumberFormatInfo.InvariantInfo);
                case @"boolean":
                    // Case is folded before comparing, so true, 1, t and T all give true. Any
                    // other text, including yes, gives false.
                    string v = valueElement.Value.ToUpper();
                    return (v == @"TRUE" || v == @"1" || v == @"T");
                case @"double":
                    return double.Parse(valueElement.Value, NumberFormatInfo.InvariantInfo);
                case @"string":
                    return valueElement.Value;
                case @"array":
                    // Only the first item element is read, and all of its type children become the
                    // array entries. A missing item gives an empty array.
                    var node = valueElement.Element(@"item");
                    List<Object> l = new List<object>();
                    if (node != null)
                    {
                        var itemElems = node.Elements("type");
                        if (itemElems != null)
                            foreach (var item in itemElems)
                            {
                                object o = ParseElement(item);
                                l.Add(o);
                            }
                    }
                    return l.ToArray();
                case @"struct":
                    Dictionary<String, Object> d = new Dictionary<string, object>();
                    // Each member's name text becomes the key, so a repeated name keeps the value
                    // of its last member.
                    foreach (var member in valueElement.Elements("member"))
                    {
                        var key = member.Element("name");
                        var t = member.Element("type");
                        object o = ParseElement(t);
                        d[key.Value] = o;
                    }
                    return d;
            }
            // Two further element names, obtained through StringResolver, are also parsed as int.
            if (nodeName == StringResolver.Resolve(1282398008) || nodeName == StringResolver.Resolve(1282398002))
            {
                return int.Parse(valueElement.Value, NumberFormatInfo.InvariantInfo);
            }
            // Any other first-child name stops parsing with an ElementException that names the
            // element.
            throw new ElementException(string.Format(@"Unknown xml element type: {0}", valueElement.Name));
        }
        return null;
    }

    private void DebugCallback(string message, object[] args)
    {
        if (GetObserver() != null)
            GetObserver().OnDebug(message, args);
    }

    private void ErrorCallback(string message, object[] args)
    {
        if (GetObserver() != null)
            GetObserver().OnError(message, args);
    }
}
