using System;

/// <summary>
/// Severity of an XmlParseException.
/// </summary>
public enum ErrorCode
{
    Error,
    Warning,
    Info
}

/// <summary>
/// A text encoding; each value is its Windows code page, None and Unknown are no code page.
/// </summary>
public enum EncodingKind
{
    Unknown = -1,
    None = 0,
    UTF8 = 65001,
    Latin1 = 28591,
    Latin2 = 28592,
    CP1250 = 1250,
    CP1251 = 1251,
    CP1252 = 1252,
    CP1253 = 1253,
    CP1254 = 1254,
    CP1255 = 1255,
    CP1256 = 1256,
    CP1257 = 1257,
    ShiftJIS = 932,
    ISO2022JP = 50220
}

/// <summary>
/// Which matches a search must find for each language before it stops.
/// </summary>
[Flags]
public enum SearchQueryMode
{
    ExactFileMatch = 1,
    ApproximateMatch = 2
}

public enum EntryKind
{
}

/// <summary>
/// How a found subtitle matched the video.
/// </summary>
public enum ItemKind
{
    Approximate,
    ExactFileMatch
}

/// <summary>
/// A request's state: not searched yet, searching, subtitles found, one chosen and saved, done or
/// failed.
/// </summary>
public enum EntryState
{
    None,
    Searching,
    Loaded,
    Modified,
    Finished,
    Failed
}

/// <summary>
/// The outcome of choosing a subtitle: Ok, or the service or step that failed.
/// </summary>
public enum ConfirmResult
{
    None,
    Ok,
    Local,
    ServiceA,
    ServiceB,
    GoogleV2,
    Yandex,
    Bing
}

/// <summary>
/// The outcome of embedding a subtitle with ToolProcessRunner.
/// </summary>
public enum ConversionResult
{
    Success,
    Cancelled,
    MoveFailed,
    ProcessFailed,
    ProcessStartFailed,
    SubtitleNotFound,
    SubtitleWriteFailed,
    UnsupportedOutputFormat,
    UnsupportedSubtitleFormat
}

/// <summary>
/// Which text a translated subtitle shows.
/// </summary>
public enum DisplayMode
{
    Original,
    Translated,
    Both
}

/// <summary>
/// What a saved subtitle's name carries after the video's name: nothing, the language code or the
/// language's name.
/// </summary>
public enum LanguageSource
{
    None,
    Text,
    Language
}

public enum FileChangeKind
{
    None,
    Changed,
    Created,
    Deleted,
    Renamed
}
