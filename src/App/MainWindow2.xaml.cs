/*
 * Hosts the main request list. Files dropped on the window or picked from dialogs and recent-file
 * menus go to the AppHost set through SetFileController, which opens, retries, removes and applies
 * subtitles to ConfigFile requests. Item buttons, the list context menu and the details and
 * options flyouts all route back to that controller. Refresh and close are not handled here; they
 * are raised to whoever subscribed through the Add methods. SetFileController must be called
 * before any click that reaches GetFileController, since only the drop check tests it for null.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MahApps.Metro.Controls;

namespace App {
    public sealed partial class MainWindow2 : MetroWindow {
        /// <summary>
        /// Changed only through the lock-free Add and Remove methods below; it is null while nobody
        /// is subscribed.
        /// </summary>
        private EventHandler refreshRequested;

        private EventHandler closeRequested;

        private AppHost fileController;

        /// <summary>
        /// Request under the cursor when the list's context menu last opened. It is null when the
        /// menu opened over empty space, so Remove then does nothing.
        /// </summary>
        private ConfigFile contextRequest;

        public MainWindow2() {
            InitializeComponent();
            BorderThickness = new Thickness(1.0);
            BorderBrush = null;
            GlowBrush = FindResource(ResourceStrings.Get(-342215497)) as SolidColorBrush;
            // Confirming the details closes the details flyout, choosing a subtitle applies it
            // through the controller, and a save in the options panel closes the options flyout.
            DetailsPanel.AddConfirmedHandler(OnDetailsConfirmed);
            DetailsPanel.AddSubtitleChosenHandler(OnSubtitleChosen);
            OptionsPanel.AddSaveRequested(OnPanelClosed);
            RecentMenu.PositionPopupWhenLoaded();
            RecentListMenu.PositionPopupWhenLoaded();
            // The template parts are looked up once the window has loaded. If the named part is
            // missing or is not a ContentControl, its margin is left as it is.
            this.Loaded += (sender, e) => {
                if (Template.FindName(ResourceStrings.Get(-342213384), this) is ContentControl commands) {
                    Thickness margin = commands.Margin;
                    margin.Left = 3.0;
                    commands.Margin = margin;
                }
            };
        }

        /// <summary>
        /// Lock-free add: read the field, build the combined delegate, and swap it in only if the
        /// field still holds what was read. If another thread changed the field in between,
        /// CompareExchange returns the newer value and the loop retries with it.
        /// </summary>
        public void AddRefreshRequested(EventHandler handler) {
            EventHandler current = this.refreshRequested;
            EventHandler previous;
            do {
                previous = current;
                EventHandler combined = (EventHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange<EventHandler>(ref this.refreshRequested, combined, previous);
            } while (current != previous);
        }

        /// <summary>
        /// Same retry loop using Delegate.Remove. Removing a handler that was never added leaves
        /// the list unchanged, and the loop exits after one pass.
        /// </summary>
        public void RemoveRefreshRequested(EventHandler handler) {
            EventHandler current = this.refreshRequested;
            EventHandler previous;
            do {
                previous = current;
                EventHandler combined = (EventHandler)Delegate.Remove(previous, handler);
                current = Interlocked.CompareExchange<EventHandler>(ref this.refreshRequested, combined, previous);
            } while (previous != current);
        }

        public void AddCloseRequested(EventHandler handler) {
            EventHandler current = this.closeRequested;
            EventHandler previous;
            do {
                previous = current;
                EventHandler combined = (EventHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange<EventHandler>(ref this.closeRequested, combined, previous);
            } while (current != previous);
        }

        public void RemoveCloseRequested(EventHandler handler) {
            EventHandler current = this.closeRequested;
            EventHandler previous;
            do {
                previous = current;
                EventHandler combined = (EventHandler)Delegate.Remove(previous, handler);
                current = Interlocked.CompareExchange<EventHandler>(ref this.closeRequested, combined, previous);
            } while (previous != current);
        }

        public AppHost GetFileController() {
            return this.fileController;
        }

        public void SetFileController(AppHost controller) {
            this.fileController = controller;
        }

        public Login.SubtitleOptionsView GetOptionsPanel() {
            return OptionsPanel;
        }

        /// <summary>
        /// True while SetEmptyState(true) is in effect; the list and the empty label are always
        /// shown in turn.
        /// </summary>
        public bool IsListCollapsed() {
            return ListScroller.Visibility == Visibility.Collapsed;
        }

        public void SetEmptyState(bool empty) {
            if (empty) {
                ListScroller.Visibility = Visibility.Collapsed;
                EmptyLabel.Visibility = Visibility.Visible;
            } else {
                ListScroller.Visibility = Visibility.Visible;
                EmptyLabel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Drag-over only asks whether the controller accepts the files; the Copy or None effect
        /// decides the cursor shown.
        /// </summary>
        private void OnRootGridDragOver(object sender, DragEventArgs e) {
            if (HandleFileDrop(sender, e, false)) {
                e.Effects = DragDropEffects.Copy;
            } else {
                e.Effects = DragDropEffects.None;
            }
        }

        private void OnRootGridDrop(object sender, DragEventArgs e) {
            HandleFileDrop(sender, e, true);
        }

        /// <summary>
        /// The preview handler runs the same check and marks the event handled, so elements under
        /// the cursor do not handle the drag-over after it.
        /// </summary>
        private void OnRootGridPreviewDragOver(object sender, DragEventArgs e) {
            OnRootGridDragOver(sender, e);
            e.Handled = true;
        }

        /// <summary>
        /// Shared by drag-over (open false) and drop (open true). A drop asks CanOpenFiles again
        /// and opens the files only if they are accepted. Returns false when no controller is set
        /// or the data holds no file list. For example, dropping plain text gives false and the
        /// None effect.
        /// </summary>
        private bool HandleFileDrop(object sender, DragEventArgs e, bool open) {
            if (GetFileController() != null && e.Data.GetDataPresent(DataFormats.FileDrop)) {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                bool accepted = GetFileController().CanOpenFiles(files);
                if (accepted && open) {
                    GetFileController().OpenFiles(files);
                }
                return accepted;
            }
            return false;
        }

        private void OnRequestRetryClick(object sender, RoutedEventArgs e) {
            // The sender is the item view whose button was clicked; its Request is the entry to
            // process again.
            ConfigFile request = (sender as RequestStatusView).Request;
            GetFileController().ProcessRequest(request, true);
        }

        private void OnRequestCloseClick(object sender, RoutedEventArgs e) {
            ConfigFile request = (sender as RequestStatusView).Request;
            // The file's name is added to the recent list before the request is removed.
            AppConfig.Instance.AddRecentFile(request.Filename);
            GetFileController().RemoveRequest(request);
        }

        /// <summary>
        /// While the flyout is open, clicking any item's details button just closes it, even when
        /// the click comes from a different item.
        /// </summary>
        private void OnRequestDetailsClick(object sender, RoutedEventArgs e) {
            if (DetailsFlyout.IsOpen) {
                DetailsFlyout.IsOpen = false;
                return;
            }
            ConfigFile request = (sender as RequestStatusView).Request;
            int count = request.CountItems();
            // One item gets the single-subtitle title; any other count fills the format, so 3
            // items give the format with 3.
            if (count == 1) {
                DetailsFlyout.Header = AppStrings.GetSingleSubtitleTitle();
            } else {
                DetailsFlyout.Header = string.Format(AppStrings.GetSubtitleCountTitleFormat(), request.CountItems());
            }
            DetailsPanel.SetRequest(request);
            DetailsFlyout.IsOpen = true;
        }

        /// <summary>
        /// Reset first so that a right-click over empty space leaves no earlier request behind.
        /// </summary>
        private void OnFileItemsContextMenuOpening(object sender, ContextMenuEventArgs e) {
            contextRequest = null;
            Point cursor = new Point(e.CursorLeft, e.CursorTop);
            HitTestResult hit = VisualTreeHelper.HitTest(FileItemsControl, cursor);
            if (hit != null) {
                // Walks up from the hit element to its RequestStatusView ancestor, because the hit
                // can land on an element nested inside the item.
                for (DependencyObject element = hit.VisualHit; element != null; element = VisualTreeHelper.GetParent(element)) {
                    if (element is RequestStatusView) {
                        RequestStatusView view = (RequestStatusView)element;
                        contextRequest = view.Request;
                        // Remove is enabled only for finished or failed requests. When no item is
                        // hit, the menu item keeps its last state.
                        RemoveMenuItem.IsEnabled = (contextRequest.GetStatus() == EntryState.Finished || contextRequest.GetStatus() == EntryState.Failed);
                        break;
                    }
                }
            }
        }

        private void OnRemoveClick(object sender, RoutedEventArgs e) {
            if (contextRequest != null) {
                GetFileController().RemoveRequest(contextRequest);
                contextRequest = null;
            }
        }

        private void OnRemoveAllClick(object sender, RoutedEventArgs e) {
            GetFileController().RemoveAllRequests();
        }

        /// <summary>
        /// Rebuilds the recent menus before opening, since opening the menu from code this way does
        /// not go through the button's ContextMenuOpening handler; the null argument is never read.
        /// </summary>
        private void OnMenuButtonClick(object sender, RoutedEventArgs e) {
            OnMenuButtonContextMenuOpening(sender, null);
            (sender as Button).ContextMenu.IsOpen = true;
            e.Handled = true;
        }

        private void OnHelpClick(object sender, RoutedEventArgs e) {
            OpenUrl(ResourceStrings.Get(-342213275));
        }

        private void OnOptionsClick(object sender, RoutedEventArgs e) {
            if (OptionsFlyout.IsOpen) {
                OptionsFlyout.IsOpen = false;
                return;
            }
            OptionsPanel.LoadOptions();
            OptionsFlyout.IsOpen = true;
        }

        private void OnMenuButtonContextMenuOpening(object sender, ContextMenuEventArgs e) {
            // Removes the entries added last time. RecentMenu keeps everything from its first
            // Separator on, and RecentListMenu keeps its first two items.
            while (!(RecentMenu.Items[0] is Separator)) {
                RecentMenu.Items.RemoveAt(0);
            }
            while (RecentListMenu.Items.Count > 2) {
                RecentListMenu.Items.RemoveAt(2);
            }
            string[] recentFiles = AppConfig.Instance.GetRecentFiles();
            if (recentFiles != null && recentFiles.Length != 0) {
                // Going from last to first and inserting at index 0 leaves RecentMenu in stored
                // order, while appending gives RecentListMenu the reverse. Stored [a, b, c] shows
                // a, b, c in the first menu and c, b, a in the second.
                for (int index = recentFiles.Length - 1; index >= 0; index--) {
                    string path = recentFiles[index];
                    MenuItem openItem = new MenuItem();
                    openItem.Click += OnRecentFileClick;
                    openItem.Header = System.IO.Path.GetFileName(path);
                    // The menu shows only the file name; the full path is kept in Tag for the
                    // click handlers.
                    openItem.Tag = path;
                    RecentMenu.Items.Insert(0, openItem);
                    MenuItem convertItem = new MenuItem();
                    convertItem.Click += OnRecentConvertClick;
                    convertItem.Header = System.IO.Path.GetFileName(path);
                    convertItem.Tag = path;
                    RecentListMenu.Items.Add(convertItem);
                }
                // The separator at index 1 of RecentListMenu is shown only when recent entries
                // follow it.
                RecentMenu.IsEnabled = true;
                (RecentListMenu.Items[1] as Separator).Visibility = Visibility.Visible;
            } else {
                RecentMenu.IsEnabled = false;
                (RecentListMenu.Items[1] as Separator).Visibility = Visibility.Collapsed;
            }
        }

        private void OnOpenFilesClick(object sender, RoutedEventArgs e) {
            string[] files = FileDialogs.ShowOpenFileDialog(AppStrings.GetOpenDialogTitle(), true, AppHost.GetFileFilter(), null);
            GetFileController().OpenFiles(files);
        }

        private void OnRecentFileClick(object sender, RoutedEventArgs e) {
            MenuItem item = sender as MenuItem;
            // A missing or empty Tag is ignored, so only menu items built with a path open
            // anything.
            if (item != null && item.Tag != null) {
                string path = item.Tag as string;
                if (!string.IsNullOrEmpty(path)) {
                    GetFileController().OpenFiles(
                        new string[] {
                            path
                        }
                    );
                }
            }
        }

        private void OnConvertFileClick(object sender, RoutedEventArgs e) {
            string[] files = FileDialogs.ShowOpenFileDialog(AppStrings.GetOpenDialogTitle(), false, AppHost.GetFileFilter(), null);
            if (files != null && files.Length != 0) {
                OpenConvertWindow(files[0]);
            }
        }

        private void OnRecentConvertClick(object sender, RoutedEventArgs e) {
            MenuItem item = sender as MenuItem;
            if (item != null && item.Tag != null) {
                string path = item.Tag as string;
                if (!string.IsNullOrEmpty(path)) {
                    OpenConvertWindow(path);
                }
            }
        }

        private void OnClearRecentClick(object sender, RoutedEventArgs e) {
            AppConfig.Instance.ClearRecentFiles();
        }

        private void OnCheckUpdatesClick(object sender, RoutedEventArgs e) {
            AppLifetime.CheckForUpdates();
        }

        private void OnRefreshClick(object sender, RoutedEventArgs e) {
            // With no subscribers, the refresh click does nothing.
            if (refreshRequested != null) {
                refreshRequested(this, EventArgs.Empty);
            }
        }

        private void OnAboutClick(object sender, RoutedEventArgs e) {
            // The window is owned by this one and shown without blocking, so the main window stays
            // usable.
            Window aboutWindow = new AboutWindow();
            aboutWindow.Owner = this;
            aboutWindow.Show();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e) {
            if (closeRequested != null) {
                closeRequested(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Each call opens a new convert window that gets this window's controller and the file
        /// path before it is shown; an empty path opens nothing.
        /// </summary>
        private void OpenConvertWindow(string path) {
            if (string.IsNullOrEmpty(path)) {
                return;
            }
            FileConvertWindow convertWindow = new FileConvertWindow() {
                Owner = this
            };
            convertWindow.SetSession(GetFileController());
            convertWindow.SetFilePath(path);
            convertWindow.Show();
        }

        /// <summary>
        /// Tries to start the URL directly. On a SystemException it runs the program named by
        /// ResourceStrings with the URL as its argument, and a second SystemException is swallowed
        /// so the click does not throw.
        /// </summary>
        public void OpenUrl(string url) {
            try {
                Process.Start(url);
            } catch (SystemException) {
                ProcessStartInfo startInfo = new ProcessStartInfo(ResourceStrings.Get(-342213446), url);
                try {
                    Process.Start(startInfo);
                } catch (SystemException) {
                }
            }
        }

        private void OnDetailsConfirmed(object sender, EventArgs e) {
            DetailsFlyout.IsOpen = false;
        }

        /// <summary>
        /// async void handler, so the window stays responsive while the controller applies the
        /// subtitle. Only an Ok result re-sets the details panel to its current request.
        /// </summary>
        private async void OnSubtitleChosen(object sender, Subtitle context) {
            if (sender is SubtitleSelectionView panel && await GetFileController().ApplySubtitleAsync(panel.GetRequest(), context, true, true) == ConfirmResult.Ok) {
                DetailsPanel.SetRequest(DetailsPanel.GetRequest());
            }
        }

        /// <summary>
        /// Handles the options panel's save request by closing the options flyout.
        /// </summary>
        private void OnPanelClosed(object sender, EventArgs e) {
            OptionsFlyout.IsOpen = false;
        }
    }
}
