using System.IO;
using System.Text;

/// <summary>
/// Converts text bytes from one encoding to another. A source of None or Unknown is found from the
/// byte order mark, else UTF-8 when the bytes are valid UTF-8, else the system's code page; a
/// target of None or Unknown keeps the bytes as they are.
/// </summary>
public sealed class TextDecoder
{
    internal static bool IsUtf8(byte[] data)
    {
        try
        {
            new UTF8Encoding(false, true).GetString(data);
            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }

    public byte[] Convert(byte[] data, EncodingKind from, EncodingKind to)
    {
        if (to == EncodingKind.None || to == EncodingKind.Unknown)
        {
            return data;
        }
        string text;
        if (from == EncodingKind.None || from == EncodingKind.Unknown)
        {
            Encoding guess = IsUtf8(data) ? Encoding.UTF8 : Encoding.Default;
            using (var reader = new StreamReader(new MemoryStream(data), guess, true))
            {
                text = reader.ReadToEnd();
            }
        }
        else
        {
            text = Encoding.GetEncoding((int)from).GetString(data);
        }
        return Encoding.GetEncoding((int)to).GetBytes(text);
    }
}
