/*
 * The window shows a list of file requests with a search flyout and an options flyout, and passes
 * user actions such as drops, clicks and context menus to an AppHost controller that is set from
 * outside through SetFileController. Drag-over and drop both go through TryHandleDrop, which asks
 * the controller whether the files can be opened and opens them only on the actual drop. List
 * entries raise retry, remove and show-files events whose sender carries the ConfigFile request.
 * The context menu records the entry under the cursor in selectedRequest for the later Remove
 * command. Clear and close are not handled here; they raise events that subscribers attach through
 * the Add/Remove methods.
 */
namespace App.Login {
        using System;
        using System.Collections.Generic;
        using System.Diagnostics;
        using System.Windows.Controls;
        using System.Windows.Media;
        using System.Windows;
        using MahApps.Metro;
        using System.IO;
        using MahApps.Metro.Controls;

        public sealed partial class MainWindow2 : MetroWindow
        {
                /// <summary>
                /// Backing delegate for the clear event. It is changed only by AddClearRequested
                /// and RemoveClearRequested and raised by OnClearClick. It is null while there are
                /// no subscribers, which is why it is raised with ?.Invoke.
                /// </summary>
                private EventHandler clearRequested;
                /// <summary>
                /// Backing delegate for the close event. It is changed only by AddCloseRequested
                /// and RemoveCloseRequested and raised by OnCloseClick. It is null while there are
                /// no subscribers.
                /// </summary>
                private EventHandler closeRequested;
                private AppHost fileController;
                /// <summary>
                /// Set by OnFileListContextMenuOpening to the entry under the cursor, or to null
                /// when no entry is hit. OnRemoveClick reads it and then resets it.
                /// </summary>
                private ConfigFile selectedRequest;

                public MainWindow2()
                {
                        // This must run first, because the lines below use the named elements it
                        // creates: searchPanel, optionsPanel and the recent menus.
                        InitializeComponent();

                        BorderThickness = new Thickness(1.0);
                        BorderBrush = null;

                        // FindResource throws if the key is missing. The as cast gives null when
                        // the resource is not a SolidColorBrush, and the glow brush is then null.
                        GlowBrush = FindResource("Subtitles.Black") as SolidColorBrush;

                        // Closing the search panel hides the search flyout. Picking a subtitle in
                        // that panel starts the apply flow in OnSubtitleSelected.
                        searchPanel.AddCloseRequested(hide_flyout);
                        searchPanel.AddSubtitleSelected(OnSubtitleSelected);

                        // A save request from the options panel only closes the options flyout.
                        optionsPanel.AddSaveRequested((sender, e) => optionsFlyout.IsOpen = false);

                        MenuItemPopupExtensions.PositionPopupWhenLoaded(this.openRecentMenu);
                        MenuItemPopupExtensions.PositionPopupWhenLoaded(this.contextRecentMenu);
                        // The margin change waits for Loaded because Template.FindName only finds
                        // parts after the template has been applied, which has not happened yet in
                        // the constructor.
                        this.Loaded += OnWindowLoaded;
                }

                /// <summary>
                /// Subscribes without a lock. It combines the handler into a snapshot of the field
                /// and publishes the result with CompareExchange. If another thread changed the
                /// field in the meantime, the returned value differs from the snapshot and the loop
                /// retries from the newer value. Delegates are immutable, so a failed attempt
                /// leaves nothing to undo.
                /// </summary>
                public void AddClearRequested(EventHandler handler)
                {
                        EventHandler had = this.clearRequested;
                        while (true)
                        {
                                EventHandler lastHandler = had;
                                EventHandler newHandler = ((EventHandler)Delegate.Combine(lastHandler, handler));
                                had = System.Threading.Interlocked.CompareExchange(ref this.clearRequested, newHandler, lastHandler);
                                // This is a reference comparison: it succeeds only when the field
                                // still held exactly the snapshot this pass started from.
                                if ((object)had == (object)lastHandler)
                                        break;
                        }
                }

