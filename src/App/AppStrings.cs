using System.Resources;

/// <summary>
/// The program's UI texts, read from AppStrings.resx beside this file.
/// </summary>
internal static class AppStrings
{
    private static readonly ResourceManager resourceManager = new ResourceManager("Subtitles.App.AppStrings", typeof(AppStrings).Assembly);

    private static string Get(string name)
    {
        return resourceManager.GetString(name);
    }

    public static string Yes
    {
        get { return Get("Yes"); }
    }

    public static string No
    {
        get { return Get("No"); }
    }

    public static string RemoveWebService
    {
        get { return Get("RemoveWebService"); }
    }

    public static string GoogleTranslateFailed
    {
        get { return Get("GoogleTranslateFailed"); }
    }

    public static string YandexTranslateFailed
    {
        get { return Get("YandexTranslateFailed"); }
    }

    public static string BingTranslateFailed
    {
        get { return Get("BingTranslateFailed"); }
    }

    public static string LocalFailed
    {
        get { return Get("LocalFailed"); }
    }

    public static string ServiceFailedFormat
    {
        get { return Get("ServiceFailedFormat"); }
    }

    public static string AutoTranslateFailed
    {
        get { return Get("AutoTranslateFailed"); }
    }

    public static string ProviderNameFormatDisabledTooltip()
    {
        return Get("ProviderNameFormatDisabledTooltip");
    }

    public static string NoSubtitleChosen()
    {
        return Get("NoSubtitleChosen");
    }

    public static string StopAndClose()
    {
        return Get("StopAndClose");
    }

    public static string KeepConverting()
    {
        return Get("KeepConverting");
    }

    public static string ConversionRunningMessage()
    {
        return Get("ConversionRunningMessage");
    }

    public static string SaveVideoTitle()
    {
        return Get("SaveVideoTitle");
    }

    public static string TargetIsSourceMessage()
    {
        return Get("TargetIsSourceMessage");
    }

    public static string OpenSubtitleTitle()
    {
        return Get("OpenSubtitleTitle");
    }

    public static string DownloadingTool()
    {
        return Get("DownloadingTool");
    }

    public static string DownloadOf()
    {
        return Get("DownloadOf");
    }

    public static string ToolDownloadFailed()
    {
        return Get("ToolDownloadFailed");
    }

    public static string EmbeddingSubtitle()
    {
        return Get("EmbeddingSubtitle");
    }

    public static string RemainingFormat()
    {
        return Get("RemainingFormat");
    }

    public static string Ok()
    {
        return Get("Ok");
    }

    public static string ErrorTitle()
    {
        return Get("ErrorTitle");
    }

    public static string ConversionCancelled()
    {
        return Get("ConversionCancelled");
    }

    public static string UnsupportedFormat()
    {
        return Get("UnsupportedFormat");
    }

    public static string SubtitleWriteFailed()
    {
        return Get("SubtitleWriteFailed");
    }

    public static string TargetInUse()
    {
        return Get("TargetInUse");
    }

    public static string SubtitleMissing()
    {
        return Get("SubtitleMissing");
    }

    public static string ToolStartFailed()
    {
        return Get("ToolStartFailed");
    }

    public static string ConversionFailed()
    {
        return Get("ConversionFailed");
    }

    public static string ProductName
    {
        get { return Get("ProductName"); }
    }

    public static string GetOpenDialogTitle()
    {
        return Get("GetOpenDialogTitle");
    }

    public static string GetSingleSubtitleTitle()
    {
        return Get("GetSingleSubtitleTitle");
    }

    public static string GetSubtitleCountTitleFormat()
    {
        return Get("GetSubtitleCountTitleFormat");
    }

    public static string DiscountTitleFormat()
    {
        return Get("DiscountTitleFormat");
    }

    public static string DiscountMessageFormat()
    {
        return Get("DiscountMessageFormat");
    }

    public static string FileChangedTitleFormat()
    {
        return Get("FileChangedTitleFormat");
    }

    public static string FilesOpenedTitleFormat()
    {
        return Get("FilesOpenedTitleFormat");
    }

    public static string SingleFileOpenedFormat()
    {
        return Get("SingleFileOpenedFormat");
    }

    public static string MultipleFilesOpenedFormat()
    {
        return Get("MultipleFilesOpenedFormat");
    }

    public static string ProductDescription()
    {
        return Get("ProductDescription");
    }

    public static string ProductTitleFormat()
    {
        return Get("ProductTitleFormat");
    }

    public static string UpdateAvailableFormat()
    {
        return Get("UpdateAvailableFormat");
    }

    public static string NoUpdateFound()
    {
        return Get("NoUpdateFound");
    }
}
