/*
 * Builds an about window with a one-pixel border and a glow brush from the window resources, then
 * shows the executing assembly's version after trimming endings from it.
 */
using System;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Media;
using MahApps.Metro.Controls;

namespace App {
    public sealed partial class AboutWindow : MetroWindow {
        public AboutWindow() {
            InitializeComponent();
            BorderThickness = new System.Windows.Thickness(1.0);
            BorderBrush = null;
            GlowBrush = FindResource(ResourceStrings.Get(-342215497)) as SolidColorBrush;
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // Each pass removes the last two characters only when the string ends with the suffix
            // from ResourceStrings, so at most two such endings are dropped.
            for (int pass = 0; pass < 2; pass++) {
                if (version.EndsWith(ResourceStrings.Get(-342214501), StringComparison.Ordinal)) {
                    version = version.Substring(0, version.Length - 2);
                }
            }
            VersionLabel.Content = version;
        }
    }
}
