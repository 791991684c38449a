using System.Collections.Specialized;
using System.Configuration;

namespace Subtitles.Properties
{
    /// <summary>
    /// The user's stored options; AppConfig reads and writes them.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool SettingsNeedUpdate
        {
            get { return (bool)this["SettingsNeedUpdate"]; }
            set { this["SettingsNeedUpdate"] = value; }
        }

        [UserScopedSetting, SettingsSerializeAs(SettingsSerializeAs.Binary)]
        public StringDictionary ArbitrarySettings
        {
            get { return (StringDictionary)this["ArbitrarySettings"]; }
            set { this["ArbitrarySettings"] = value; }
        }

        [UserScopedSetting]
        public string[] Languages
        {
            get { return (string[])this["Languages"]; }
            set { this["Languages"] = value; }
        }

        [UserScopedSetting]
        public string[] WatchFolders
        {
            get { return (string[])this["WatchFolders"]; }
            set { this["WatchFolders"] = value; }
        }

        [UserScopedSetting]
        public string[] RecentFiles
        {
            get { return (string[])this["RecentFiles"]; }
            set { this["RecentFiles"] = value; }
        }

        [UserScopedSetting]
        public string[] FavoriteFiles
        {
            get { return (string[])this["FavoriteFiles"]; }
            set { this["FavoriteFiles"] = value; }
        }

        [UserScopedSetting]
        public string[] LastOpenedFiles
        {
            get { return (string[])this["LastOpenedFiles"]; }
            set { this["LastOpenedFiles"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool RecentListEnabled
        {
            get { return (bool)this["RecentListEnabled"]; }
            set { this["RecentListEnabled"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool AutoSearch
        {
            get { return (bool)this["AutoSearch"]; }
            set { this["AutoSearch"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool KeepSubtitles
        {
            get { return (bool)this["KeepSubtitles"]; }
            set { this["KeepSubtitles"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool CloseToTaskbar
        {
            get { return (bool)this["CloseToTaskbar"]; }
            set { this["CloseToTaskbar"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("Text")]
        public LanguageSource ProviderFormat
        {
            get { return (LanguageSource)this["ProviderFormat"]; }
            set { this["ProviderFormat"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool ProviderNameFormat
        {
            get { return (bool)this["ProviderNameFormat"]; }
            set { this["ProviderNameFormat"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("None")]
        public EncodingKind ProviderLanguage
        {
            get { return (EncodingKind)this["ProviderLanguage"]; }
            set { this["ProviderLanguage"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("Original")]
        public DisplayMode ProviderTranslate
        {
            get { return (DisplayMode)this["ProviderTranslate"]; }
            set { this["ProviderTranslate"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("3")]
        public int ConvertLimit
        {
            get { return (int)this["ConvertLimit"]; }
            set { this["ConvertLimit"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool RepeatOnEnd
        {
            get { return (bool)this["RepeatOnEnd"]; }
            set { this["RepeatOnEnd"] = value; }
        }
    }
}
