/*
 * Shows the configured watch folders in a sorted list and lets the user add one through a folder
 * browser or remove the selected one. Each change is written to AppConfig.Instance first. Adding
 * then reloads the whole list from config, while removing only drops that item from the list. Each
 * folder is wrapped in a FolderEntry whose display text, shortened relative to a root path, is
 * also the sort key.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace App
{
    public sealed partial class RequestsOptionsPage : UserControl
    {
        public RequestsOptionsPage()
        {
            InitializeComponent();
            this.LoadFolders();
        }

        private void LoadFolders()
        {
            // Clearing first makes this a full reload, so it can run again after each add without
            // duplicating entries.
            this.FolderList.Items.Clear();

            var requests = new List<FolderEntry>();
            var f = AppConfig.Instance.GetWatchFolders();
            if (f != null)
            {
                foreach (var folder in f)
                {
                    var r = new FolderEntry();
                    r.SetPath(folder);
                    requests.Add(r);
                }
            }

            // Sorting on ToString orders by the shortened display text in the current culture, not
            // by the full path, so two folders can swap places relative to their raw paths.
            requests.Sort((a, b) => string.Compare(a.ToString(), b.ToString(), StringComparison.CurrentCulture));
            foreach (var add in requests)
            {
                this.FolderList.Items.Add(add);
            }
        }

        private void RequestsWatchFolderBrowseButton(object sender, RoutedEventArgs e)
        {
            using var d = new System.Windows.Forms.FolderBrowserDialog();
            if (d.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            AppConfig.Instance.AddWatchFolder(d.SelectedPath);
            // Reloading instead of inserting puts the new folder in its sorted position.
            this.LoadFolders();
        }

        private void FolderList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, so Remove is usable only while an item
            // is selected.
            this.RemoveButton.IsEnabled = this.FolderList.SelectedIndex >= 0;
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            var entry = this.FolderList.SelectedItem as FolderEntry;
            if (entry != null)
            {
                AppConfig.Instance.RemoveWatchFolder(entry.GetPath());
                this.FolderList.Items.Remove(entry);
            }
        }

        private sealed class FolderEntry
        {
            private string path;

            public string GetPath()
            {
                return this.path;
            }

            public void SetPath(string value)
            {
                this.path = value;
            }

            public override string ToString()
            {
                // The root comes from a resource string and has its environment variables expanded
                // on every call. A path that starts with that root and is longer than it is shown
                // with the root cut off. If the remainder then starts with a second resource
                // string, its first character is also dropped. Any other path, including one
                // exactly equal to the root, is shown in full.
                var root = Environment.ExpandEnvironmentVariables(ResourceStrings.Get(-342213212));
                if (!string.IsNullOrEmpty(root)
                    && this.GetPath().StartsWith(root, StringComparison.Ordinal)
                    && this.GetPath().Length > root.Length)
                {
                    var relative = this.GetPath().Substring(root.Length);
                    if (relative.StartsWith(ResourceStrings.Get(-342213248), StringComparison.Ordinal))
                        relative = relative.Substring(1);
                    return relative;
                }

                return this.GetPath();
            }
        }
    }
}
