/*
 * Hosts the WPF application. It keeps a single running instance, wires up the shell window, the
 * tray icon and a lazily built licensing controller, and implements the IPlatform and
 * IPlatformEvents members. The constructor claims a named mutex, migrates user settings and builds
 * the AppHost. OnStartup reads the command line and either hands it to the first instance over a
 * named pipe or starts the pipe listener. The first OnActivated shows the window and attaches the
 * host, the tray icon and the controller. A background thread turns pipe messages into file opens
 * on the dispatcher, folder watchers call back on pool threads through a shared concurrent map,
 * and closes are routed through _closePlease so the window can hide to the tray instead of
 * exiting.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using SubtitlesCore;
using FileVersionInfo = System.Diagnostics.FileVersionInfo;
using Forms = System.Windows.Forms;
using MahApps.Metro;
using Subtitles.Properties;
using Xamarin;
using App;

namespace Subtitles
{
    /// <summary>
    /// Логика взаимодействия для App.xaml
    /// </summary>
    public sealed partial class App : Application, IPlatform, IPlatformEvents
    {
        /// <summary>
        /// Tray icon created on the first activation. It stays null before that, which
        /// ShowFilesOpenedNotification and ShowFileChangedNotification check.
        /// </summary>
        private TrayIcon _taskbarIcon;
        private AppHost _appHost;
        /// <summary>
        /// Set only by ClosePlease. It tells OnClosing to let the window really close instead of
        /// hiding it to the tray.
        /// </summary>
        private bool _closePlease;
        /// <summary>
        /// Set from a "--background" first argument. It makes the first activation minimize the
        /// window it has just shown.
        /// </summary>
        private bool _startInBackground;
        /// <summary>
        /// First command-line argument when it isn't "--background". It is sent to the running
        /// instance over the pipe, or opened on first activation and then cleared.
        /// </summary>
        private string _fileToOpen;
        /// <summary>
        /// Filled by the Mutex constructor's createdNew output, so it is true only in the process
        /// that created the named mutex.
        /// </summary>
        private bool _isSingleInstance;
        /// <summary>
        /// Held for the life of the process so later processes find the name taken; it is closed
        /// only before a restart.
        /// </summary>
        private Mutex _mutex;
        /// <summary>
        /// The pipe listener thread. The null check in StartBroadcastReceiver keeps a second one
        /// from being started.
        /// </summary>
        private Thread _thread;
        /// <summary>
        /// Licensing controller built lazily by SetupTaskbar; while it is null, CheckAutoPlay
        /// allows opening files.
        /// </summary>
        private ProgressController _taskbar;

        static App()
        {
            // hack to load tooltip's style into resource
            var tooltip = new System.Windows.Controls.ToolTip();
            tooltip.IsOpen = true;
            tooltip.IsOpen = false;

            // Per-user data folder: the local application data folder, then "Subtitles", then a
            // subfolder name read from resources. It is set in the static constructor so it is in
            // place before any instance code reads it.
            PathConfig.AppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Subtitles", ResourceStrings.Get(-342220343));
            ConfigDefaults.SettingsAppDataSuffix = "Subtitles";
        }

        private IPathService _pathService = new DefaultPathService();
        private IStateService _stateService = new DefaultStateService();
        private ISettingsStore _settingsStore = new DefaultSettingsStore();
        /// <summary>
        /// One watcher per watched folder path, touched only by WatchFolder and UnwatchFolder.
        /// </summary>
        private Dictionary<string, FileSystemWatcher> _watchers = new Dictionary<string, FileSystemWatcher>();
        // Read by the watchers' events on pool threads while the UI thread adds and removes.
        private ConcurrentDictionary<FileSystemWatcher, Action<FileChangeEvent>> _watcherChanges = new ConcurrentDictionary<FileSystemWatcher, Action<FileChangeEvent>>();

        public App() : base()
        {
            // GetProductVersion can return null here when the entry assembly or its file can't be
            // read.
            Insights.Initialize("YOUR_INSIGHTS_API_KEY", GetProductVersion(), "Subtitles", null, true);

            // A second process stops here and leaves _appHost null; OnStartup then forwards its
            // argument to the first instance and shuts down. The mutex created by this call is
            // reused by every later IsSingleInstance call.
            if (!IsSingleInstance())
                return;

            // migrate user.config
            try
            {
                // ApplicationSettingsBase.Upgrade pulls values from the previous user.config.
                // Clearing the flag and saving keeps the upgrade from running again on later
                // starts.
                if (Subtitles.Properties.Settings.Default.SettingsNeedUpdate)
                {
                    Subtitles.Properties.Settings.Default.Upgrade();
                    Subtitles.Properties.Settings.Default.SettingsNeedUpdate = false;
                    Subtitles.Properties.Settings.Default.Save();
                }
            }
            catch (SystemException e)
            {
                // A damaged config file shows up either directly or as the inner exception. Either
                // way the file is deleted so the restarted process loads defaults; any other
                // SystemException restarts without deleting anything.
                var ce = e as ConfigurationErrorsException ?? e.InnerException as ConfigurationErrorsException;
                if (ce != null)
                    File.Delete(ce.Filename);

                // Returns at once so nothing more is built in a process that is being replaced.
                RestartApp();
                return;
            }

            // The app passes itself twice, once as the platform and once as the event sink.
            _appHost = new AppHost(this, this);
            _appHost.SetUpdateUrls(AppConfiguration.GetUpdateUrls());
            _appHost.SetErrorReporter(new ErrorReporter());

            // Pushes the current settings into the new host. The handler below repeats this after
            // every settings change, following ReloadSettings.
            UpdateApp();

            SubtitlesCore.PlayerApp.Platform = this; // this must be done in constructor
            AppConfig.Instance.AddSettingsChanged((s, e) =>
            {
                _appHost.ReloadSettings();
                UpdateApp();
            });
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Only the first argument is read; any further arguments are ignored.
            if (e.Args != null && e.Args.Length > 0)
            {
                if (e.Args[0] == "--background")
                    _startInBackground = true;
                else
                    _fileToOpen = e.Args[0];
            }

            // In a second instance, the launch file or an empty line is sent to the running
            // instance, and then this one exits.
            if (!IsSingleInstance())
            {
                // bring up already running instance
                SendIpcMessage();
                Shutdown();
            }

            // The listener runs on a background thread for the life of the process.
            StartBroadcastReceiver(); // run server in background
            InitializeLogging();
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // OnActivated fires each time the app gains focus, so the setup below is guarded. It
            // runs only while the shell window has no file controller, and it installs _appHost as
            // that controller.
            var mainWindow = GetShellWindow();

            if (mainWindow != null && mainWindow.GetFileController() == null)
            {
                mainWindow.Show();
                if (_startInBackground)
                    mainWindow.WindowState = WindowState.Minimized;
                // SetupTaskbar runs synchronously up to its first await, so _taskbar is already
                // assigned when CheckAutoPlay is evaluated below, and the license check applies to
                // the launch file.
                SetupTaskbar();
                mainWindow.SetFileController(_appHost);
                mainWindow.AddRefreshRequested(OnRefreshRequested);
                mainWindow.AddCloseRequested(OnClosePlease);
                mainWindow.Closing += OnClosing;

                // The tray icon image is read from the application's packed resources.
                var resourceInfo = GetResourceStream(new Uri("pack://application:,,,/StatusIcon.ico", UriKind.RelativeOrAbsolute));
                _taskbarIcon = new TrayIcon(resourceInfo.Stream);
                // On a single click, a window hidden to the tray is shown, restored and activated,
                // and a minimized one is restored. A normal visible window is left alone.
                _taskbarIcon.GetNotifyIcon().Click += (ss, ee) =>
                {
                    if (GetShellWindow().Visibility == Visibility.Hidden)
                    {
                        GetShellWindow().Visibility = Visibility.Visible;
                        GetShellWindow().WindowState = WindowState.Normal;
                        GetShellWindow().Activate();
                    }
                    else
                    {
                        if (GetShellWindow().WindowState == WindowState.Minimized)
                        {
                            GetShellWindow().WindowState = WindowState.Normal;
                            GetShellWindow().Activate();
                        }
                    }
                };
                // Double-clicking the notify icon toggles the window between minimized and normal.
                _taskbarIcon.GetNotifyIcon().DoubleClick += (ss, ee) =>
                {
                    if (GetShellWindow().WindowState == WindowState.Minimized)
                    {
                        GetShellWindow().WindowState = WindowState.Normal;
                        GetShellWindow().Activate();
                    }
                    else
                        GetShellWindow().WindowState = WindowState.Minimized;
                };
                // The TrayIcon's own DoubleClick event asks for a real close through ClosePlease.
                _taskbarIcon.DoubleClick += OnTaskbarIconDoubleClick;

                // The launch file opens only when licensing allows it, and it is cleared once
                // handled.
                if (!string.IsNullOrEmpty(_fileToOpen) && CheckAutoPlay())
                {
                    _appHost.OpenFiles(new string[] { _fileToOpen });
                    _fileToOpen = null;
                }
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Null when the process never reached first activation, as in a second instance.
            if (_taskbarIcon != null)
                _taskbarIcon.Dispose();

            base.OnExit(e);
        }

        /// <summary>
        /// Copies four AppConfig values into the host. It does nothing while _appHost is null, as
        /// in a second instance.
        /// </summary>
        private void UpdateApp()
        {
            if (_appHost != null)
            {
                _appHost.SetConversion(AppConfig.Instance.GetAutoSearch());
                _appHost.SetAfterPlay(AppConfig.Instance.GetKeepSubtitles());
                _appHost.SetLimit(AppConfig.Instance.GetConvertLimit());
                _appHost.SetRepeatOnEnd(AppConfig.Instance.GetRepeatOnEnd());
            }
        }

        /// <summary>
        /// Raising the flag before Close is what lets OnClosing pass the close through.
        /// </summary>
        void ClosePlease()
        {
            _closePlease = true;
            GetShellWindow().Close();
        }

        /// <summary>
        /// Example: with close-to-taskbar on, the window's close button leaves _closePlease false,
        /// so the window hides and the close is cancelled. ClosePlease sets the flag first, so the
        /// window closes.
        /// </summary>
        void OnClosing(object s, CancelEventArgs e)
        {
            if (_closePlease == false && AppConfig.Instance.GetCloseToTaskbar())
            {
                GetShellWindow().Hide();
                e.Cancel = true;
            }
        }

        void OnTaskbarIconDoubleClick(object s, EventArgs e)
        {
            ClosePlease();
        }

        /// <summary>
        /// Casts Application.MainWindow, so it throws for any other window type and returns null
        /// before a main window exists.
        /// </summary>
        public MainWindow2 GetShellWindow()
        {
            return (MainWindow2)MainWindow;
        }

        private System.Windows.Controls.ItemsControl Playlist()
        {
            return GetShellWindow().FileItemsControl;
        }

        /// <summary>
        /// The first call creates the mutex with initial ownership. Later calls return the cached
        /// result without touching the mutex again.
        /// </summary>
        bool IsSingleInstance()
        {
            if (_mutex == null)
                _mutex = new Mutex(true, "Subtitles", out _isSingleInstance);

            return _isSingleInstance;
        }        

        /// <summary>
        /// The sender and the listener both build the name this same way, so they meet on one pipe
        /// name.
        /// </summary>
        string GetUniqueIpcName()
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            return string.Format("{0}-{1}", assembly.GetType().GUID, assembly.GetName().Name);
        }

        //////////////////////////////////////////////////////////////////////////
        // mutli instance IPC

        void FocusWindow()
        {
            // Called from the listener thread, so the window work is queued to the UI dispatcher.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        var win = System.Windows.Application.Current?.MainWindow;
                        if (win != null)
                        {
                            // A window hidden to the tray or minimized has to be shown and
                            // restored before Activate can bring it forward.
                            if (win.WindowState == System.Windows.WindowState.Minimized ||
                                win.Visibility == System.Windows.Visibility.Hidden)
                            {
                                win.Show();
                                win.WindowState = System.Windows.WindowState.Normal;
                            }
                            win.Activate();
                            // Switching Topmost on and straight off raises the window above the
                            // others without leaving it pinned on top.
                            win.Topmost = true;  // important
                            win.Topmost = false; // important
                            win.Focus();         // important
                        }
                    })
                );
        }

        bool SendIpcMessage()
        {
            // Only a process that didn't get the mutex sends anything; the first instance returns
            // false.
            if (!IsSingleInstance())
            {
                try
                {
                    var pipeClient = new NamedPipeClientStream(".", GetUniqueIpcName(), PipeDirection.Out, PipeOptions.None);
                    var sw = new StreamWriter(pipeClient);

                    // Waits at most 1000 milliseconds for the first instance's listener. A timeout
                    // throws, and the method returns false.
                    if (!pipeClient.IsConnected)
                        pipeClient.Connect(1000);

                    // Always exactly one line: the launch file, or an empty line that only asks
                    // the first instance to come to the front.
                    sw.WriteLine(_fileToOpen ?? string.Empty);
                    sw.Flush();

                    pipeClient.Close();
                }
                catch (Exception e)
                {
                    Console.Write("Send remote parameter", e);
                    return false;
                }
                return true;
            }
            return false;
        }

        void StartBroadcastReceiver()
        {
            // Each turn of the loop serves one sender, and the loop ends only when the thread is
            // aborted.
            var thread = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        // A fresh server allowing one instance is created for each message and
                        // closed after one line is read, so senders are served one at a time.
                        var pipeServer = new NamedPipeServerStream(GetUniqueIpcName(), PipeDirection.In, 1);
                        pipeServer.WaitForConnection();
                        var r = new StreamReader(pipeServer);
                        // ReadLine gives null or an empty string when the sender had no file. The
                        // window is still focused, but nothing is opened.
                        string message = r.ReadLine();
                        FocusWindow();
                        if (!string.IsNullOrEmpty(message) && _appHost != null)
                        {
                            // Opening the file is queued on the UI thread, and licensing is
                            // checked again at that moment.
                            System.Windows.Application.Current.Dispatcher.BeginInvoke(
                                new Action(() =>
                                {
                                    if (CheckAutoPlay())
                                        _appHost.OpenFiles(new string[] { message });
                                }));
                        }
                        pipeServer.Close();
                    }
                    catch (ThreadAbortException)
                    {
                        break;  // will stop loop on running thread when thread.Abort is abrutly called
                    }
                    catch (Exception e)
                    {
                        // Any other error is logged, and the loop goes on with a new pipe server.
                        Console.WriteLine(ResourceStrings.Get(-342214118), e);
                    }
                }
            });

            // A second call builds a thread but never starts it.
            if (_thread == null) // just to be sure
            {
                _thread = thread;
                thread.IsBackground = true; // thread will be terminated on app end
                thread.Start();
            }
        }

        void CloseBroadcastReceiver()
        {
            if (_mutex != null)
            {
                // The mutex and the listener are released before Restart launches the new process,
                // so that process doesn't find the name still held by this one.
                _mutex.Close();
                _mutex = null;
            }

            if (_thread != null)
            {
                _thread.Abort(); // stop loop on thread
                _thread = null;
            }
        }

        void RestartApp()
        {
            CloseBroadcastReceiver();
            // Restart launches a new process, and the WPF shutdown after it ends this one.
            Forms.Application.Restart();
            System.Windows.Application.Current.Shutdown();
        }

        public IPathService GetPathService()
        {
            return _pathService;
        }

        public IStateService GetStateService()
        {
            return _stateService;
        }

        public ISettingsStore GetSettingsStore()
        {
            return _settingsStore;
        }

        /// <summary>
        /// Returns at once. About five seconds later the dialog appears on the UI thread; once it
        /// is dismissed, the optional link is opened and the application shuts down.
        /// </summary>
        public void ShowDelayedErrorDialog(string message, string linkUrl)
        {
            Task.Run(() =>
            {
                Thread.Sleep(5000);
                Dispatcher.Invoke(new Action(async () =>
                {
                    await GetShellWindow().ShowMessageAsync(
                        AppStrings.ErrorTitle(),
                        message);
                    if (!string.IsNullOrEmpty(linkUrl))
                        Process.Start(linkUrl);

                    Current.Shutdown();
                }));
            });
        }

        public string GetAppName()
        {
            return ResourceStrings.Get(-342213966);
        }

        /// <summary>
        /// Returns null when there is no managed entry assembly, when its location is empty, or
        /// when its file can't be found.
        /// </summary>
        public string GetProductVersion()
        {
            var assembly = System.Reflection.Assembly.GetEntryAssembly();
            if (assembly != null && !string.IsNullOrEmpty(assembly.Location))
            {
                try
                {
                    var versionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
                    if (versionInfo != null)
                        return versionInfo.FileVersion.ToString();
                }
                catch (FileNotFoundException)
                {
                }
            }
            return null;
        }

        public string GetAppDirectory()
        {
            return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Invoke is synchronous, so the caller waits until the action has finished on the UI
        /// thread.
        /// </summary>
        public void RunOnUiThread(Action action)
        {
            this.Dispatcher.Invoke(action);
        }

        /// <summary>
        /// Returns an empty string both when the name is unset and when the store is null, so
        /// callers can't tell unset from empty.
        /// </summary>
        public string GetArbitrarySetting(string name)
        {
            var settings = Subtitles.Properties.Settings.Default.ArbitrarySettings;
            if (settings != null && settings.ContainsKey(name))
            {
                return settings[name];
            }

            return string.Empty;
        }

        public void SetArbitrarySetting(string name, string value)
        {
            // The store stays null until the first write creates it.
            if (Subtitles.Properties.Settings.Default.ArbitrarySettings == null)
            {
                Subtitles.Properties.Settings.Default.ArbitrarySettings = new StringDictionary();
            }

            var settings = Subtitles.Properties.Settings.Default.ArbitrarySettings;
            // StringDictionary.Add throws on a key that already exists, so the old entry is
            // removed first to make this an overwrite. Keys are compared case-insensitively.
            if (settings.ContainsKey(name))
            {
                settings.Remove(name);
            }
            settings.Add(name, value);

            // https://stackoverflow.com/questions/35929599/user-settings-file-is-inaccessible-when-trying-to-save-the-user-settings
            try { Subtitles.Properties.Settings.Default.Save(); }
            // especially: System.IO.IOException: The process cannot access the file because it is being used by another process.
            catch (System.IO.IOException) { };
        }

        /// <summary>
        /// A path that is already being watched is ignored, and its first handler stays in effect.
        /// </summary>
        public void WatchFolder(string path, Action<FileChangeEvent> changeHandler)
        {
            if (_watchers.ContainsKey(path))
                return;

            FileSystemWatcher watcher;
            // Creating a watcher on a missing or unreadable folder throws. The error is logged and
            // nothing is recorded, so a later call can try again.
            try
            {
                watcher = new FileSystemWatcher(path);
                watcher.Created += WatcherChange;
                watcher.Changed += WatcherChange;
                watcher.Deleted += WatcherChange;
                watcher.Filter = string.Empty;
                watcher.IncludeSubdirectories = true;
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception ee)
            {
                Console.WriteLine("Unable to watch {0}: {1}", path, ee);
                return;
            }
            // Stored only after setup succeeds. The handler map is what WatcherChange consults on
            // each event.
            _watchers.Add(path, watcher);
            _watcherChanges[watcher] = changeHandler;
        }

        public void UnwatchFolder(string path)
        {
            FileSystemWatcher watcher;
            // An unknown path is a no-op.
            if (_watchers.TryGetValue(path, out watcher) && watcher != null)
            {
                watcher.EnableRaisingEvents = false; // just in case
                // The handler is removed before the events are unhooked, so an event already in
                // flight finds no handler and is dropped.
                _watcherChanges.TryRemove(watcher, out _);
                watcher.Created -= WatcherChange;
                watcher.Changed -= WatcherChange;
                watcher.Deleted -= WatcherChange;
                watcher.Dispose();
                _watchers.Remove(path);
            }
        }
        
        public string[] GetRecentFiles()
        {
            return AppConfig.Instance.GetRecentFiles();
        }

        public string[] GetFavoriteFiles()
        {
            return AppConfig.Instance.GetFavoriteFiles();
        }

        public bool IsRecentListEnabled()
        {
            return AppConfig.Instance.IsRecentListEnabled();
        }

        public string[] GetLastOpenedFiles()
        {
            return AppConfig.Instance.GetLastOpenedFiles();
        }

        /// <summary>
        /// Never supplies a pending file: both outputs are null and the result is false.
        /// </summary>
        public bool TryGetPendingFile(out string input, out string output)
        {
            input = null;
            output = null;
            return false;
        }

        /// <summary>
        /// Each file is recorded as recent and, when the playlist exists, appended to it. A null
        /// list does nothing.
        /// </summary>
        public void AddFilesToList(List<ConfigFile> files)
        {
            if (files != null)
            {
                foreach (var file in files)
                {
                    AppConfig.Instance.AddRecentFile(file.Filename);
                    if (Playlist() != null)
                        Playlist().Items.Add(file);
                }

                // Adding files takes a collapsed list out of its empty state.
                if (GetShellWindow() != null && GetShellWindow().IsListCollapsed())
                {
                    GetShellWindow().SetEmptyState(false);
                }
            }
        }

        /// <summary>
        /// Expects a non-null list and an existing playlist.
        /// </summary>
        public void RemoveFilesFromList(List<ConfigFile> files)
        {
            foreach (var file in files)
            {
                Playlist().Items.Remove(file);
            }

            // Removing the last item puts the shell window into its empty state.
            if (Playlist().Items.Count == 0)
            {
                GetShellWindow().SetEmptyState(true);
            }
        }

        public void ShowFilesOpenedNotification(string filePath, string[] filePaths)
        {
            // Before the tray icon exists, the call re-queues itself on the dispatcher and keeps
            // retrying until first activation has created the icon.
            if (_taskbarIcon == null)
            {
                Dispatcher.BeginInvoke(new Action(() => ShowFilesOpenedNotification(filePath, filePaths)));
                return;
            }

            if (filePaths != null && filePaths.Length > 0)
            {
                var title = string.Format(AppStrings.FilesOpenedTitleFormat(), Path.GetFileName(filePath));
                string text;
                // Example: three paths give the multiple-files text with the count 3, and one path
                // gives the single-file text with that file's name.
                if (filePaths.Length == 1)
                    text = string.Format(AppStrings.SingleFileOpenedFormat(), Path.GetFileName(filePaths[0]));
                else
                    text = string.Format(AppStrings.MultipleFilesOpenedFormat(), filePaths.Length);

                if (_taskbarIcon != null)
                    _taskbarIcon.ShowBalloon(title, text);
            }
        }

        public void ShowFileChangedNotification(string filePath, string changedFile)
        {
            // Without a tray icon the notification is dropped, with no retry.
            if (_taskbarIcon != null)
            {
                var title = string.Format(AppStrings.FileChangedTitleFormat(), Path.GetFileName(filePath));
                _taskbarIcon.ShowBalloon(title, Path.GetFileName(changedFile));
            }
        }

        /// <summary>
        /// Runs on a watcher's pool thread, and the handler is called on that same thread.
        /// </summary>
        void WatcherChange(object sender, FileSystemEventArgs e)
        {
            var watcher = sender as FileSystemWatcher;
            Action<FileChangeEvent> changeHandler;
            // Events from a watcher whose handler UnwatchFolder has already removed are ignored.
            if (watcher != null && _watcherChanges.TryGetValue(watcher, out changeHandler) && changeHandler != null)
            {
                var kind = FileChangeKind.None;
                switch (e.ChangeType)
                {
                    case WatcherChangeTypes.Changed:
                        kind = FileChangeKind.Changed;
                        break;
                    case WatcherChangeTypes.Created:
                        kind = FileChangeKind.Created;
                        break;
                    case WatcherChangeTypes.Deleted:
                        kind = FileChangeKind.Deleted;
                        break;
                    case WatcherChangeTypes.Renamed:
                        kind = FileChangeKind.Renamed;
                        break;
                }

                // Change types outside the four mapped ones stay None and are not reported.
                if (kind != FileChangeKind.None)
                    changeHandler(new FileChangeEvent(e.FullPath, kind));
            }
        }

        void InitializeLogging()
        {
            Logging.SetApplicationName(ResourceStrings.Get(-342214015));
            Logging.SetEnabled(true);
            Logging.Initialize();
        }

        /// <summary>
        /// Opening files is allowed until the licensing controller exists; after that it follows
        /// the license state.
        /// </summary>
        bool CheckAutoPlay()
        {
            return _taskbar == null || _taskbar.GetSettings().IsLicensed();
        }

        /// <summary>
        /// Declared async void, so callers don't wait. Everything before the await on Load runs
        /// synchronously, so _taskbar is set by the time the call returns.
        /// </summary>
        async void SetupTaskbar()
        {
            if (_taskbar == null) // lazy load taskbar
            {
                var ci = new Product(ResourceStrings.Get(-342214540), ResourceStrings.Get(-342214545), ResourceStrings.Get(-342214564));
                string userId;
                string licenseKey;
                // A licensed user with a stored license and a non-empty user id is identified to
                // the Insights session.
                if (ci.IsLicensed() && ci.TryGetStoredLicense(out userId, out licenseKey) && !string.IsNullOrEmpty(userId))
                {
                    Insights.Identify(userId, (IDictionary<string, string>)null);
                }

                ci.Name = AppStrings.ProductName;
                ci.SetTag(ResourceStrings.Get(-342213709));

                var firstSegment = new Measure();
                firstSegment.SetUnit(ResourceStrings.Get(-342215522));
                // Two segments of 19 each, with a 30 passed to SetTrialDays.
                firstSegment.SetMaximum(19d);
                var secondSegment = new Measure();
                secondSegment.SetUnit(ResourceStrings.Get(-342215477));
                secondSegment.SetMaximum(19d);
                ci.SetPrices(new Measure[] { firstSegment, secondSegment });

                ci.SetTrialDays(30);
                ci.SetPurchaseUrl(AppStrings.ProductDescription());
                ci.SetTitle(string.Format(AppStrings.ProductTitleFormat(), ci.Name));
                if (GetShellWindow().Icon != null)
                {
                    ci.Image = GetShellWindow().Icon;
                }
                ci.AddFeature(ResourceStrings.Get(-342214682));
                ci.AddFeature(ResourceStrings.Get(-342214718));
                ci.AddFeature(ResourceStrings.Get(-342214850));

                // The controller is tied to the shell window, and it gets its theme resources and
                // closing handler before Load starts.
                _taskbar = new ProgressController(ci, GetShellWindow());

                var resourceDictionary = new ResourceDictionary();

                // https://github.com/MahApps/MahApps.Metro/wiki/Themes
                var appTheme = ThemeManager.GetAppTheme("BaseLight");
                var accent = ThemeManager.GetAccent("Red");

                // The light base theme and the red accent are merged into one dictionary that is
                // handed to the controller.
                resourceDictionary.MergedDictionaries.Add(appTheme.Resources);
                resourceDictionary.MergedDictionaries.Add(accent.Resources);
                _taskbar.SetResources(resourceDictionary);

                // Every close of the controller's window goes through OnTaskbarClosing.
                _taskbar.AddClosing(OnTaskbarClosing);

                await _taskbar.Load();
            }
        }

        /// <summary>
        /// Forwarded from the shell window, and ignored before the controller is created.
        /// </summary>
        void OnRefreshRequested(object s, EventArgs e)
        {
            if (_taskbar != null)
                _taskbar.Refresh();
        }

        void OnClosePlease(object s, EventArgs e)
        {
            ClosePlease();
        }

        /// <summary>
        /// Cancel is set before the first await because a value set after it comes too late for the
        /// closing event. Without a host or a coupon nothing more happens; with a coupon, the app
        /// either opens the coupon page or shuts down.
        /// </summary>
        async void OnTaskbarClosing(object s, CancelEventArgs e)
        {
            e.Cancel = true;
            if (_appHost == null)
                return;

            var coupon = await _appHost.GetCouponAsync();
            if (coupon != null)
            {
                MetroWindow activeWindow = null;
                // Looks for an active Metro window other than the shell to host the discount
                // question.
                foreach (var w in Application.Current.Windows)
                {
                    var mw = w as MetroWindow;
                    if (mw != null && mw != GetShellWindow() && mw.IsActive)
                    {
                        activeWindow = mw;
                        break;
                    }
                }

                if (activeWindow != null)
                {
                    // Example: a coupon whose Percent is 20 shows "20%" in both the title and the
                    // message.
                    var percent = string.Format("{0}%", coupon.Percent);
                    var downloadTitle = string.Format(AppStrings.DiscountTitleFormat(), AppStrings.ProductName, percent);
                    var downloadQuestion = string.Format(AppStrings.DiscountMessageFormat(), AppStrings.ProductName, percent);
                    var settings = new MetroDialogSettings()
                    {
                        AffirmativeButtonText = AppStrings.Yes,
                        NegativeButtonText = AppStrings.No
                    };
                    var response = await activeWindow.ShowMessageAsync(downloadTitle, downloadQuestion, MessageDialogStyle.AffirmativeAndNegative, settings);
                    if (response == MessageDialogResult.Affirmative)
                    {
                        // Accepting opens the coupon page and keeps the app running. Declining, or
                        // finding no active window, falls through to shutdown.
                        GetShellWindow().OpenUrl(_taskbar.GetSettings().GetCouponUrl(coupon.Code));
                        return;
                    }
                }

                Current.Shutdown();
            }
        }
    }
}
