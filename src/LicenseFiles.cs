using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal static class LicenseFiles
{
    /// <summary>
    /// Writes the settings file only when it is absent, so an existing file is never overwritten.
    /// Always returns true.
    /// </summary>
    public static bool Install(string path)
    {
        string baseFolder = GetBaseFolder(path);
        // File.Exists is false for a directory, so CreateDirectory always runs. It does nothing
        // when the folder already exists.
        if (!File.Exists(baseFolder))
        {
            Directory.CreateDirectory(baseFolder);
        }
        string configFile = GetConfigFile(path);
        if (!File.Exists(configFile))
        {
            MemoryStream memoryStream = new MemoryStream();
            System.IO.Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(StringResolver.Resolve(1282398745));
            try
            {
                manifestResourceStream.CopyTo(memoryStream);
            }
            finally
            {
                manifestResourceStream?.Dispose();
            }
            string content = System.Text.Encoding.UTF8.GetString(memoryStream.ToArray());
            string storageFolder = GetStorageFolder(path);
            if (!File.Exists(storageFolder))
            {
                Directory.CreateDirectory(storageFolder);
            }
            // Fills the template placeholders with the default root and the storage folder, then
            // writes the result as UTF-8.
            content = content.Replace(StringResolver.Resolve(1282398734), GetDefaultRoot());
            content = content.Replace(StringResolver.Resolve(1282399231), storageFolder);
            File.WriteAllBytes(configFile, System.Text.Encoding.UTF8.GetBytes(content));
        }
        return true;
    }

    /// <summary>
    /// Two keys map to the same base folder. The third maps to the settings file path.
    /// </summary>
    public static IDictionary<string, string> BuildPathMap(string path)
    {
        string text = GetBaseFolder(path);
        return new Dictionary<string, string>
        {
            {
                StringResolver.Resolve(1282399215),
                text
            },
            {
                StringResolver.Resolve(1282399189),
                text
            },
            {
                StringResolver.Resolve(1282399161),
                GetConfigFile(path)
            }
        };
    }

    private static string GetBaseFolder(string path)
    {
        return Path.Combine(Path.GetDirectoryName(path), StringResolver.Resolve(1282399148));
    }

    private static string GetConfigFile(string path)
    {
        return Path.Combine(GetBaseFolder(path), StringResolver.Resolve(1282399135));
    }

    private static string GetDefaultRoot()
    {
        if (PlatformChecks.IsUnix(System.Environment.OSVersion.Platform))
        {
            return StringResolver.Resolve(1282399118);
        }
        // An unset or empty environment variable falls back to a fixed default before the
        // subfolder is appended.
        string text = System.Environment.GetEnvironmentVariable(StringResolver.Resolve(1282399093));
        if (string.IsNullOrEmpty(text))
        {
            text = StringResolver.Resolve(1282399072);
        }
        return Path.Combine(text, StringResolver.Resolve(1282399059));
    }

    private static string GetStorageFolder(string path)
    {
        return Path.Combine(GetBaseFolder(path), StringResolver.Resolve(1282399055));
    }
}
