/*
 * Lists the subtitles found for one ConfigFile request, grouped for display, and lets the user
 * pick one or confirm. SetRequest attaches to the request's Loaded event, so the list is rebuilt
 * whenever the request reloads. Choosing a subtitle disables the list and shows the loading bar
 * until the next rebuild, then raises the subtitle-chosen callback. Handlers for both callbacks
 * are added and removed through explicit methods. SubtitleItem wraps each subtitle with properties
 * for the item template to bind to.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace App
{
    public sealed partial class SubtitleSelectionView : UserControl
    {
        /// <summary>
        /// The request whose results are shown. It changes only through SetRequest, which keeps the
        /// Loaded subscription paired with it.
        /// </summary>
        private ConfigFile request;
        private EventHandler confirmed;
        private SubtitleChosenHandler subtitleChosen;

        public SubtitleSelectionView()
        {
            InitializeComponent();
        }

        public void AddConfirmedHandler(EventHandler handler)
        {
            this.confirmed += handler;
        }

        public void RemoveConfirmedHandler(EventHandler handler)
        {
            this.confirmed -= handler;
        }

        public void AddSubtitleChosenHandler(SubtitleChosenHandler handler)
        {
            this.subtitleChosen += handler;
        }

        public void RemoveSubtitleChosenHandler(SubtitleChosenHandler handler)
        {
            this.subtitleChosen -= handler;
        }

        public ConfigFile GetRequest()
        {
            return this.request;
        }

        public void SetRequest(ConfigFile value)
        {
            // Unsubscribing the previous request first stops it from refreshing this view after it
            // is replaced, and from keeping the view reachable through its event.
            if (this.request != null)
                this.request.Loaded -= this.Request_Changed;

            this.request = value;

            if (this.request != null)
                this.request.Loaded += this.Request_Changed;

            // The refresh also runs for a null request, leaving the list empty and enabled.
            this.RefreshList();
        }

        private void RefreshList()
        {
            var items = new List<SubtitleItem>();
            if (this.GetRequest() != null && this.GetRequest().GetGroupedItems() != null)
            {
                // Items follow the order of the configured languages, and subtitles in a language
                // that is not configured are left out.
                foreach (var language in AppConfig.Instance.GetLanguages())
                {
                    List<Subtitle> subtitles;
                    if (this.GetRequest().GetGroupedItems().TryGetValue(language, out subtitles))
                    {
                        foreach (var subtitle in subtitles)
                            items.Add(new SubtitleItem { Request = this.GetRequest(), Subtitle = subtitle });
                    }
                }

                // While the request is still searching, the list is disabled under the loading
                // bar. With no request or no grouped results, the list is enabled and empty.
                if (this.GetRequest().GetStatus() == EntryState.Searching)
                {
                    this.LoadingBar.Visibility = Visibility.Visible;
                    this.SubtitleList.IsEnabled = false;
                }
                else
                {
                    this.LoadingBar.Visibility = Visibility.Hidden;
                    this.SubtitleList.IsEnabled = true;
                }
            }
            else
            {
                this.LoadingBar.Visibility = Visibility.Hidden;
                this.SubtitleList.IsEnabled = true;
            }

            this.SubtitleList.ItemsSource = items;
            // Each call binds a new list, so it gets its own default view and the group
            // description is added once to that view.
            var view = (CollectionView) CollectionViewSource.GetDefaultView(this.SubtitleList.ItemsSource);
            var groupDescription = new PropertyGroupDescription(ResourceStrings.Get(-342226289));
            view.GroupDescriptions.Add(groupDescription);
        }

        private void Request_Changed(object sender, EventArgs e)
        {
            this.RefreshList();
        }

        private void ChooseSelected()
        {
            // Nothing happens without a selection or without a subscribed chosen handler.
            if (this.SubtitleList.SelectedIndex < 0 || this.subtitleChosen == null)
                return;

            var item = this.SubtitleList.SelectedItem as SubtitleItem;
            if (item != null)
            {
                // Disabling the list before raising the callback blocks a second choice; only
                // RefreshList enables it again.
                this.SubtitleList.IsEnabled = false;
                this.LoadingBar.Visibility = Visibility.Visible;
                this.subtitleChosen(this, item.Subtitle);
            }
        }

        private void SubtitleList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.SelectButton.IsEnabled = this.SubtitleList.SelectedIndex >= 0;
        }

        private async void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.GetRequest() == null || string.IsNullOrEmpty(this.GetRequest().Filename))
                return;

            // A missing request or empty file name skips this. The list itself is not refreshed
            // here and changes only when RefreshList runs, for example on the request's Loaded
            // event.
            await FileVerifier.VerifyAsync(this.GetRequest().Filename, null, false);
        }

        private void SelectButton_Click(object sender, RoutedEventArgs e)
        {
            this.ChooseSelected();
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.confirmed != null)
                this.confirmed(this, EventArgs.Empty);
        }

        private void SubtitleList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            this.ChooseSelected();
        }

        private sealed class SubtitleItem
        {
            public ConfigFile Request { get; set; }

            public Subtitle Subtitle { get; set; }

            public bool IsSelected
            {
                get
                {
                    // A subtitle counts as selected when it is one of the values in the request's
                    // keyed item map. ContainsValue scans those values on every binding read.
                    return this.Request != null
                        && this.Request.GetItemsByKey() != null
                        && this.Request.GetItemsByKey().ContainsValue(this.Subtitle);
                }
            }

            public string Language
            {
                get
                {
                    // A code such as "fr" gives that culture's name in the current UI language. A
                    // code CultureInfo does not know falls back to the raw code.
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

            public Visibility SelectedVisibility
            {
                get
                {
                    // Hidden keeps the marker's space in the layout, whereas the hearing-impaired
                    // marker uses Collapsed and takes no space.
                    if (!this.IsSelected)
                        return Visibility.Hidden;
                    return Visibility.Visible;
                }
            }

            public Visibility HearingImpairedVisibility
            {
                get
                {
                    if (this.Subtitle == null || !this.Subtitle.IsHearingImpaired())
                        return Visibility.Collapsed;
                    return Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Signature of the callbacks that ChooseSelected raises with the chosen subtitle.
        /// </summary>
        public delegate void SubtitleChosenHandler(object sender, Subtitle subtitle);
    }
}
