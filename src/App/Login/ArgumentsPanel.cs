/*
 * Shows the configured language codes as an ordered list and lets the user reorder, remove and add
 * them. Remove, add and the move menu items write to AppConfig.Instance and then reload from it
 * through ReloadArguments, which rebuilds the list with RefreshList. A drag is only saved, with
 * the position flags updated in place. arguments holds the in-memory copy, and the list's
 * ObservableCollection holds the shown order. Controls and menu-item handlers are wired by the two
 * Connect methods once the markup loads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
namespace App.Login
{
public sealed class ArgumentsPanel : UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
{
    /// <summary>
    /// In-memory copy of the language codes; null is allowed and yields an empty list.
    /// </summary>
    private string[] arguments;
    /// <summary>
    /// Kept only while the picker is open, so repeated Edit clicks reuse one window; OnPickerClosed
    /// sets it back to null.
    /// </summary>
    private SubtitlePickerWindow pickerWindow;
    private ListViewDragDropManager<ArgumentItem> dragDropManager;
    internal System.Windows.Controls.Label headerLabel;
    internal System.Windows.Controls.ListView listView;
    internal System.Windows.Controls.Button editButton;
    internal System.Windows.Controls.Button removeButton;
    private bool contentLoaded;
    public ArgumentsPanel()
    {
        InitializeComponent();
        // Forces a Move effect on drag enter so the drag-drop manager's reordering drag is accepted rather
        // than shown as not allowed.
        listView.DragEnter += OnDragEnter;
    }

    /// <summary>
    /// Returns the field itself, so changing its elements changes the panel's copy.
    /// </summary>
    public string[] GetArguments()
    {
        return arguments;
    }

    /// <summary>
    /// Only updates the display; nothing is written to AppConfig here.
    /// </summary>
    public void SetArguments(string[] values)
    {
        arguments = values;
        RefreshList();
    }

    /// <summary>
    /// Reads the stored codes back so the display matches what AppConfig holds after an add, remove
    /// or move.
    /// </summary>
    private void ReloadArguments()
    {
        SetArguments(AppConfig.Instance.GetLanguages());
        RefreshList();
    }

    /// <summary>
    /// Builds a fresh collection with first/last flags per item. For ["en","de","fr"], en has
    /// IsNotFirst false and IsNotLast true, de has both true, and fr has IsNotFirst true and
    /// IsNotLast false. A single entry has both false.
    /// </summary>
    private void RefreshList()
    {
        var items = new ObservableCollection<ArgumentItem>();
        if (arguments != null)
        {
            for (var index = 0; index < arguments.Length; index += 1)
            {
                var code = arguments[index];
                var target = items;
                var item = new ArgumentItem();
                item.Code = code;
                item.IsNotFirst = index != 0;
                item.IsNotLast = index != arguments.Length - 1;
                target.Add(item);
            }
        }
        // The old drag-drop manager is unhooked before a new one is created. Without this, a stale manager
        // would keep firing OnOrderChanged against a replaced collection.
        if (dragDropManager != null)
        {
            dragDropManager.ProcessDrop -= OnOrderChanged;
            dragDropManager.ListView = null;
        }

        listView.ItemsSource = items;
        dragDropManager = new ListViewDragDropManager<ArgumentItem>(listView);
        dragDropManager.ShowDragAdorner = true;
        dragDropManager.DragAdornerOpacity = 0.7;
        dragDropManager.ProcessDrop += OnOrderChanged;
    }

    /// <summary>
    /// Entries that are not ArgumentItem are skipped; the result replaces arguments and is stored.
    /// </summary>
    private void SaveArguments()
    {
        var codes = new List<string>();
        // Saves in the displayed order, which after a drag or Move differs from the arguments
        // array until it is taken over here.
        foreach (var entry in listView.ItemsSource)
        {
            if (entry is ArgumentItem item)
            {
                codes.Add(item.Code);
            }
        }

        arguments = codes.ToArray();
        AppConfig.Instance.SetLanguages(arguments);
    }

    /// <summary>
    /// Moves the selected entry by offset in the shown collection, saves that order, then reloads
    /// so the flags are recomputed. For example, selected index 2 with offset -1 moves that entry
    /// to index 1.
    /// </summary>
    private void MoveSelected(int offset)
    {
        if (listView.SelectedIndex >= 0)
        {
            (listView.ItemsSource as ObservableCollection<ArgumentItem>).Move(listView.SelectedIndex, listView.SelectedIndex + offset);
            SaveArguments();
            ReloadArguments();
        }
    }

    private void OnDragEnter(object sender, DragEventArgs e)
    {
        e.Effects = DragDropEffects.Move;
    }

    /// <summary>
    /// Persists the order left by the drop, then updates the first/last flags in place instead of
    /// rebuilding, so the current collection and drag-drop manager stay. Dropping the first of
    /// three entries at the end makes the new first entry's IsNotFirst false and the moved one's
    /// IsNotLast false.
    /// </summary>
    private void OnOrderChanged(object sender, EventArgs e)
    {
        SaveArguments();
        var items = listView.ItemsSource as ObservableCollection<ArgumentItem>;
        for (var index = 0; index < items.Count; index += 1)
        {
            var item = items[index];
            item.IsNotFirst = index != 0;
            item.IsNotLast = index != items.Count - 1;
        }
    }

    /// <summary>
    /// The picker is non-modal and owned by the main window; its list of choices is loaded only
    /// when it is created.
    /// </summary>
    private void OnEditClick(object sender, RoutedEventArgs e)
    {
        if (pickerWindow == null)
        {
            pickerWindow = new SubtitlePickerWindow();
            pickerWindow.Owner = System.Windows.Application.Current.MainWindow;
            pickerWindow.SetSubtitleLinks(AppConfig.Instance.GetAvailableLanguages());
            pickerWindow.Closed += OnPickerClosed;
        }

        pickerWindow.Show();
    }

    private void OnRemoveClick(object sender, RoutedEventArgs e)
    {
        var index = listView.SelectedIndex;
        // Removal needs a valid selection and at least two entries, so the list can never be
        // emptied here; with one entry left nothing happens.
        if (index >= 0 && GetArguments() != null && index < GetArguments().Length && GetArguments().Length > 1)
        {
            // A copy of the current codes is edited and stored, and the display is then reloaded
            // from AppConfig.
            var remaining = new List<string>(GetArguments());
            remaining.RemoveAt(index);
            AppConfig.Instance.SetLanguages(remaining.ToArray());
            ReloadArguments();
        }
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Mirrors the count rule in OnRemoveClick, so the button is disabled when there is no
        // selection or only one entry.
        removeButton.IsEnabled = listView.SelectedIndex >= 0 && GetArguments() != null && GetArguments().Length > 1;
    }

    private void OnMoveUpClick(object sender, RoutedEventArgs e)
    {
        MoveSelected(-1);
    }

    private void OnMoveDownClick(object sender, RoutedEventArgs e)
    {
        MoveSelected(1);
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void InitializeComponent()
    {
        if (contentLoaded)
        {
            return;
        }

        contentLoaded = true;
        var resourceLocator = new Uri(StringResolver.Resolve(1282393231), UriKind.Relative);
        global::System.Windows.Application.LoadComponent(this, resourceLocator);
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    void global::System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
    {
        // Connection IDs match elements in the markup; IDs 3 and 4 are menu items wired through
        // the style connector below.
        switch (connectionId)
        {
            case 1:
                this.headerLabel = (global::System.Windows.Controls.Label)target;
                return;
            case 2:
                this.listView = (global::System.Windows.Controls.ListView)target;
                this.listView.SelectionChanged += OnSelectionChanged;
                return;
            case 5:
                this.editButton = (global::System.Windows.Controls.Button)target;
                this.editButton.Click += OnEditClick;
                return;
            case 6:
                this.removeButton = (global::System.Windows.Controls.Button)target;
                this.removeButton.Click += OnRemoveClick;
                return;
            default:
                this.contentLoaded = true;
                return;
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    void global::System.Windows.Markup.IStyleConnector.Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
            // These menu items come from a style or template, so each created instance gets its
            // move handler here.
            case 3:
                ((System.Windows.Controls.MenuItem)target).Click += OnMoveUpClick;
                break;
            case 4:
                ((System.Windows.Controls.MenuItem)target).Click += OnMoveDownClick;
                break;
        }
    }

    /// <summary>
    /// An empty or null selection adds nothing; the field is cleared either way so the next Edit
    /// click creates a new picker.
    /// </summary>
    private void OnPickerClosed(object sender, EventArgs e)
    {
        if (!String.IsNullOrEmpty(pickerWindow.GetSelectedLink()))
        {
            AppConfig.Instance.AddLanguage(pickerWindow.GetSelectedLink());
            ReloadArguments();
        }

        pickerWindow = null;
    }

    /// <summary>
    /// Row model for the list; only the two position flags raise PropertyChanged, because Code is
    /// set once when the item is built.
    /// </summary>
    private sealed class ArgumentItem : System.ComponentModel.INotifyPropertyChanged
    {
        private string code;
        private bool isNotFirst;
        private bool isNotLast;
        /// <summary>
        /// Cache for the display name, filled on the first ToString; an empty result is looked up
        /// again on the next call.
        /// </summary>
        public string DisplayText;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public ArgumentItem()
        {
        }

        public string Code
        {
            get
            {
                return code;
            }

            set
            {
                code = value;
            }
        }

        public bool IsNotFirst
        {
            get
            {
                return isNotFirst;
            }

            set
            {
                isNotFirst = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsNotFirst)));
            }
        }

        public bool IsNotLast
        {
            get
            {
                return isNotLast;
            }

            set
            {
                isNotLast = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsNotLast)));
            }
        }

        public override string ToString()
        {
            if (String.IsNullOrEmpty(DisplayText))
            {
                DisplayText = AppConfig.GetLanguageDisplayName(Code);
            }

            return DisplayText;
        }
    }
}
}
