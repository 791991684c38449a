/*
 * Shows the subtitles of one ConfigFile grouped by language and lets the user choose one to
 * download. SetRequest swaps the observed file, moving the Loaded subscription from the old file
 * to the new one, and rebuilds the list; each later Loaded event rebuilds it again through
 * OnRequestChanged. RefreshList wraps every Subtitle in a SubtitleItem that carries its file, and
 * those wrappers become the ListView's items. Choosing a row by double click or with the download
 * button disables the list, shows progress and raises subtitleSelected, while the close button
 * raises closeRequested. Both handler lists are changed through compare-and-swap loops.
 */
namespace App.Login
{
    using MahApps.Metro.Controls;
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Markup;

    public sealed class SubtitleSearchView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Holds the file whose results are shown; change it only through SetRequest so that the
        /// Loaded subscription follows it.
        /// </summary>
        private ConfigFile request;
        /// <summary>
        /// Both handler lists are replaced whole by the Add and Remove methods below.
        /// </summary>
        private EventHandler closeRequested;
        private SubtitleSelectedHandler subtitleSelected;
        private bool contentLoaded;
        /// <summary>
        /// The control fields are assigned by Connect while the markup loads.
        /// </summary>
        internal ListView subtitleList;
        internal MetroProgressBar progressBar;
        internal Button searchButton;
        internal Button downloadSelectedButton;
        internal Button closeButton;

