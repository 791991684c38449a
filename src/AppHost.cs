using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using SubtitlesCore;

/// <summary>
/// The session: the opened videos as requests, their subtitle searches, the chosen subtitles
/// saved beside them, and the watched folders.
/// </summary>
public sealed class AppHost
{
    private static readonly string[] VideoExtensions = { ".avi", ".mkv", ".mp4", ".m4v", ".mov", ".wmv", ".mpg", ".mpeg", ".divx", ".flv", ".webm", ".ts" };
    private static readonly string[] SubtitleExtensions = { ".srt", ".sub", ".ssa", ".ass" };
    private readonly IPlatform platform;
    private readonly IPlatformEvents events;
    private readonly PosixFileSystem fileSystem = new PosixFileSystem();
    private readonly List<ConfigFile> requests = new List<ConfigFile>();
    private readonly Queue<ConfigFile> waiting = new Queue<ConfigFile>();
    private readonly Dictionary<string, DirectoryScan> watched = new Dictionary<string, DirectoryScan>();
    private SubtitleClient2 client;
    private ErrorReporter errorReporter = new ErrorReporter();
    private string[] updateUrls = new string[0];
    private bool searchOnOpen = true;
    private bool keepSubtitles = true;
    private int limit = 3;
    private bool repeatOnEnd;
    private int running;

    public AppHost(IPlatform platform, IPlatformEvents events)
    {
        this.platform = platform;
        this.events = events;
        Current = this;
        ReloadSettings();
    }

    /// <summary>
    /// The session the program runs (the last one made).
    /// </summary>
    internal static AppHost Current { get; private set; }

    public static string[] GetFileFilter()
    {
        return (string[])VideoExtensions.Clone();
    }

    public static string[] GetSubtitleExtensions()
    {
        return (string[])SubtitleExtensions.Clone();
    }

    public static string[] GetTargetExtensions()
    {
        return ToolProcessRunner.GetTargetExtensions();
    }

    public static string GetLanguageDisplayName(string code)
    {
        return AppConfig.GetLanguageDisplayName(code);
    }

