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
}
