/*
 * Shows subtitle links by display name and lets the user pick one. A caller passes the links to
 * SetSubtitleLinks, shows the window, then reads GetSelectedLink after it closes. It holds the
 * chosen link, or null when Cancel was pressed or nothing was accepted. Double-click and OK both
 * go through AcceptSelection, which maps the selected name back to its link and closes the window.
 */
using MahApps.Metro.Controls;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using System;

namespace App.Login
{
    /// <summary>
    /// Interaction logic for SubtitlePickerWindow.xaml
    /// </summary>
    public sealed partial class SubtitlePickerWindow : MetroWindow
    {
        private string[] subtitleLinks;
        /// <summary>
        /// Maps each display name to its link and is rebuilt by each PopulateList. If a name
        /// appears twice, only the last link for it is kept.
        /// </summary>
        private Dictionary<string, string> linksByName;
        private string selectedLink;

        public SubtitlePickerWindow()
        {
            InitializeComponent();
            BorderThickness = new Thickness(1);
            BorderBrush = null;
            GlowBrush = FindResource(StringResolver.Resolve(1282395638)) as System.Windows.Media.SolidColorBrush;
        }

        public string GetSelectedLink()
        {
            return selectedLink;
        }

        private void SetSelectedLink(string s)
        {
            selectedLink = s;
        }

        public string[] GetSubtitleLinks()
        {
            return subtitleLinks;
        }

        public void SetSubtitleLinks(string[] ns)
        {
            subtitleLinks = ns;
            PopulateList();
        }

        private void PopulateList()
        {
            SubtitleList.Items.Clear();
            // Relies on the names coming back in the same order as subtitleLinks, one per link.
            // The map is filled before sorting so that index i still pairs a name with its link.
            // For example, links [a, b] named [German, English] map German to a and English to b,
            // and are listed as English, German.
            List<string> names = new List<string>(AppConfig.GetLanguageDisplayNames(subtitleLinks));
            linksByName = new Dictionary<string, string>();
            for (int i = 0; i < subtitleLinks.Length; i++)
                linksByName[names[i]] = subtitleLinks[i];
            names.Sort();
            foreach (string name in names)
                SubtitleList.Items.Add(name);
        }

        private void AcceptSelection()
        {
            if (SubtitleList.SelectedIndex >= 0)
            {
                string n = SubtitleList.SelectedItem as string;
                string id;
                // An empty or unmapped name leaves the window open with no link set.
                if (!string.IsNullOrEmpty(n) && linksByName != null && linksByName.TryGetValue(n, out id))
                {
                    SetSelectedLink(id);
                    Close();
                }
            }
        }

        private void SubtitleList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // OK is enabled only while an item is selected.
            OkButton.IsEnabled = SubtitleList.SelectedIndex >= 0;
        }

        private void SubtitleList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            AcceptSelection();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            AcceptSelection();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            SetSelectedLink(null);
            Close();
        }
    }
}