                /// <summary>
                /// Uses the same retry loop with Delegate.Remove. Removing a handler that was never
                /// added leaves the list unchanged, and removing the last handler sets the field
                /// back to null.
                /// </summary>
                public void RemoveClearRequested(EventHandler handler)
                {
                        EventHandler had = this.clearRequested;
                        while (true)
                        {
                                EventHandler lastHandler = had;
                                EventHandler newHandler = ((EventHandler)Delegate.Remove(lastHandler, handler));
                                had = System.Threading.Interlocked.CompareExchange(ref this.clearRequested, newHandler, lastHandler);
                                if ((object)had == (object)lastHandler)
                                        break;
                        }
                }

                /// <summary>
                /// Uses the same compare-and-swap loop as AddClearRequested, for the close event.
                /// </summary>
                public void AddCloseRequested(EventHandler handler)
                {
                        EventHandler had = this.closeRequested;
                        while (true)
                        {
                                EventHandler lastHandler = had;
                                EventHandler newHandler = ((EventHandler)Delegate.Combine(lastHandler, handler));
                                had = System.Threading.Interlocked.CompareExchange(ref this.closeRequested, newHandler, lastHandler);
                                if ((object)had == (object)lastHandler)
                                        break;
                        }
                }

                /// <summary>
                /// Uses the same loop as RemoveClearRequested, for the close event.
                /// </summary>
                public void RemoveCloseRequested(EventHandler handler)
                {
                        EventHandler had = this.closeRequested;
                        while (true)
                        {
                                EventHandler lastHandler = had;
                                EventHandler newHandler = ((EventHandler)Delegate.Remove(lastHandler, handler));
                                had = System.Threading.Interlocked.CompareExchange(ref this.closeRequested, newHandler, lastHandler);
                                if ((object)had == (object)lastHandler)
                                        break;
                        }
                }

                /// <summary>
                /// The controller may be null until SetFileController is called. Drag handling checks for
                /// null, but the click handlers call it directly.
                /// </summary>
                public AppHost GetFileController()
                {
                        return this.fileController;
                }

                /// <summary>
                /// Replaces the controller that every handler below reads through
                /// GetFileController.
                /// </summary>
                public void SetFileController(AppHost value)
                {
                        this.fileController = value;
                }

                public SubtitleOptionsView GetOptionsPanel()
                {
                        return this.optionsPanel;
                }

                /// <summary>
                /// Returns true while the scroller is collapsed, which is the state that
                /// SetListVisible(true) produces.
                /// </summary>
                public bool IsListHidden()
                {
                        return this.listScroller.Visibility == Visibility.Collapsed;
                }

                /// <summary>
                /// Passing true collapses the list scroller and shows the empty label; passing
                /// false shows the list and collapses the label. The two are always set together,
                /// so exactly one of them is visible.
                /// </summary>
                public void SetListVisible(bool value)
                {
                        if (value)
                        {
                                this.listScroller.Visibility = Visibility.Collapsed;
                                this.emptyLabel.Visibility = Visibility.Visible;
                        }
                        else
                        {
                                this.listScroller.Visibility = Visibility.Visible;
                                this.emptyLabel.Visibility = Visibility.Collapsed;
                        }
                }

                private void OnDrop(object sender, DragEventArgs e)
                {
                        TryHandleDrop(sender, e, true);
                }

                private void OnPreviewDragOver(object sender, DragEventArgs e)
                {
                        OnDragOver(sender, e);
                        // Marking the preview event handled keeps elements inside the window from
                        // handling the drag themselves and replacing the effect chosen here.
                        e.Handled = true;
                }

                private void OnDragOver(object sender, DragEventArgs e)
                {
                        // The Copy effect is used when the controller accepts the files; otherwise
                        // None shows the no-drop cursor.
                        if (TryHandleDrop(sender, e, false))
                                e.Effects = DragDropEffects.Copy;
                        else
                                e.Effects = DragDropEffects.None;
                }

                /// <summary>
                /// Used both for drag feedback (addFiles false, query only) and for the actual drop
                /// (addFiles true). It returns false when no controller is set or the data is not a file
                /// list.
                /// </summary>
                private bool TryHandleDrop(object sender, DragEventArgs e, bool addFiles)
                {
                        if (GetFileController() != null && e.Data.GetDataPresent(DataFormats.FileDrop))
                        {
                                // FileDrop data is an array of the dropped paths.
                                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                                bool supported = GetFileController().CanOpenFiles(files);
                                // During drag-over (addFiles false) the files are only checked. On
                                // the drop the same check runs again before OpenFiles, so
                                // unsupported files are never opened.
                                if (supported && addFiles)
                                        GetFileController().OpenFiles(files);
                                return supported;
                        }
                        return false;
                }

