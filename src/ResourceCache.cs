using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Fetches the ffmpeg tool from its address into the program's tools folder, keeps it only when
/// its SHA-1 matches, and hands back a ToolProcessRunner on it.
/// </summary>
internal sealed class ResourceCache
{
    public delegate void ProgressHandler(object sender, ResourceCache.ProgressEventArgs e);

    private readonly string url;
    private readonly string sha1;
    private ProgressHandler progressHandlers;
    private CancellationTokenSource cancellation;

    public ResourceCache(string url, string sha1)
    {
        this.url = url;
        this.sha1 = sha1;
    }

    /// <summary>
    /// The tool's place in the tools folder, named as the address names it; null without one.
    /// </summary>
    private string GetToolPath()
    {
        if (!IsConfigured())
        {
            return null;
        }
        return Path.Combine(PathConfig.AppDataFolder, "tools", Path.GetFileName(new Uri(url).LocalPath));
    }

    public bool IsConfigured()
    {
        return !string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(sha1);
    }

    public bool IsCacheValid()
    {
        string path = GetToolPath();
        if (path == null || !File.Exists(path))
        {
            return false;
        }
        using (Stream stream = File.OpenRead(path))
        using (SHA1 hasher = SHA1.Create())
        {
            return Matches(hasher.ComputeHash(stream));
        }
    }

    private bool Matches(byte[] hash)
    {
        return string.Equals(BitConverter.ToString(hash).Replace("-", string.Empty), sha1, StringComparison.OrdinalIgnoreCase);
    }

    public void AddProgress(ProgressHandler handler)
    {
        progressHandlers += handler;
    }

    public void Cancel()
    {
        if (cancellation != null)
        {
            cancellation.Cancel();
        }
    }

    /// <summary>
    /// Fetches the tool, reporting progress; true when it arrived whole with the right SHA-1.
    /// Otherwise (a failure, a cancel, another SHA-1) nothing is kept.
    /// </summary>
    public async Task<bool> DownloadAsync()
    {
        if (!IsConfigured())
        {
            return false;
        }
        string path = GetToolPath();
        string partial = path + ".part";
        cancellation = new CancellationTokenSource();
        CancellationToken token = cancellation.Token;
        bool kept = false;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var client = new HttpClient())
            using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                long total = response.Content.Headers.ContentLength ?? -1;
                DateTime started = DateTime.UtcNow;
                using (Stream source = await response.Content.ReadAsStreamAsync())
                using (Stream target = File.Create(partial))
                using (SHA1 hasher = SHA1.Create())
                {
                    var buffer = new byte[65536];
                    long received = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        hasher.TransformBlock(buffer, 0, read, null, 0);
                        await target.WriteAsync(buffer, 0, read);
                        received += read;
                        progressHandlers?.Invoke(this, new ProgressEventArgs(received, total, DateTime.UtcNow - started));
                        token.ThrowIfCancellationRequested();
                    }
                    hasher.TransformFinalBlock(buffer, 0, 0);
                    kept = Matches(hasher.Hash);
                }
            }
            if (kept)
            {
                File.Delete(path);
                File.Move(partial, path);
            }
        }
        catch (Exception e) when (e is HttpRequestException || e is IOException || e is OperationCanceledException || e is UnauthorizedAccessException)
        {
            kept = false;
        }
        if (!kept)
        {
            File.Delete(partial);
        }
        return kept;
    }

    public Task<ToolProcessRunner> GetPathAsync()
    {
        return Task.FromResult(new ToolProcessRunner(GetToolPath()));
    }

    public sealed class ProgressEventArgs : EventArgs
    {
        private readonly long received;
        private readonly long total;
        private readonly TimeSpan elapsed;

        public ProgressEventArgs(long received, long total, TimeSpan elapsed)
        {
            this.received = received;
            this.total = total;
            this.elapsed = elapsed;
        }

        /// <summary>
        /// The part fetched, from 0 to 1; -1 when the size is not known.
        /// </summary>
        public double Fraction()
        {
            return total > 0 ? (double)received / total : -1.0;
        }

        /// <summary>
        /// E.g. "Downloading 1.5 MB of 30.0 MB" for "Downloading" and "of".
        /// </summary>
        public string FormatStatus(string from, string to)
        {
            string done = string.Format("{0} {1:0.0} MB", from, received / 1048576.0);
            return total > 0 ? string.Format("{0} {1} {2:0.0} MB", done, to, total / 1048576.0) : done;
        }

        /// <summary>
        /// The time left at the pace so far; 0 while it cannot be told.
        /// </summary>
        public double RemainingSeconds()
        {
            double fraction = Fraction();
            return fraction > 0 ? Math.Round((1.0 - fraction) * (elapsed.TotalSeconds / fraction)) : 0.0;
        }
    }
}
