/*
 * Sets up the about window's border and glow, then shows the executing assembly's version in the
 * version label.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Media;

namespace App.Login
{
    public sealed partial class AboutWindow
    {
        public AboutWindow()
        {
            InitializeComponent();
            BorderThickness = new Thickness(1);
            BorderBrush = null;
            GlowBrush = FindResource("AccentColorBrush") as SolidColorBrush;

            var buildDate = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            for (int i = 0; i < 2; i++)
            {
                if (buildDate.EndsWith(".0", System.StringComparison.Ordinal))
                    buildDate = buildDate.Substring(0, buildDate.Length - 2);
            }

            VersionLabel.Content = buildDate;
        }
    }
}