        public SubtitleSearchView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Combines the handler with the last value read and swaps the result in only if the field
        /// is unchanged; otherwise it retries with the value CompareExchange returned. Adding a
        /// handler twice makes it run twice.
        /// </summary>
        public void AddCloseRequested(EventHandler handler)
        {
            EventHandler current = this.closeRequested;
            while (true)
            {
                EventHandler previous = current;
                EventHandler combined = (EventHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange<EventHandler>(ref this.closeRequested, combined, previous);
                if (ReferenceEquals(current, previous))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Uses the same retry loop; Delegate.Remove drops the last occurrence of the handler and
        /// changes nothing if the handler is absent.
        /// </summary>
        public void RemoveCloseRequested(EventHandler handler)
        {
            EventHandler current = this.closeRequested;
            while (true)
            {
                EventHandler previous = current;
                EventHandler combined = (EventHandler)Delegate.Remove(previous, handler);
                current = Interlocked.CompareExchange<EventHandler>(ref this.closeRequested, combined, previous);
                if (ReferenceEquals(current, previous))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Follows the same compare-and-swap pattern as AddCloseRequested, but for the typed
        /// selection handler.
        /// </summary>
        public void AddSubtitleSelected(SubtitleSelectedHandler handler)
        {
            SubtitleSelectedHandler current = this.subtitleSelected;
            while (true)
            {
                SubtitleSelectedHandler previous = current;
                SubtitleSelectedHandler combined = (SubtitleSelectedHandler) Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange<SubtitleSelectedHandler>(ref this.subtitleSelected, combined, previous);
                if (ReferenceEquals(current, previous))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Removes the last occurrence of the handler, retrying whenever another thread replaced
        /// the list in between.
        /// </summary>
        public void RemoveSubtitleSelected(SubtitleSelectedHandler handler)
        {
            SubtitleSelectedHandler current = this.subtitleSelected;
            while (true)
            {
                SubtitleSelectedHandler previous = current;
                SubtitleSelectedHandler combined = (SubtitleSelectedHandler) Delegate.Remove(previous, handler);
                current = Interlocked.CompareExchange<SubtitleSelectedHandler>(ref this.subtitleSelected, combined, previous);
                if (ReferenceEquals(current, previous))
                {
                    break;
                }
            }
        }

        public ConfigFile GetRequest()
        {
            return this.request;
        }

        /// <summary>
        /// Unsubscribes from the old file before replacing it so that its Loaded events stop
        /// rebuilding this list. Passing the same instance again unsubscribes and resubscribes,
        /// which leaves one subscription. Passing null empties the list.
        /// </summary>
        public void SetRequest(ConfigFile value)
        {
            if (this.request != null)
            {
                this.request.Loaded -= this.OnRequestChanged;
            }
            this.request = value;
            if (this.request != null)
            {
                this.request.Loaded += this.OnRequestChanged;
            }
            this.RefreshList();
        }

        /// <summary>
        /// Rebuilds the list in the order of the languages returned by GetLanguages(). Groups whose key is
        /// not in that sequence are not shown, and a key listed twice adds its items twice.
        /// </summary>
        private void RefreshList()
        {
            var list = new System.Collections.Generic.List<SubtitleItem>();
            if ((this.GetRequest() != null) && (this.GetRequest().GetGroupedItems() != null))
            {
                // Configured languages set the display order. For example, languages [en, fr] with
                // groups {fr: 2 items, de: 1 item} give just the two fr rows.
                foreach (string key in AppConfig.Instance.GetLanguages())
                {
                    System.Collections.Generic.List<Subtitle> items;
                    if (this.GetRequest().GetGroupedItems().TryGetValue(key, out items))
                    {
                        foreach (Subtitle item in items)
                        {
                            list.Add(new SubtitleItem { Request = this.GetRequest(), Subtitle = item });
                        }
                    }
                }
                // The list is disabled only while the file is in the Searching state. Any other
                // state, or no request at all, enables it again, which also undoes the disabled
                // state that DownloadSelected leaves behind.
                if (this.GetRequest().GetStatus() == EntryState.Searching)
                {
                    this.progressBar.Visibility = Visibility.Visible;
                    this.subtitleList.IsEnabled = false;
                }
                else
                {
                    this.progressBar.Visibility = Visibility.Collapsed;
                    this.subtitleList.IsEnabled = true;
                }
            }
            else
            {
                this.progressBar.Visibility = Visibility.Collapsed;
                this.subtitleList.IsEnabled = true;
            }
            // A new list object gets its own default collection view, so each refresh adds its
            // group description to a fresh view.
            this.subtitleList.ItemsSource = list;
            CollectionView defaultView = (CollectionView) CollectionViewSource.GetDefaultView(this.subtitleList.ItemsSource);
            // Rows are grouped by the SubtitleItem property named by the resolved string.
            PropertyGroupDescription newItem = new PropertyGroupDescription(StringResolver.Resolve(1282405326));
            defaultView.GroupDescriptions.Add(newItem);
        }

        private void OnRequestChanged(object sender, EventArgs e)
        {
            this.RefreshList();
        }

        /// <summary>
        /// Does nothing without a selection or without subscribers. Otherwise it disables the list
        /// and shows progress before raising subtitleSelected and leaves both that way; within this
        /// view only RefreshList restores them.
        /// </summary>
        private void DownloadSelected()
        {
            if ((this.subtitleList.SelectedIndex >= 0) && (this.subtitleSelected != null))
            {
                SubtitleItem selectedItem = this.subtitleList.SelectedItem as SubtitleItem;
                if (selectedItem != null)
                {
                    this.subtitleList.IsEnabled = false;
                    this.progressBar.Visibility = Visibility.Visible;
                    this.subtitleSelected(this, selectedItem.Subtitle);
                }
            }
        }

        /// <summary>
        /// Async void because it is a click handler. An exception thrown by VerifyAsync is raised on the UI
        /// thread and is not caught here.
        /// </summary>
        private async void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            ConfigFile current = this.GetRequest();
            if ((current != null) && !string.IsNullOrEmpty(current.Filename))
            {
                // The second and third arguments are fixed at null and false; a request without a
                // file name skips verification entirely.
                await FileVerifier.VerifyAsync(current.Filename, null, false);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.closeRequested != null)
            {
                this.closeRequested(this, EventArgs.Empty);
            }
        }

        private void SubtitleList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, so the download button is usable only
            // while a row is selected.
            this.downloadSelectedButton.IsEnabled = this.subtitleList.SelectedIndex >= 0;
        }

        /// <summary>
        /// A double click anywhere in the list, even on empty space, reaches DownloadSelected,
        /// which then acts on whatever row is currently selected.
        /// </summary>
        private void SubtitleList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            this.DownloadSelected();
        }

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (!this.contentLoaded)
            {
                this.contentLoaded = true;
                Uri resourceLocator = new Uri(StringResolver.Resolve(1282405311), UriKind.Relative);
                Application.LoadComponent(this, resourceLocator);
            }
        }

        [DebuggerNonUserCode, EditorBrowsable(EditorBrowsableState.Never), GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            // Matches connection ids from the markup to fields and handlers; id 4 uses an
            // anonymous delegate so that the button and a double click share DownloadSelected.
            switch (connectionId)
            {
                case 1:
                    this.subtitleList = (ListView) target;
                    this.subtitleList.SelectionChanged += new SelectionChangedEventHandler(this.SubtitleList_SelectionChanged);
                    this.subtitleList.MouseDoubleClick += new MouseButtonEventHandler(this.SubtitleList_MouseDoubleClick);
                    return;

                case 2:
                    this.progressBar = (MetroProgressBar) target;
                    return;

                case 3:
                    this.searchButton = (Button) target;
                    this.searchButton.Click += new RoutedEventHandler(this.SearchButton_Click);
                    return;

                case 4:
                    this.downloadSelectedButton = (Button) target;
                    this.downloadSelectedButton.Click += delegate {
                    this.DownloadSelected();
                };
                    return;

                case 5:
                    this.closeButton = (Button) target;
                    this.closeButton.Click += new RoutedEventHandler(this.CloseButton_Click);
                    return;
            }
            this.contentLoaded = true;
        }

        /// <summary>
        /// Receives the chosen Subtitle itself, not its SubtitleItem wrapper.
        /// </summary>
        public delegate void SubtitleSelectedHandler(object sender, Subtitle subtitle);

        /// <summary>
        /// Pairs a Subtitle with the ConfigFile it came from so that row properties can check that
        /// file's state. The properties are computed on every read and raise no change
        /// notifications, so a row updates only when RefreshList builds new wrappers.
        /// </summary>
        private sealed class SubtitleItem
        {
            private Subtitle subtitle;
            private ConfigFile request;

            public Subtitle Subtitle
            {
                get
                {
                    return this.subtitle;
                }
                set
                {
                    this.subtitle = value;
                }
            }

            public ConfigFile Request
            {
                get
                {
                    return this.request;
                }
                set
                {
                    this.request = value;
                }
            }

            public bool IsSelected
            {
                get
                {
                    // True when this subtitle is one of the values in the file's GetItemsByKey
                    // map; a null request or a null map gives false.
                    return ((this.Request != null) && (this.Request.GetItemsByKey() != null) && this.Request.GetItemsByKey().ContainsValue(this.Subtitle));
                }
            }

            /// <summary>
            /// Shows the culture display name for the code returned by GetLanguage(). An unknown code falls
            /// back to the raw code.
            /// </summary>
            public string Language
            {
                get
                {
                    try
                    {
                        return new CultureInfo(this.Subtitle.GetLanguage()).DisplayName;
                    }
                    catch (CultureNotFoundException)
                    {
                    }
                    return this.Subtitle.GetLanguage();
                }
            }

            /// <summary>
            /// Hidden, unlike Collapsed, keeps the marker's layout space, so unselected rows stay
            /// aligned with selected ones.
            /// </summary>
            public Visibility SelectedVisibility
            {
                get
                {
                    if (!this.IsSelected)
                    {
                        return Visibility.Hidden;
                    }
                    return Visibility.Visible;
                }
            }

            /// <summary>
            /// Collapsed frees the space when the subtitle is null or not marked as hearing
            /// impaired.
            /// </summary>
            public Visibility HearingImpairedVisibility
            {
                get
                {
                    if ((this.Subtitle != null) && this.Subtitle.IsHearingImpaired())
                    {
                        return Visibility.Visible;
                    }
                    return Visibility.Collapsed;
                }
            }
        }
    }
}
