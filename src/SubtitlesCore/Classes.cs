/*
 * Defines JSON data contracts for configuration, coupons, an ffmpeg download, file hash checks,
 * text and timing replacement rules, and player apps. Only PlayerApp has behavior: a static list
 * of apps, seeded with the VLC() entry, answers IsValid and Default. Assigning Platform starts an
 * asynchronous refresh that sends a signed request through ApiClient2. If the response parses to a
 * list holding any apps, that list replaces the current one and the raw JSON is saved as an
 * arbitrary platform setting. When the request returns no bytes, the saved JSON is parsed instead.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Net.Http;

namespace SubtitlesCore
{
    [DataContract]
    class CoreConfig
    {
        [DataMember(Name = "expires-in")]
        internal int ExpiresIn = 0;
        /// <summary>
        /// Has no DataMember, so reading JSON leaves it at its default; only ExpiresIn comes from
        /// the payload.
        /// </summary>
        internal DateTime Expires;
        [DataMember(Name = "providers")]
        internal string[] Providers = null;
        [DataMember(Name = "token")]
        internal string Token;
        [DataMember(Name = "token2")]
        internal string Token2;
        [DataMember(Name = "token3")]
        internal string Token3;
        [DataMember(Name = "key")]
        internal string Key;
        [DataMember(Name = "h")]
        internal string Hashes = null;
    }

    [DataContract]
    public class Coupon
    {
        [DataMember(Name = "code")]
        public string Code { get; set; }

        [DataMember(Name = "percent")]
        public int Percent { get; set; }
    }

    [DataContract]
    class FFMpeg
    {
        [DataMember(Name = "url")]
        internal string Url;
        [DataMember(Name = "sha1")]
        internal string Sha1;
    }

    /// <summary>
    /// Pairs a relative path (p) with a hash string (h).
    /// </summary>
    [DataContract]
    class HashCheck
    {
        [DataMember(Name = "p")]
        internal string RelativePath;
        [DataMember(Name = "h")]
        internal string Hash;
    }

    [DataContract]
    class PlayerApp
    {
        /// <summary>
        /// Used by VLC(); the JSON serializer creates instances without running this constructor.
        /// </summary>
        internal PlayerApp(string name, string iconUrl, string downloadUrl)
        {
            Name = name;
            IconUrl = iconUrl;
            DownloadUrl = downloadUrl;
        }

        /// <summary>
        /// Starts with the VLC() entry so that IsValid and Default have data before any refresh
        /// finishes.
        /// </summary>
        private static List<PlayerApp> apps = new List<PlayerApp>() { PlayerApp.VLC() };
        private static IPlatform platform;
        public static IPlatform Platform
        {
            get { return platform; }
            set
            {
                // Each assignment starts a new refresh, and the setter does not wait for it.
                platform = value;
                updateAvailableApps();
            }
        }

        [DataMember(Name = "name")]
        public string Name
        {
            get;
            internal set;
        }
        [DataMember(Name = "icon_url")]
        public string IconUrl
        {
            get;
            internal set;
        }
        [DataMember(Name = "download_url")]
        public string DownloadUrl
        {
            get;
            internal set;
        }

        public static PlayerApp VLC()
        {
            return new PlayerApp(StringResolver.Resolve(1282403317), StringResolver.Resolve(1282403311), StringResolver.Resolve(1282403223));
        }

        /// <summary>
        /// Compares the path's file name without its extension, ignoring case, to each app's Name.
        /// For example, C:\Tools\Player.EXE yields Player, which matches an app named player.
        /// </summary>
        public static bool IsValid(string appPath)
        {
            if (apps != null)
            {
                string fileName = Path.GetFileNameWithoutExtension(appPath);
                foreach (PlayerApp current in apps)
                {
                    if (string.Equals(current.Name, fileName, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first app, or null only if the list is empty.
        /// </summary>
        public static PlayerApp Default()
        {
            if (apps != null && apps.Count > 0)
            {
                return apps[0];
            }
            return null;
        }

        private static async void updateAvailableApps()
        {
            var array = await ApiClient2.PutSignedRequestAsync(PlayerApp.platform, StringResolver.Resolve(1282402832));
            if (array != null && array.Item1 != null && array.Item1.Length > 0)
            {
                if (deserializeJsonApps(array.Item1))
                {
                    // Caches the raw response only after it has parsed into a non-empty list.
                    PlayerApp.platform.SetArbitrarySetting(StringResolver.Resolve(1282402829), System.Text.Encoding.UTF8.GetString(array.Item1, 0, array.Item1.Length));
                }
            }
            else
            {
                // Falls back to the cached JSON only when the request returned nothing. A response
                // that fails to parse leaves the current list as it is.
                string text = PlayerApp.platform.GetArbitrarySetting(StringResolver.Resolve(1282402829));
                if (!string.IsNullOrEmpty(text))
                {
                    deserializeJsonApps(System.Text.Encoding.UTF8.GetBytes(text));
                }
            }
        }

        /// <summary>
        /// Replaces apps and returns true only when the bytes parse to at least one app. A
        /// SerializationException is swallowed, while other exceptions propagate.
        /// </summary>
        private static bool deserializeJsonApps(byte[] data)
        {
            if (data != null && data.Length > 0)
            {
                DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(PlayerApp.AppsContainer));
                try
                {
                    PlayerApp.AppsContainer appsContainer = dataContractJsonSerializer.ReadObject(new MemoryStream(data)) as PlayerApp.AppsContainer;
                    if (appsContainer != null && appsContainer.Apps != null && appsContainer.Apps.Count > 0)
                    {
                        PlayerApp.apps = appsContainer.Apps;
                        return true;
                    }
                }
                catch (SerializationException)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Wraps the list under the JSON key apps.
        /// </summary>
        [DataContract]
        internal class AppsContainer
        {
            [DataMember(Name = "apps")]
            internal List<PlayerApp> Apps;
        }
    }

    /// <summary>
    /// Groups text rules under the key text and timing rules under the key timing.
    /// </summary>
    [DataContract]
    class Replacements
    {
        [DataMember(Name = "text")]
        internal TextReplacement[] TextReplacements;
        [DataMember(Name = "timing")]
        internal TimingReplacement[] TimingReplacements;
    }

    [DataContract]
    class TextReplacement
    {
        [DataMember(Name = "regexp")]
        internal bool IsRegexp;
        [DataMember(Name = "search")]
        internal string Search;
        [DataMember(Name = "replacement")]
        internal string Replacement;
        [DataMember(Name = "delete_block")]
        internal bool DeleteBlock;
    }

    /// <summary>
    /// A timing rule of Replacements; nothing reads its fields yet.
    /// </summary>
    [DataContract]
    class TimingReplacement
    {
    }
}
