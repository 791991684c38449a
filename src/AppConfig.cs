using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Subtitles.Properties;

/// <summary>
/// The settings store: the user's options on Subtitles.Properties.Settings. Each change is saved
/// at once and raises the settings-changed handlers.
/// </summary>
public sealed class AppConfig
{
    private static readonly AppConfig instance = new AppConfig();
    private const int RecentFilesCount = 10;
    private EventHandler settingsChanged;

    public static AppConfig Instance
    {
        get { return instance; }
    }

    private static Settings Store
    {
        get { return Settings.Default; }
    }

    public void AddSettingsChanged(EventHandler handler)
    {
        settingsChanged += handler;
    }

    private void Save()
    {
        Store.Save();
        EventHandler handler = settingsChanged;
        if (handler != null)
        {
            handler(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The preferred language codes in order; the user's own language until some are set.
    /// </summary>
    public string[] GetLanguages()
    {
        if (Store.Languages == null)
        {
            return Language.GetDefaultLanguages().Select(l => l.GetCode()).ToArray();
        }
        return (string[])Store.Languages.Clone();
    }

    public void SetLanguages(string[] codes)
    {
        Store.Languages = codes;
        Save();
    }

    public void AddLanguage(string code)
    {
        if (!string.IsNullOrEmpty(code) && !GetLanguages().Contains(code))
        {
            SetLanguages(GetLanguages().Concat(new[] { code }).ToArray());
        }
    }

    public string[] GetAvailableLanguages()
    {
        return Language.GetAllLanguages().Select(l => l.GetCode()).ToArray();
    }

    /// <summary>
    /// The language's name in the user's language; a code the framework does not know stays as it
    /// is.
    /// </summary>
    public static string GetLanguageDisplayName(string code)
    {
        try
        {
            return new CultureInfo(code).DisplayName;
        }
        catch (CultureNotFoundException)
        {
            return code;
        }
    }

    public static string[] GetLanguageDisplayNames(string[] codes)
    {
        return codes.Select(GetLanguageDisplayName).ToArray();
    }

    public string[] GetWatchFolders()
    {
        return Store.WatchFolders ?? new string[0];
    }

    public void AddWatchFolder(string path)
    {
        if (!GetWatchFolders().Contains(path))
        {
            Store.WatchFolders = GetWatchFolders().Concat(new[] { path }).ToArray();
            Save();
        }
    }

    public void RemoveWatchFolder(string path)
    {
        Store.WatchFolders = GetWatchFolders().Where(f => f != path).ToArray();
        Save();
    }

    /// <summary>
    /// Newest first, each file once, at most ten.
    /// </summary>
    public string[] GetRecentFiles()
    {
        return Store.RecentFiles ?? new string[0];
    }

    public void AddRecentFile(string path)
    {
        Store.RecentFiles = new[] { path }.Concat(GetRecentFiles().Where(f => f != path)).Take(RecentFilesCount).ToArray();
        Save();
    }

    public void ClearRecentFiles()
    {
        Store.RecentFiles = new string[0];
        Save();
    }

    public string[] GetFavoriteFiles()
    {
        return Store.FavoriteFiles ?? new string[0];
    }

    public string[] GetLastOpenedFiles()
    {
        return Store.LastOpenedFiles ?? new string[0];
    }

    public bool IsRecentListEnabled()
    {
        return Store.RecentListEnabled;
    }

    /// <summary>
    /// Opened files are searched at once.
    /// </summary>
    public bool GetAutoSearch()
    {
        return Store.AutoSearch;
    }

    public void SetAutoSearch(bool value)
    {
        Store.AutoSearch = value;
        Save();
    }

    /// <summary>
    /// A request keeps its found subtitles after one is saved.
    /// </summary>
    public bool GetKeepSubtitles()
    {
        return Store.KeepSubtitles;
    }

    public void SetKeepSubtitles(bool value)
    {
        Store.KeepSubtitles = value;
        Save();
    }

    public bool GetCloseToTaskbar()
    {
        return Store.CloseToTaskbar;
    }

    /// <summary>
    /// The most searches that run at once.
    /// </summary>
    public int GetConvertLimit()
    {
        return Store.ConvertLimit;
    }

    /// <summary>
    /// A search that fails is repeated once.
    /// </summary>
    public bool GetRepeatOnEnd()
    {
        return Store.RepeatOnEnd;
    }

    public LanguageSource GetProviderFormat()
    {
        return Store.ProviderFormat;
    }

    public void SetProviderFormat(LanguageSource value)
    {
        Store.ProviderFormat = value;
        Save();
    }

    /// <summary>
    /// With a language part in the names, whether the first preferred language gets it too;
    /// without, its subtitle takes the video's plain name.
    /// </summary>
    public bool GetProviderNameFormat()
    {
        return Store.ProviderNameFormat;
    }

    public void SetProviderNameFormat(bool value)
    {
        Store.ProviderNameFormat = value;
        Save();
    }

    /// <summary>
    /// The encoding saved subtitles are converted to; None keeps the service's bytes.
    /// </summary>
    public EncodingKind GetProviderLanguage()
    {
        return Store.ProviderLanguage;
    }

    public void SetProviderLanguage(EncodingKind value)
    {
        Store.ProviderLanguage = value;
        Save();
    }

    public DisplayMode GetProviderTranslate()
    {
        return Store.ProviderTranslate;
    }

    public void SetProviderTranslate(DisplayMode value)
    {
        Store.ProviderTranslate = value;
        Save();
    }
}
