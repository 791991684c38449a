using System;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;

/// <summary>
/// The program-wide commands of the shells' menus.
/// </summary>
internal static class AppLifetime
{
    /// <summary>
    /// Asks each update address the session was given for the newest version: its answer's first
    /// line is the version, the second where to download it. A newer one is offered to the user.
    /// </summary>
    public static async void CheckForUpdates()
    {
        var window = Application.Current.MainWindow as MetroWindow;
        if (AppHost.Current == null || window == null)
        {
            return;
        }
        Version running = Assembly.GetExecutingAssembly().GetName().Version;
        foreach (string url in AppHost.Current.GetUpdateUrls())
        {
            string[] lines;
            try
            {
                using (var client = new HttpClient())
                {
                    lines = (await client.GetStringAsync(url)).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                }
            }
            catch (HttpRequestException)
            {
                continue;
            }
            Version newest;
            if (lines.Length > 1 && Version.TryParse(lines[0].Trim(), out newest) && newest > running)
            {
                var settings = new MetroDialogSettings { AffirmativeButtonText = AppStrings.Yes, NegativeButtonText = AppStrings.No };
                if (await window.ShowMessageAsync(AppStrings.ProductName, string.Format(AppStrings.UpdateAvailableFormat(), newest), MessageDialogStyle.AffirmativeAndNegative, settings) == MessageDialogResult.Affirmative)
                {
                    Process.Start(lines[1].Trim());
                }
                return;
            }
        }
        await window.ShowMessageAsync(AppStrings.ProductName, AppStrings.NoUpdateFound());
    }
}

internal static class AppCommands
{
    /// <summary>
    /// "Settings": opens the folder that holds the program's settings and data.
    /// </summary>
    public static void Execute()
    {
        if (!string.IsNullOrEmpty(PathConfig.AppDataFolder))
        {
            System.IO.Directory.CreateDirectory(PathConfig.AppDataFolder);
            Process.Start(PathConfig.AppDataFolder);
        }
    }
}
