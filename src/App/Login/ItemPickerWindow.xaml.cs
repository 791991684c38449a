/*
 * Lists FileItem entries and applies the chosen one to a filename. The caller sets the items with
 * SetItems and sets Filename first. Double-click or OK then calls Apply on the selected item with
 * that filename. OK is enabled only while a row is selected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace App.Login
{
    public sealed partial class ItemPickerWindow
    {
        private FileItem[] _texts;
        private string _filename;

        public ItemPickerWindow()
        {
            InitializeComponent();
            BorderThickness = new Thickness(1);
            BorderBrush = null;
            GlowBrush = FindResource("AccentColorBrush") as SolidColorBrush;
        }

        public FileItem[] GetItems()
        {
            return _texts;
        }

        /// <summary>
        /// Stores the array and rebuilds the list from it. Null clears the list, and GetItems then
        /// returns null.
        /// </summary>
        public void SetItems(FileItem[] value)
        {
            _texts = value;
            ItemList.Items.Clear();
            if (value != null)
            {
                foreach (var text in value)
                    ItemList.Items.Add(text);
            }
        }

        public string Filename
        {
            get { return _filename; }
            set { _filename = value; }
        }

        /// <summary>
        /// Returns false without applying anything when Filename is null or empty, or when the
        /// selection is not a FileItem.
        /// </summary>
        private bool ApplySelection()
        {
            if (!string.IsNullOrEmpty(Filename))
            {
                var text = ItemList.SelectedItem as FileItem;
                if (text != null)
                {
                    text.Apply(Filename);
                    return true;
                }
            }
            return false;
        }

        private void ItemList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OkButton.IsEnabled = ItemList.SelectedIndex >= 0;
        }

        private void ItemList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ApplySelection())
                Close();
        }

        /// <summary>
        /// Unlike double-click, OK closes the window even when nothing was applied.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            ApplySelection();
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
