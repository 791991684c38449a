using System;
using System.Collections.Generic;

/// <summary>
/// Receives the search clients' log lines.
/// </summary>
public interface IClientObserver
{
    void LogInfo(string format, object[] args);
    void OnDebug(string format, object[] args);
    void OnError(string format, object[] args);
    void OnRequestFailed(string format, object[] args);
}

/// <summary>
/// Base of FileLogger: routes the observer's calls to its log levels.
/// </summary>
public abstract class LoggerBase : IClientObserver
{
    void IClientObserver.LogInfo(string format, object[] args)
    {
        ((FileLogger)this).LogInfo(format, args);
    }

    void IClientObserver.OnDebug(string format, object[] args)
    {
        ((FileLogger)this).LogDebug(format, args);
    }

    void IClientObserver.OnError(string format, object[] args)
    {
        ((FileLogger)this).LogWarning(format, args);
    }

    void IClientObserver.OnRequestFailed(string format, object[] args)
    {
        ((FileLogger)this).LogWarning(format, args);
    }
}

/// <summary>
/// Gives ToolProcessRunner the bytes of the subtitle file it embeds.
/// </summary>
internal interface IDocumentHost
{
    byte[] GetDocumentBytes(string path);
}

public interface SignatureProvider
{
    byte[] ComputeHmac(byte[] key, byte[] data);
}

public abstract class FileSystemBase
{
}

public interface IPathService
{
}

public interface IStateService
{
}

public interface ISettingsStore
{
}

/// <summary>
/// What the program (App) does for the core.
/// </summary>
public interface IPlatform
{
    string GetArbitrarySetting(string name);
    void SetArbitrarySetting(string name, string value);
    void WatchFolder(string path, Action<FileChangeEvent> changeHandler);
    void UnwatchFolder(string path);
    void RunOnUiThread(Action action);
}

/// <summary>
/// The file list and the notifications of the program.
/// </summary>
public interface IPlatformEvents
{
    void AddFilesToList(List<ConfigFile> files);
    void RemoveFilesFromList(List<ConfigFile> files);
    void ShowFilesOpenedNotification(string filePath, string[] filePaths);
    void ShowFileChangedNotification(string filePath, string changedFile);
}

public sealed class FileChangeEvent
{
    public FileChangeEvent(string path, FileChangeKind kind)
    {
        Path = path;
        Kind = kind;
    }

    public string Path { get; }

    public FileChangeKind Kind { get; }
}

internal sealed class ElementException : Exception
{
    public ElementException(string message) : base(message)
    {
    }
}

internal static class PlatformChecks
{
    public static bool IsUnix(PlatformID platform)
    {
        return platform == PlatformID.Unix || platform == PlatformID.MacOSX;
    }
}
