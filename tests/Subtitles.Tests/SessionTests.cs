using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

// The session and the settings share the one settings store, so their tests run one at a time.
[CollectionDefinition("settings", DisableParallelization = true)]
public class SettingsCollection
{
}

/// <summary>
/// Stands in for the program's platform (the WPF App, which cannot run here): records what the
/// session tells it.
/// </summary>
internal sealed class TestPlatform : IPlatform, IPlatformEvents
{
    public readonly List<string> Listed = new List<string>();
    public readonly List<string> Watched = new List<string>();
    public readonly List<string[]> Notified = new List<string[]>();
    public readonly ManualResetEventSlim NotifiedEvent = new ManualResetEventSlim();

    public string GetArbitrarySetting(string name) { return string.Empty; }
    public void SetArbitrarySetting(string name, string value) { }
    public void WatchFolder(string path, Action<FileChangeEvent> changeHandler) { Watched.Add(path); }
    public void UnwatchFolder(string path) { Watched.Remove(path); }
    public void RunOnUiThread(Action action) { action(); }
    public void AddFilesToList(List<ConfigFile> files) { Listed.AddRange(files.Select(f => f.Filename)); }
    public void RemoveFilesFromList(List<ConfigFile> files) { files.ForEach(f => Listed.Remove(f.Filename)); }
    public void ShowFileChangedNotification(string filePath, string changedFile) { }

    public void ShowFilesOpenedNotification(string filePath, string[] filePaths)
    {
        Notified.Add(filePaths);
        NotifiedEvent.Set();
    }
}

internal sealed class TestReporter : ErrorReporter
{
    public readonly List<Exception> Errors = new List<Exception>();

    public override void Report(string context, Exception error)
    {
        lock (Errors)
        {
            Errors.Add(error);
        }
    }
}

[Collection("settings")]
public class SessionTests
{
    private static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static string Touch(string folder, string name)
    {
        string path = Path.Combine(folder, name);
        File.WriteAllText(path, name);
        return path;
    }

    private static AppHost NewSession(TestPlatform platform)
    {
        AppConfig.Instance.SetLanguages(new[] { "en" });
        foreach (string folder in AppConfig.Instance.GetWatchFolders())
        {
            AppConfig.Instance.RemoveWatchFolder(folder);
        }
        return new AppHost(platform, platform);
    }

    private static void WaitUntil(Func<bool> done)
    {
        for (int i = 0; i < 200 && !done(); i++)
        {
            Thread.Sleep(50);
        }
        Assert.True(done());
    }

    [Fact]
    public void OpensEachVideoOnceAndTellsThePlatform()
    {
        var platform = new TestPlatform();
        AppHost session = NewSession(platform);
        session.SetConversion(false);
        string folder = NewFolder();
        string movie = Touch(folder, "movie.mkv");
        string other = Touch(folder, "Other.AVI");
        string text = Touch(folder, "notes.txt");

        Assert.True(session.CanOpenFiles(new[] { text, movie }));
        Assert.False(session.CanOpenFiles(new[] { text }));
        session.OpenFiles(new[] { movie, text, movie, other });
        session.OpenFiles(new[] { movie });
        session.OpenFiles(null);

        Assert.Equal(new[] { movie, other }, session.GetRequests().Select(r => r.Filename));
        Assert.Equal(new[] { movie, other }, platform.Listed);
        Assert.All(session.GetRequests(), r => Assert.Equal(EntryState.None, r.GetStatus()));
    }

    [Fact]
    public void SearchWithoutReachableServiceFailsAndIsReported()
    {
        var platform = new TestPlatform();
        AppHost session = NewSession(platform);
        var reporter = new TestReporter();
        session.SetErrorReporter(reporter);
        session.SetRepeatOnEnd(true);
        string movie = Touch(NewFolder(), "movie.mkv");
        session.OpenFiles(new[] { movie });
        ConfigFile request = session.GetRequests().Single();

        WaitUntil(() => reporter.Errors.Count == 1);
        Assert.Equal(EntryState.Failed, request.GetStatus());
        Assert.NotNull(request.GetError());
        Assert.Same(request.GetError(), reporter.Errors[0]);
    }