                private void OnEntryRetry(object sender, RoutedEventArgs e)
                {
                        // The sender is the RequestStatusView of the clicked list entry, and its
                        // Request identifies the item to act on.
                        ConfigFile request = (sender as RequestStatusView).Request;
                        GetFileController().ProcessRequest(request, true);
                }

                private void OnEntryRemove(object sender, RoutedEventArgs e)
                {
                        ConfigFile request = (sender as RequestStatusView).Request;
                        // The filename goes into the recent list before the request is removed, so
                        // it can be reopened later from the recent menus.
                        AppConfig.Instance.AddRecentFile(request.Filename);
                        GetFileController().RemoveRequest(request);
                }

                private void OnEntryShowFiles(object sender, RoutedEventArgs e)
                {
                        // Works as a toggle: while the search flyout is open, a click only closes
                        // it, even when the click comes from a different entry.
                        if (this.searchFlyout.IsOpen)
                        {
                                this.searchFlyout.IsOpen = false;
                                return;
                        }

                        ConfigFile request = (sender as RequestStatusView).Request;
                        int requestsCount = request.CountItems();
                        // Exactly one item uses the single title. Any other count, including 0,
                        // fills the count format, so 3 items puts 3 into that format.
                        if (requestsCount == 1)
                                this.searchFlyout.Header = AppStrings.GetSingleSubtitleTitle();
                        else
                                this.searchFlyout.Header = string.Format(AppStrings.GetSubtitleCountTitleFormat(), request.CountItems());

                        // The panel gets the request before the flyout opens, so it already shows
                        // this entry's content.
                        searchPanel.SetRequest(request);
                        this.searchFlyout.IsOpen = true;
                }

                private void OnClearFinishedClick(object sender, RoutedEventArgs e)
                {
                        GetFileController().ClearFinished();
                }

                private void OnFileListContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
                {
                        // Cleared first, so a right-click on empty space leaves nothing for
                        // OnRemoveClick to remove.
                        selectedRequest = null;
                        Point position = new Point(e.CursorLeft, e.CursorTop);
                        // Hit-tests at the cursor and then walks up the visual parents to the
                        // first RequestStatusView. A click on any child of an entry, such as its
                        // text, selects that entry.
                        HitTestResult result = VisualTreeHelper.HitTest(fileList, position);
                        if (result != null)
                                for (DependencyObject i = result.VisualHit; i != null; i = VisualTreeHelper.GetParent(i))
                                {
                                        if (i is RequestStatusView)
                                        {
                                                RequestStatusView ctrl = i as RequestStatusView;
                                                selectedRequest = ctrl.Request;
                                                // Remove is enabled only for entries in the Finished
                                                // or Failed state.
                                                removeMenuItem.IsEnabled = selectedRequest.GetStatus() == EntryState.Finished || selectedRequest.GetStatus() == EntryState.Failed;
                                                break;
                                        }
                                }
                }

                private void OnOpenButtonClick(object sender, RoutedEventArgs e)
                {
                        // Rebuilds both recent menus before the button's context menu opens. The
                        // args are null because update_recent_files does not read them.
                        update_recent_files(sender, null);
                        (sender as System.Windows.Controls.Button).ContextMenu.IsOpen = true;
                        e.Handled = true;
                }

                private void OnHelpClick(object sender, RoutedEventArgs e)
                {
                        // Opens the options help page through OpenPath.
                        OpenPath("https://subtitles.example/wiki/App-Options");
                }

