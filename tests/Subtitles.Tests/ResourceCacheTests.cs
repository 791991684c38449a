using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[Collection("settings")]
public class ResourceCacheTests : IDisposable
{
    private readonly byte[] tool = new byte[300000];
    private readonly HttpListener listener = new HttpListener();
    private readonly ManualResetEventSlim release = new ManualResetEventSlim();
    private readonly string url;

    // Serves the tool file on a free loopback port; "/slow/" sends the first 64 KiB and waits
    // before the rest.
    public ResourceCacheTests()
    {
        new Random(7).NextBytes(tool);
        PathConfig.AppDataFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        url = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(url);
        listener.Start();
        Task.Run(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    context.Response.ContentLength64 = tool.Length;
                    context.Response.OutputStream.Write(tool, 0, 65536);
                    context.Response.OutputStream.Flush();
                    if (context.Request.Url.AbsolutePath.StartsWith("/slow/"))
                    {
                        release.Wait(10000);
                    }
                    context.Response.OutputStream.Write(tool, 65536, tool.Length - 65536);
                    context.Response.Close();
                }
                catch (Exception)
                {
                }
            }
        });
    }

    public void Dispose()
    {
        release.Set();
        listener.Close();
    }

    private string Sha1(byte[] data)
    {
        using (var sha = SHA1.Create())
        {
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }
    }

    private string ToolPath(string name)
    {
        return Path.Combine(PathConfig.AppDataFolder, "tools", name);
    }

    [Fact]
    public async Task FetchesTheToolWithProgressAndKeepsIt()
    {
        var cache = new ResourceCache(url + "ffmpeg", Sha1(tool).ToLowerInvariant());
        Assert.True(cache.IsConfigured());
        Assert.False(cache.IsCacheValid());
        var fractions = new List<double>();
        cache.AddProgress((s, e) => fractions.Add(e.Fraction()));

        Assert.True(await cache.DownloadAsync());
        Assert.Equal(tool, File.ReadAllBytes(ToolPath("ffmpeg")));
        Assert.True(cache.IsCacheValid());
        Assert.True(fractions.Count > 1);
        Assert.Equal(1.0, fractions[fractions.Count - 1]);
        Assert.True(fractions[0] > 0 && fractions[0] < 1);
    }

    [Fact]
    public async Task RefusesAnotherSha1AndKeepsNothing()
    {
        var cache = new ResourceCache(url + "ffmpeg", Sha1(new byte[] { 1 }));
        Assert.False(await cache.DownloadAsync());
        Assert.False(File.Exists(ToolPath("ffmpeg")));
        Assert.False(File.Exists(ToolPath("ffmpeg.part")));
        Assert.False(cache.IsCacheValid());
    }

    [Fact]
    public async Task NotConfiguredWithoutAnAddress()
    {
        var cache = new ResourceCache(null, null);
        Assert.False(cache.IsConfigured());
        Assert.False(cache.IsCacheValid());
        Assert.False(await cache.DownloadAsync());
    }

    [Fact]
    public async Task CancelledFetchKeepsNothing()
    {
        var cache = new ResourceCache(url + "slow/ffmpeg", Sha1(tool));
        cache.AddProgress((s, e) =>
        {
            cache.Cancel();
            release.Set();
        });
        Assert.False(await cache.DownloadAsync());
        Assert.False(File.Exists(ToolPath("ffmpeg")));
        Assert.False(File.Exists(ToolPath("ffmpeg.part")));
    }

    [Fact]
    public void ProgressTexts()
    {
        var half = new ResourceCache.ProgressEventArgs(1048576, 2097152, TimeSpan.FromSeconds(10));
        Assert.Equal(0.5, half.Fraction());
        Assert.Equal(10, half.RemainingSeconds());
        Assert.Equal(string.Format("Fetching {0:0.0} MB of {1:0.0} MB", 1.0, 2.0), half.FormatStatus("Fetching", "of"));
        var unknown = new ResourceCache.ProgressEventArgs(1048576, -1, TimeSpan.FromSeconds(10));
        Assert.Equal(-1, unknown.Fraction());
        Assert.Equal(0, unknown.RemainingSeconds());
        Assert.Equal(string.Format("Fetching {0:0.0} MB", 1.0), unknown.FormatStatus("Fetching", "of"));
    }
}