    private static bool IsVideo(string path)
    {
        return !string.IsNullOrEmpty(path) && VideoExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());
    }

    public void SetUpdateUrls(string[] urls)
    {
        updateUrls = urls ?? new string[0];
    }

    public string[] GetUpdateUrls()
    {
        return updateUrls;
    }

    public void SetErrorReporter(ErrorReporter reporter)
    {
        errorReporter = reporter;
    }

    /// <summary>
    /// Whether opened files are searched at once, or wait for a retry.
    /// </summary>
    public void SetConversion(bool value)
    {
        searchOnOpen = value;
    }

    /// <summary>
    /// Whether a request keeps its found subtitles after one is saved.
    /// </summary>
    public void SetAfterPlay(bool value)
    {
        keepSubtitles = value;
    }

    /// <summary>
    /// The most searches that run at once; the others wait their turn.
    /// </summary>
    public void SetLimit(int value)
    {
        limit = Math.Max(1, value);
        StartWaiting();
    }

    /// <summary>
    /// Whether a search that fails is repeated once before the request fails.
    /// </summary>
    public void SetRepeatOnEnd(bool value)
    {
        repeatOnEnd = value;
    }

    /// <summary>
    /// The service's coupon address is not among the program's strings: no coupon is offered.
    /// </summary>
    public Task<Coupon> GetCouponAsync()
    {
        return Task.FromResult<Coupon>(null);
    }

    public bool CanOpenFiles(string[] paths)
    {
        return paths != null && paths.Any(IsVideo);
    }

    public ConfigFile[] GetRequests()
    {
        lock (requests)
        {
            return requests.ToArray();
        }
    }

    internal ConfigFile FindRequest(string path)
    {
        return GetRequests().FirstOrDefault(r => r.Filename == path);
    }

    /// <summary>
    /// Opens each video once; other files are left out. Null (a cancelled dialog) opens nothing.
    /// </summary>
    public void OpenFiles(string[] paths)
    {
        Open(paths);
    }

    private List<ConfigFile> Open(IEnumerable<string> paths)
    {
        var opened = new List<ConfigFile>();
        foreach (string path in paths ?? new string[0])
        {
            if (IsVideo(path) && FindRequest(path) == null && !opened.Any(r => r.Filename == path))
            {
                opened.Add(new ConfigFile(path));
            }
        }
        if (opened.Count > 0)
        {
            lock (requests)
            {
                requests.AddRange(opened);
            }
            events.AddFilesToList(opened);
            if (searchOnOpen)
            {
                opened.ForEach(r => ProcessRequest(r, false));
            }
        }
        return opened;
    }

    /// <summary>
    /// Searches the request; one whose search already ended is searched again only when asked
    /// to repeat (a retry).
    /// </summary>
    public void ProcessRequest(ConfigFile request, bool repeat)
    {
        lock (requests)
        {
            if (!requests.Contains(request) || waiting.Contains(request) || request.GetStatus() == EntryState.Searching
                || (!repeat && request.GetStatus() != EntryState.None))
            {
                return;
            }
            waiting.Enqueue(request);
        }
        StartWaiting();
    }

    private void StartWaiting()
    {
        while (true)
        {
            ConfigFile next;
            lock (requests)
            {
                if (running >= limit || waiting.Count == 0)
                {
                    return;
                }
                next = waiting.Dequeue();
                if (!requests.Contains(next))
                {
                    continue;
                }
                running++;
                next.SetStatus(EntryState.Searching);
                next.SetError(null);
            }
            Task search = SearchAsync(next);
        }
    }

    private SubtitleClient2 GetClient()
    {
        if (client == null)
        {
            var created = new SubtitleClient2();
            created.SetLogger(Logging.GetLogger());
            client = created;
        }
        client.SetLanguages(AppConfig.Instance.GetLanguages());
        return client;
    }

    private async Task SearchAsync(ConfigFile request)
    {
        request.OnChanged();
        for (int attempt = repeatOnEnd ? 2 : 1; attempt > 0; attempt--)
        {
            try
            {
                Dictionary<string, List<Subtitle>> found = await GetClient().SearchSubtitlesAsync(new MediaFile(request.Filename), request.Filename, SearchQueryMode.ExactFileMatch);
                if (found == null)
                {
                    throw new InvalidOperationException("The subtitle service refused the login.");
                }
                request.SetGroupedItems(found);
                request.SetStatus(request.CountItems() > 0 ? EntryState.Loaded : EntryState.Finished);
                break;
            }
            catch (Exception e)
            {
                if (attempt == 1)
                {
                    request.SetError(e);
                    request.SetStatus(EntryState.Failed);
                    errorReporter.Report(request.Filename, e);
                }
            }
        }
        lock (requests)
        {
            running--;
        }
        request.OnChanged();
        StartWaiting();
    }

    public void RemoveRequest(ConfigFile request)
    {
        Remove(new List<ConfigFile> { request });
    }

    public void RemoveAllRequests()
    {
        Remove(GetRequests().ToList());
    }

    public void ClearFinished()
    {
        Remove(GetRequests().Where(r => r.GetStatus() == EntryState.Finished).ToList());
    }

    private void Remove(List<ConfigFile> removed)
    {
        lock (requests)
        {
            removed.RemoveAll(r => !requests.Remove(r));
        }
        if (removed.Count > 0)
        {
            events.RemoveFilesFromList(removed);
        }
    }

    /// <summary>
    /// Fetches the subtitle's text, converts it to the chosen encoding and saves it beside the
    /// video; with select, it becomes the request's subtitle for its language. ServiceA when the
    /// service gives no text, Local when the file cannot be written (or exists and overwrite is
    /// off).
    /// </summary>
    public async Task<ConfirmResult> ApplySubtitleAsync(ConfigFile request, Subtitle subtitle, bool overwrite, bool select)
    {
        ConfirmResult result = ConfirmResult.ServiceA;
        byte[] data = null;
        try
        {
            data = await GetClient().DownloadSubtitleAsync(subtitle);
        }
        catch (Exception e)
        {
            errorReporter.Report(request.Filename, e);
        }
        if (data != null)
        {
            string path = GetSavePath(request.Filename, subtitle);
            try
            {
                if (!overwrite && File.Exists(path))
                {
                    throw new IOException(path + " exists");
                }
                File.WriteAllBytes(path, new TextDecoder().Convert(data, EncodingKind.None, AppConfig.Instance.GetProviderLanguage()));
                if (select)
                {
                    request.ReplaceEntry(subtitle, path);
                }
                if (!keepSubtitles)
                {
                    request.SetGroupedItems(null);
                }
                request.SetStatus(keepSubtitles ? EntryState.Modified : EntryState.Finished);
                result = ConfirmResult.Ok;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                errorReporter.Report(path, e);
                result = ConfirmResult.Local;
            }
        }
        request.SetParser(result);
        request.OnChanged();
        return result;
    }

    private static string EnglishName(string code)
    {
        try
        {
            return new CultureInfo(code).EnglishName;
        }
        catch (CultureNotFoundException)
        {
            return code;
        }
    }

    /// <summary>
    /// The video's name, then the language part the naming option asks for, then the subtitle's
    /// own extension (.srt when it has none of the known ones).
    /// </summary>
    internal static string GetSavePath(string video, Subtitle subtitle)
    {
        AppConfig config = AppConfig.Instance;
        string code = subtitle.GetLanguage();
        string name = Path.GetFileNameWithoutExtension(video);
        bool preferred = config.GetLanguages().FirstOrDefault() == code;
        if (config.GetProviderFormat() != LanguageSource.None && (config.GetProviderNameFormat() || !preferred))
        {
            name += "." + (config.GetProviderFormat() == LanguageSource.Text ? code : EnglishName(code));
        }
        string extension = Path.GetExtension(subtitle.GetFileName() ?? string.Empty).ToLowerInvariant();
        return Path.Combine(Path.GetDirectoryName(video), name + (SubtitleExtensions.Contains(extension) ? extension : ".srt"));
    }

    private static bool IsSubtitleOf(string path, string video)
    {
        string name = Path.GetFileNameWithoutExtension(video);
        string candidate = Path.GetFileNameWithoutExtension(path);
        return SubtitleExtensions.Contains(Path.GetExtension(path).ToLowerInvariant())
            && (candidate == name || candidate.StartsWith(name + ".", StringComparison.Ordinal));
    }

    /// <summary>
    /// A subtitle file beside the video (its name, or its name and a language part); null when
    /// there is none.
    /// </summary>
    public string GetSubtitlePath(string video)
    {
        return DirGetDirectories(Path.GetDirectoryName(video)).OrderBy(p => p, StringComparer.Ordinal).FirstOrDefault(p => IsSubtitleOf(p, video));
    }

    public string GetDefaultTargetPath(string video, string subtitle)
    {
        return Path.Combine(Path.GetDirectoryName(video), Path.GetFileNameWithoutExtension(video) + ".subtitled" + Path.GetExtension(video));
    }

    /// <summary>
    /// utf-8 for text that is valid UTF-8, else the encoding saved subtitles are converted to;
    /// null when neither is known.
    /// </summary>
    public string GetEncodingName(string subtitlePath)
    {
        if (TextDecoder.IsUtf8(File.ReadAllBytes(subtitlePath)))
        {
            return "utf-8";
        }
        EncodingKind kind = AppConfig.Instance.GetProviderLanguage();
        return kind == EncodingKind.None || kind == EncodingKind.Unknown ? null : Encoding.GetEncoding((int)kind).WebName;
    }

    /// <summary>
    /// The ISO 639-2 code of the language part of a subtitle's name ("movie.en.srt" or
    /// "movie.English.srt" give "eng"); null without one.
    /// </summary>
    public string GetLanguageCode(string subtitlePath)
    {
        string part = Path.GetExtension(Path.GetFileNameWithoutExtension(subtitlePath)).TrimStart('.');
        Language language = Language.GetLanguage(part)
            ?? Language.GetAllLanguages().FirstOrDefault(l => string.Equals(EnglishName(l.GetCode()), part, StringComparison.OrdinalIgnoreCase));
        return language != null ? language.GetSearchCode() : null;
    }

    /// <summary>
    /// The (address, SHA-1) of the ffmpeg tool. The program hides where it comes from, so it stays
    /// unset and the convert windows say they cannot download it.
    /// </summary>
    public Task<Tuple<string, string>> GetToolSourceAsync()
    {
        return Task.FromResult<Tuple<string, string>>(null);
    }

    public string[] DirGetDirectories(string path)
    {
        return fileSystem.ListEntries(path);
    }

    public bool DirExists(string path)
    {
        return fileSystem.IsDirectory(path);
    }

    public bool FileExists(string path)
    {
        return fileSystem.IsFile(path);
    }

    public bool FileAccessIsAllowed(string path, bool write)
    {
        try
        {
            using (File.Open(path, FileMode.Open, write ? FileAccess.ReadWrite : FileAccess.Read, FileShare.ReadWrite))
            {
                return true;
            }
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// True when the folder's entries hold a subtitle of the video.
    /// </summary>
    public bool IsAlreadyTranslatedFile(string path, string[] contents)
    {
        return contents.Any(entry => IsSubtitleOf(entry, path));
    }

    /// <summary>
    /// Watches the folders the settings name, each with a scan that opens its new videos, and
    /// stops watching the ones no longer named.
    /// </summary>
    public void ReloadSettings()
    {
        string[] folders = AppConfig.Instance.GetWatchFolders();
        lock (watched)
        {
            foreach (string folder in watched.Keys.Except(folders).ToList())
            {
                platform.UnwatchFolder(folder);
                watched[folder].Cancel();
                watched.Remove(folder);
            }
            foreach (string folder in folders.Except(watched.Keys).ToList())
            {
                platform.WatchFolder(folder, change => OnFolderChanged(folder, change));
                Scan(folder);
            }
        }
    }

    private void Scan(string folder)
    {
        var known = new HashSet<string>(GetRequests().Select(r => r.Filename));
        var scan = new DirectoryScan(folder, this, known, OnScanComplete);
        lock (watched)
        {
            watched[folder] = scan;
        }
        scan.Start();
    }

    private void OnFolderChanged(string folder, FileChangeEvent change)
    {
        if (change.Kind == FileChangeKind.Created)
        {
            Scan(folder);
        }
        else if (change.Kind == FileChangeKind.Changed && FindRequest(change.Path) != null)
        {
            platform.RunOnUiThread(() => events.ShowFileChangedNotification(folder, change.Path));
        }
    }

    private void OnScanComplete(DirectoryScan scan)
    {
        if (scan.IsCancelled())
        {
            return;
        }
        platform.RunOnUiThread(() =>
        {
            List<ConfigFile> opened = Open(scan.GetResults());
            if (opened.Count > 0)
            {
                events.ShowFilesOpenedNotification(scan.GetPath(), opened.Select(r => r.Filename).ToArray());
            }
        });
    }

    /// <summary>
    /// Searches the video again, opening it first when it is not in the list.
    /// </summary>
    internal Task VerifyAsync(string path, bool notify)
    {
        ConfigFile request = FindRequest(path);
        if (request == null)
        {
            List<ConfigFile> opened = Open(new[] { path });
            if (notify && opened.Count > 0)
            {
                events.ShowFilesOpenedNotification(path, new[] { path });
            }
        }
        else
        {
            ProcessRequest(request, true);
        }
        return Task.CompletedTask;
    }
}

/// <summary>
/// A found subtitle offered for a video (the item picker lists them); applying it saves it beside
/// the video through the running session.
/// </summary>
public sealed class FileItem
{
    private readonly Subtitle subtitle;

    public FileItem(Subtitle subtitle)
    {
        this.subtitle = subtitle;
    }

    public void Apply(string filename)
    {
        ConfigFile request = AppHost.Current != null ? AppHost.Current.FindRequest(filename) : null;
        if (request != null)
        {
            Task apply = AppHost.Current.ApplySubtitleAsync(request, subtitle, true, true);
        }
    }

    public override string ToString()
    {
        return subtitle.ToString();
    }
}

internal static class FileVerifier
{
    /// <summary>
    /// Searches a file again through the running session; the results arrive through the
    /// request's change event.
    /// </summary>
    public static Task VerifyAsync(string path, object owner, bool notify)
    {
        return AppHost.Current != null ? AppHost.Current.VerifyAsync(path, notify) : Task.CompletedTask;
    }
}
