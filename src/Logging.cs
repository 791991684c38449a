using System;
using System.Configuration;

/// <summary>
/// The program's log: a FileLogger that writes to the console, and to the log file on the desktop
/// when that file exists.
/// </summary>
internal static class Logging
{
    private static string applicationName;
    private static bool enabled;
    private static FileLogger logger;

    public static void SetApplicationName(string name)
    {
        applicationName = name;
    }

    public static void SetEnabled(bool value)
    {
        enabled = value;
    }

    public static void Initialize()
    {
        logger = enabled ? FileLogger.CreateOnDesktop() : null;
        if (logger != null)
        {
            logger.LogInfo("{0} started", applicationName);
        }
    }

    /// <summary>
    /// Null until Initialize has run with logging enabled.
    /// </summary>
    public static FileLogger GetLogger()
    {
        return logger;
    }
}

/// <summary>
/// Where the session reports failures: to the log.
/// </summary>
public class ErrorReporter
{
    public virtual void Report(string context, Exception error)
    {
        FileLogger logger = Logging.GetLogger();
        if (logger != null)
        {
            logger.LogWarning("{0}: {1}", context, error);
        }
    }
}

internal static class AppConfiguration
{
    /// <summary>
    /// The addresses to check for updates, from the "UpdateUrls" entry of the program's
    /// configuration file (separated by ';'); none when it is not set.
    /// </summary>
    public static string[] GetUpdateUrls()
    {
        string urls = ConfigurationManager.AppSettings["UpdateUrls"];
        return string.IsNullOrEmpty(urls) ? new string[0] : urls.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
    }
}

internal static class ConfigDefaults
{
    public static string SettingsAppDataSuffix { get; set; }
}

public sealed class DefaultPathService : IPathService
{
}

public sealed class DefaultStateService : IStateService
{
}

public sealed class DefaultSettingsStore : ISettingsStore
{
}
