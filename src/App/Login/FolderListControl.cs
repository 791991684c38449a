/*
 * Shows the configured watch folders in a list and lets the user add or remove them, writing each
 * change through to AppConfig.Instance. LoadFolders rebuilds the list from the configuration,
 * sorted by display text, on construction and after each add, while removal updates the
 * configuration and drops the one item in place. Each item keeps its full path, and its ToString
 * supplies the shorter text shown.
 */
namespace App.Login
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;

    public sealed partial class FolderListControl : UserControl
    {
        public FolderListControl()
        {
            // InitializeComponent must run first because it creates folderList, which LoadFolders
            // fills.
            this.InitializeComponent();
            this.LoadFolders();
        }

        private void LoadFolders()
        {
            // Clearing first keeps a reload after an add from duplicating entries.
            this.folderList.Items.Clear();
            List<FolderEntry> entries = new List<FolderEntry>();
            string[] folders = AppConfig.Instance.GetWatchFolders();
            // A null array from the configuration leaves the list empty.
            if (folders != null)
            {
                foreach (string folder in folders)
                {
                    FolderEntry entry = new FolderEntry();
                    entry.SetPath(folder);
                    entries.Add(entry);
                }
            }
            // Items are ordered by their shown text, so shortened entries sort by their relative
            // form.
            entries.Sort((a, b) => string.Compare(a.ToString(), b.ToString(), StringComparison.CurrentCulture));
            foreach (FolderEntry entry in entries)
            {
                this.folderList.Items.Add(entry);
            }
        }

        private void OnRemoveClick(object sender, RoutedEventArgs e)
        {
            FolderEntry selectedItem = this.folderList.SelectedItem as FolderEntry;
            if (selectedItem != null)
            {
                // The configuration is changed by full path, not by the shorter text shown.
                AppConfig.Instance.RemoveWatchFolder(selectedItem.GetPath());
                this.folderList.Items.Remove(selectedItem);
            }
        }

        private void OnAddClick(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            // On cancel, neither the configuration nor the list changes.
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                AppConfig.Instance.AddWatchFolder(folderBrowserDialog.SelectedPath);
                this.LoadFolders();
            }
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, which disables removal.
            this.removeButton.IsEnabled = this.folderList.SelectedIndex >= 0;
        }

        private sealed class FolderEntry
        {
            private string path;

            public FolderEntry()
            {
            }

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
                string prefix = Environment.ExpandEnvironmentVariables(StringResolver.Resolve(1282393317));
                // Path is shown in full when the expanded prefix is empty or not an ordinal match
                // at the start, or when nothing follows it, so no entry displays as empty text.
                if (string.IsNullOrEmpty(prefix) || !this.GetPath().StartsWith(prefix, StringComparison.Ordinal) || this.GetPath().Length <= prefix.Length)
                {
                    return this.GetPath();
                }
                string relative = this.GetPath().Substring(prefix.Length);
                // After the prefix, one leading character is dropped when the remainder begins
                // with the second resolved string.
                if (relative.StartsWith(StringResolver.Resolve(1282393281), StringComparison.Ordinal))
                {
                    relative = relative.Substring(1);
                }
                return relative;
            }
        }
    }
}
