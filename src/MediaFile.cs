using System.IO;

/// <summary>
/// A video file on disk: its length and the search service's hash of it.
/// </summary>
public sealed class MediaFile
{
    private readonly string path;

    public MediaFile(string path)
    {
        this.path = path;
    }

    public long GetLength()
    {
        return new FileInfo(path).Length;
    }

    public string GetHash()
    {
        using (Stream stream = File.OpenRead(path))
        {
            return SubtitleClient2.ComputeHashAsync(stream).GetAwaiter().GetResult().Item1;
        }
    }
}