                /// <summary>
                /// Rebuilds both menus from AppConfig. In openRecentMenu, file items sit before the
                /// first Separator and fixed items follow it. contextRecentMenu keeps its first two
                /// items, the second being a separator that is shown only when recent files exist.
                /// </summary>
                private void update_recent_files(object sender, ContextMenuEventArgs e)
                {
                        while (true)
                        {
                                // Removes leading items until the first separator. A separator
                                // must be present, otherwise Items[0] is eventually read from an
                                // empty collection and throws.
                                if (!(openRecentMenu.Items[0] is System.Windows.Controls.Separator))
                                {
                                        openRecentMenu.Items.RemoveAt(0);
                                        continue;
                                }
                                break;
                        }

                        // Keeps indexes 0 and 1 and drops every file item added by the previous
                        // rebuild.
                        while (contextRecentMenu.Items.Count > 2)
                                contextRecentMenu.Items.RemoveAt(2);

                        string[] recentFiles = AppConfig.Instance.GetRecentFiles();
                        if (recentFiles != null && recentFiles.Length > 0)
                        {
                                // Walks the list backwards. With ["a","b","c"], Insert(0) leaves
                                // openRecentMenu as a, b, c above its separator, while Add leaves
                                // contextRecentMenu as c, b, a after index 1.
                                for (int i = recentFiles.Length - 1; i >= 0; i--)
                                {
                                        string file = recentFiles[i];

                                        System.Windows.Controls.MenuItem openSubitem = new System.Windows.Controls.MenuItem();
                                        // Items in this menu add the file to this window's list
                                        // through the controller. Context-menu items instead open
                                        // a separate window through OnRecentFileClick. The Tag
                                        // holds the full path, while the Header shows only the
                                        // file name.
                                        openSubitem.Click += (itemSender, itemArgs) => { System.Windows.Controls.MenuItem mi = itemSender as System.Windows.Controls.MenuItem; if (mi != null && mi.Tag != null) { string path = mi.Tag as string; if (!string.IsNullOrEmpty(path)) { GetFileController().OpenFiles(new string[] { path }); } } };
                                        openSubitem.Header = Path.GetFileName(file);
                                        openSubitem.Tag = file;
                                        openRecentMenu.Items.Insert(0, openSubitem);

                                        System.Windows.Controls.MenuItem recentSubitem = new System.Windows.Controls.MenuItem();
                                        recentSubitem.Click += OnRecentFileClick;
                                        recentSubitem.Header = Path.GetFileName(file);
                                        recentSubitem.Tag = file;
                                        contextRecentMenu.Items.Add(recentSubitem);
                                }

                                // With at least one recent file, the submenu is enabled and the
                                // separator above the context-menu items is shown.
                                openRecentMenu.IsEnabled = true;
                                (contextRecentMenu.Items[1] as System.Windows.Controls.Separator).Visibility = Visibility.Visible;
                        }
                        else
                        {
                                // With no recent files, the submenu is disabled and the separator
                                // is collapsed, so the context menu shows no empty section.
                                openRecentMenu.IsEnabled = false;
                                (contextRecentMenu.Items[1] as System.Windows.Controls.Separator).Visibility = Visibility.Collapsed;
                        }
                }

                private void OnRecentFileClick(object sender, RoutedEventArgs e)
                {
                        System.Windows.Controls.MenuItem mi = sender as System.Windows.Controls.MenuItem;
                        if (mi != null && mi.Tag != null)
                        {
                                string path = mi.Tag as string;
                                if (!string.IsNullOrEmpty(path))
                                        open_file(path);
                        }
                }

                private void OnCommandClick(object sender, RoutedEventArgs e)
                {
                        AppCommands.Execute();
                }

                private void OnAboutClick(object sender, RoutedEventArgs e)
                {
                        Window helpWnd = (Window)new AboutWindow();
                        helpWnd.Owner = this;
                        helpWnd.Show();
                }

                private void OnCloseClick(object sender, RoutedEventArgs e)
                {
                        // The window does not close itself here; it only notifies the close
                        // subscribers.
                        closeRequested?.Invoke(this, EventArgs.Empty);
                }

                private void OnAddFilesClick(object sender, RoutedEventArgs e)
                {
                        // Multi-select dialog. The selected paths go straight to the controller's
                        // list.
                        string[] files = FileDialogs.ShowOpenFileDialog(AppStrings.GetOpenDialogTitle(), true, AppHost.GetFileFilter(), null);
                        GetFileController().OpenFiles(files);
                }

