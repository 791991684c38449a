/*
 * Edits an ordered list of language codes kept in AppConfig. The user can reorder entries by drag
 * and drop or by moving the selection one place, add a code chosen in a separate window, and
 * remove the selected one. Each edit writes the result back with SetLanguages or AddLanguage.
 * Moves, additions and removals then rebuild the list from the config through ReloadItems, while a
 * drop only recomputes the first/last flags in place. FillControls turns _value into ListItem
 * objects and attaches a fresh drag-drop manager to each rebuilt collection.
 */
using MahApps.Metro.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace App
{
    public sealed partial class OrderedListEditor : UserControl
    {
        /// <summary>
        /// The codes as last set or saved; null shows an empty list, and GetItems returns this same
        /// array.
        /// </summary>
        private string[] _value;
        /// <summary>
        /// The picker window while it is open; it is set back to null when the window closes, so
        /// the next click creates a new one.
        /// </summary>
        private Login.SubtitlePickerWindow _fontManager;
        private ListViewDragDropManager<ListItem> _dragDropManager;

        public OrderedListEditor()
        {
            InitializeComponent();

            itemList.DragEnter += OnDragEnter;
        }

        public string[] GetItems()
        {
            return _value;
        }

        public void SetItems(string[] fontNames)
        {
            _value = fontNames;
            FillControls();
        }

        /// <summary>
        /// Reads the saved languages back from the config, so the display follows what was stored
        /// rather than the collection just edited.
        /// </summary>
        private void ReloadItems()
        {
            SetItems(AppConfig.Instance.GetLanguages());
            FillControls();
        }

        /// <summary>
        /// Builds one ListItem per code. For three codes, index 0 gets IsNotFirst false and
        /// IsNotLast true, index 1 gets both true, and index 2 gets IsNotLast false; a single code
        /// gets both false.
        /// </summary>
        private void FillControls()
        {
            var fonts = new ObservableCollection<ListItem>();
            if (_value != null)
            {
                for (var index = 0; index < _value.Length; index++)
                {
                    var fontName = _value[index];
                    fonts.Add(new ListItem
                    {
                        Code = fontName,
                        IsNotFirst = index != 0,
                        IsNotLast = index != _value.Length - 1
                    });
                }
            }

            // The previous manager is unhooked and detached from the list before a new one is
            // made, so only one manager handles drops on the rebuilt collection.
            if (_dragDropManager != null)
            {
                _dragDropManager.ProcessDrop -= DragDropManager_ProcessDrop;
                _dragDropManager.ListView = null;
            }

            itemList.ItemsSource = fonts;
            _dragDropManager = new ListViewDragDropManager<ListItem>(itemList);
            _dragDropManager.ShowDragAdorner = true;
            _dragDropManager.DragAdornerOpacity = 0.7;
            _dragDropManager.ProcessDrop += DragDropManager_ProcessDrop;
        }

        /// <summary>
        /// Saves the names in their current displayed order, which after a drag or Move differs
        /// from _value until it is taken over here.
        /// </summary>
        private void UpdateValue()
        {
            var result = new List<string>();
            foreach (var item in itemList.ItemsSource)
            {
                var f = item as ListItem;
                if (f != null)
                {
                    result.Add(f.Code);
                }
            }

            _value = result.ToArray();
            AppConfig.Instance.SetLanguages(_value);
        }

        /// <summary>
        /// Moves the selected item by steps places in the displayed collection, saves that order,
        /// then reloads so every item's first/last flags are rebuilt.
        /// </summary>
        private void MoveItem(int steps)
        {
            if (itemList.SelectedIndex >= 0)
            {
                var items = itemList.ItemsSource as ObservableCollection<ListItem>;
                items.Move(itemList.SelectedIndex, itemList.SelectedIndex + steps);

                UpdateValue();
                ReloadItems();
            }
        }

        private void OnDragEnter(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.Move;
        }

        /// <summary>
        /// Runs after a drop has reordered the collection. It saves the order, then recomputes the
        /// flags on the same ListItem objects so their cached display text is kept.
        /// </summary>
        private void DragDropManager_ProcessDrop(object sender, EventArgs e)
        {
            UpdateValue();

            var items = itemList.ItemsSource as ObservableCollection<ListItem>;
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                item.IsNotFirst = i != 0;
                item.IsNotLast = i != (items.Count - 1);
            }
        }

        private void buttonMore_Click(object sender, RoutedEventArgs e)
        {
            if (_fontManager == null)
            {
                _fontManager = new Login.SubtitlePickerWindow { Owner = Application.Current.MainWindow };
                _fontManager.SetSubtitleLinks(AppConfig.Instance.GetAvailableLanguages());
                _fontManager.Closed += FontManager_Closed;
            }

            _fontManager.Show();
        }

        /// <summary>
        /// A non-empty selection is added to the config and the list is reloaded; an empty one
        /// changes nothing. The field is cleared either way.
        /// </summary>
        private void FontManager_Closed(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(_fontManager.GetSelectedLink()))
            {
                AppConfig.Instance.AddLanguage(_fontManager.GetSelectedLink());
                ReloadItems();
            }

            _fontManager = null;
        }

        private sealed class ListItem : INotifyPropertyChanged
        {
            private bool isNotFirst;
            private bool isNotLast;
            public event PropertyChangedEventHandler PropertyChanged;
            public string Code { get; set; }
            // Both flags tell the menu when a drop recomputes them in place.
            public bool IsNotFirst
            {
                get { return isNotFirst; }
                set { isNotFirst = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNotFirst))); }
            }
            public bool IsNotLast
            {
                get { return isNotLast; }
                set { isNotLast = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNotLast))); }
            }
            /// <summary>
            /// Holds the display name from the first ToString call; an empty lookup result is not
            /// kept, so the lookup runs again next time.
            /// </summary>
            public string cachedText;

            public override string ToString()
            {
                if (string.IsNullOrEmpty(cachedText))
                {
                    cachedText = AppHost.GetLanguageDisplayName(Code);
                }

                return cachedText;
            }
        }

        /// <summary>
        /// Removal stays disabled unless something is selected and more than one code is listed, so
        /// the list can't be emptied.
        /// </summary>
        private void listViewFonts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            removeButton.IsEnabled = itemList.SelectedIndex >= 0 && GetItems() != null && GetItems().Length > 1;
        }

        private void buttonRemove_Click(object sender, RoutedEventArgs e)
        {
            int i = itemList.SelectedIndex;
            if (i >= 0 && GetItems() != null)
            {
                if (i < GetItems().Length && GetItems().Length > 1)
                {
                    // Removes from a copy and saves it; _value itself is replaced only when
                    // ReloadItems reads the config back.
                    var fonts = new List<string>(GetItems());
                    fonts.RemoveAt(i);

                    AppConfig.Instance.SetLanguages(fonts.ToArray());

                    ReloadItems();
                }
            }
        }

        /// <summary>
        /// Moves the selected item one place up; the next handler moves it one place down.
        /// </summary>
        private void menuItemRemove_Click(object sender, RoutedEventArgs e)
        {
            MoveItem(-1);
        }

        private void menuItemAdd_Click(object sender, RoutedEventArgs e)
        {
            MoveItem(1);
        }
    }
}