    [Fact]
    public void RetryRemoveRemoveAllAndClearFinished()
    {
        var platform = new TestPlatform();
        AppHost session = NewSession(platform);
        session.SetConversion(false);
        session.SetErrorReporter(new TestReporter());
        string folder = NewFolder();
        session.OpenFiles(new[] { Touch(folder, "a.mkv"), Touch(folder, "b.mkv"), Touch(folder, "c.mkv") });
        ConfigFile[] requests = session.GetRequests();

        int changes = 0;
        requests[0].Loaded += (s, e) => changes++;
        session.ProcessRequest(requests[0], false);
        WaitUntil(() => changes == 2);
        Assert.Equal(EntryState.Failed, requests[0].GetStatus());
        session.ProcessRequest(requests[0], false);
        Assert.Equal(EntryState.Failed, requests[0].GetStatus());
        session.ProcessRequest(requests[0], true);
        WaitUntil(() => changes == 4);

        session.ClearFinished();
        Assert.Equal(3, session.GetRequests().Length);
        session.RemoveRequest(requests[1]);
        Assert.Equal(new[] { requests[0].Filename, requests[2].Filename }, platform.Listed);
        session.RemoveAllRequests();
        Assert.Empty(session.GetRequests());
        Assert.Empty(platform.Listed);
    }

    [Fact]
    public void WatchedFolderOpensItsNewVideos()
    {
        var platform = new TestPlatform();
        AppHost session = NewSession(platform);
        session.SetConversion(false);
        string folder = NewFolder();
        string plain = Touch(folder, "plain.mkv");
        Touch(folder, ".hidden.mkv");
        Touch(folder, "done.mp4");
        Touch(folder, "done.en.srt");
        Directory.CreateDirectory(Path.Combine(folder, "season"));
        string nested = Touch(Path.Combine(folder, "season"), "episode.avi");

        AppConfig.Instance.AddWatchFolder(folder);
        session.ReloadSettings();
        Assert.Equal(new[] { folder }, platform.Watched);
        Assert.True(platform.NotifiedEvent.Wait(10000));
        Assert.Equal(new[] { plain, nested }, platform.Notified.Single().OrderBy(p => p, StringComparer.Ordinal));
        Assert.Equal(new[] { plain, nested }, session.GetRequests().Select(r => r.Filename).OrderBy(p => p, StringComparer.Ordinal));

        AppConfig.Instance.RemoveWatchFolder(folder);
        session.ReloadSettings();
        Assert.Empty(platform.Watched);
    }
}

[Collection("settings")]
public class SettingsTests
{
    [Fact]
    public void KeptInOrderAcrossAReload()
    {
        AppConfig config = AppConfig.Instance;
        foreach (string folder in config.GetWatchFolders())
        {
            config.RemoveWatchFolder(folder);
        }
        int changed = 0;
        config.AddSettingsChanged((s, e) => changed++);
        config.SetLanguages(new[] { "fr", "en" });
        config.AddLanguage("de");
        config.AddLanguage("en");
        config.ClearRecentFiles();
        config.AddRecentFile("/a.mkv");
        config.AddRecentFile("/b.mkv");
        config.AddRecentFile("/a.mkv");
        config.AddWatchFolder("/videos");
        config.AddWatchFolder("/more");
        config.AddWatchFolder("/videos");
        Assert.Equal(8, changed);

        Subtitles.Properties.Settings.Default.Reload();
        Assert.Equal(new[] { "fr", "en", "de" }, config.GetLanguages());
        Assert.Equal(new[] { "/a.mkv", "/b.mkv" }, config.GetRecentFiles());
        Assert.Equal(new[] { "/videos", "/more" }, config.GetWatchFolders());
        Assert.Contains("fr", config.GetAvailableLanguages());
        Assert.Equal("xx-unknown", AppConfig.GetLanguageDisplayName("xx-unknown"));
    }

    [Fact]
    public void TextDecoderToUtf8()
    {
        var decoder = new TextDecoder();
        byte[] cyrillic = Encoding.GetEncoding(1251).GetBytes("Привет");
        Assert.Equal("Привет", Encoding.UTF8.GetString(decoder.Convert(cyrillic, EncodingKind.CP1251, EncodingKind.UTF8)));
        byte[] latin = Encoding.GetEncoding(28591).GetBytes("Café");
        Assert.Equal("Café", Encoding.UTF8.GetString(decoder.Convert(latin, EncodingKind.Latin1, EncodingKind.UTF8)));
        Assert.Equal("Café", Encoding.UTF8.GetString(decoder.Convert(Encoding.UTF8.GetBytes("Café"), EncodingKind.None, EncodingKind.UTF8)));
        Assert.Same(latin, decoder.Convert(latin, EncodingKind.Latin1, EncodingKind.None));
    }
}