                private void OnClearRecentClick(object sender, RoutedEventArgs e)
                {
                        // Only the stored list is cleared; the menus reflect it at their next
                        // rebuild.
                        AppConfig.Instance.ClearRecentFiles();
                }

                private void OnOpenFileClick(object sender, RoutedEventArgs e)
                {
                        // Single-select dialog. Only the first returned path is used, and it opens
                        // in its own window rather than in the list.
                        string[] files = FileDialogs.ShowOpenFileDialog(AppStrings.GetOpenDialogTitle(), false, AppHost.GetFileFilter(), null);
                        if (files != null && files.Length > 0)
                                open_file(files[0]);
                }

                private void OnClearClick(object sender, RoutedEventArgs e)
                {
                        clearRequested?.Invoke(this, EventArgs.Empty);
                }

                private void OnSearchButtonClick(object sender, RoutedEventArgs e)
                {
                        // Works as a toggle. LoadOptions runs before every opening, so the panel
                        // shows the current values each time.
                        if (optionsFlyout.IsOpen)
                        {
                                optionsFlyout.IsOpen = false;
                                return;
                        }

                        optionsPanel.LoadOptions();
                        optionsFlyout.IsOpen = true;
                }

                private void OnRemoveClick(object sender, RoutedEventArgs e)
                {
                        if (selectedRequest != null)
                        {
                                // Reset after removal, so a second Remove click without a new
                                // context menu does nothing.
                                GetFileController().RemoveRequest(selectedRequest);
                                selectedRequest = null;
                        }
                }

                /// <summary>
                /// Opens a separate non-modal window per file, sharing this window's controller.
                /// </summary>
                private void open_file(string file)
                {
                        // A null or empty path opens no window.
                        if (string.IsNullOrEmpty(file))
                                return;

                        MainWindow3 dlg = new MainWindow3();
                        // With this window as Owner, WPF keeps the new window above this one and
                        // closes it together with this one.
                        dlg.Owner = this;
                        dlg.SetSession(GetFileController());
                        dlg.SetSourcePath(file);
                        dlg.Show();
                }

                /// <summary>
                /// First lets the shell start the target directly. If that throws a
                /// SystemException, it retries with an explicit program given by StringResolver and
                /// passes the url as its argument. A failure there is swallowed, so nothing opens
                /// and no error is shown.
                /// </summary>
                public void OpenPath(string url)
                {
                        try
                        {
                                Process.Start(url);
                        }
                        catch (System.SystemException)
                        {
                                ProcessStartInfo sInfo = new ProcessStartInfo(StringResolver.Resolve(1282393595), url);
                                try
                                {
                                        Process.Start(sInfo);
                                }
                                catch (System.SystemException)
                                { }
                        }
                }

                private void hide_flyout(object sender, EventArgs e)
                {
                        searchFlyout.IsOpen = false;
                }

                private async void OnSubtitleSelected(object sender, Subtitle e)
                {
                        // Senders other than SubtitleSearchView are ignored. The request comes
                        // from the panel that raised the event, and the flag arguments are passed
                        // as true.
                        var panel = sender as SubtitleSearchView;
                        if (panel != null)
                        {
                                var result = await GetFileController().ApplySubtitleAsync(panel.GetRequest(), e, true, true);
                                // After a download that reports Ok, the panel is reset to
                                // the request it already shows so that it redraws its list.
                                if (result == ConfirmResult.Ok)
                                        searchPanel.SetRequest(searchPanel.GetRequest());
                        }
                }

                private void OnWindowLoaded(object sender, RoutedEventArgs e)
                {
                        // Looks up the template part that holds the right-side window commands.
                        // When the template has no such part, the margin is left unchanged.
                        var rightWIndowCommandsPresenter = Template.FindName("PART_RightWindowCommands", this) as ContentControl;
                        if (rightWIndowCommandsPresenter != null)
                        {
                                // Thickness is a struct, so the copy is changed and then assigned
                                // back; changing it in place would not reach the control.
                                var margin = rightWIndowCommandsPresenter.Margin;
                                margin.Left = 3;
                                rightWIndowCommandsPresenter.Margin = margin;
                        }
                }
        }
}
