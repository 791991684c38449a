/*
 * Reads and writes user options: LoadOptions fills the tab control, three check boxes, the
 * language panel and the action panel from AppConfig.Instance and from a registry value under
 * HKEY_CURRENT_USER. Each check box's Checked and Unchecked handlers write the new state straight
 * back. The startup box works through SetRunAtStartup and IsRunAtStartupEnabled, which both open
 * the key through OpenRunKey, and it is reset to what the registry reports when a write fails. The
 * save button persists nothing itself; it only raises the handlers added through AddSaveRequested.
 * InitializeComponent must run first, because Connect is what fills the control fields.
 */
namespace App.Login
{
    using MahApps.Metro.Controls;
    using Microsoft.Win32;
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Security;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;

    public sealed class SubtitleOptionsView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Holds the handler list for save requests; AddSaveRequested and RemoveSaveRequested
        /// replace it whole rather than changing it in place.
        /// </summary>
        private EventHandler saveRequested;
        /// <summary>
        /// Set by InitializeComponent so the markup is loaded at most once per instance.
        /// </summary>
        private bool contentLoaded;
        /// <summary>
        /// The control fields are assigned by Connect while the markup loads and stay null until
        /// InitializeComponent has run.
        /// </summary>
        internal MetroAnimatedSingleRowTabControl tabControl;
        internal CheckBox autoSearchCheckBox;
        internal CheckBox runAtStartupCheckBox;
        internal CheckBox keepSubtitlesCheckBox;
        internal ArgumentsPanel languagePanel;
        internal FolderListControl sourcePanel;
        internal SubtitleSettingsPanel actionPanel;

        public SubtitleOptionsView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Adds a handler without a lock: it combines the handler with the last value read and
        /// swaps the result in only if the field still holds that value. If another thread changed
        /// the field in between, CompareExchange returns the newer list and the loop retries with
        /// it. Adding the same handler twice makes it run twice.
        /// </summary>
        public void AddSaveRequested(EventHandler handler)
        {
            EventHandler current = this.saveRequested;
            while (true)
            {
                EventHandler previous = current;
                EventHandler combined = (EventHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange<EventHandler>(ref this.saveRequested, combined, previous);
                if (ReferenceEquals(current, previous))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Uses the same retry loop as AddSaveRequested; Delegate.Remove drops the last occurrence
        /// of the handler and leaves the list unchanged if the handler is absent.
        /// </summary>
        public void RemoveSaveRequested(EventHandler handler)
        {
            EventHandler current = this.saveRequested;
            while (true)
            {
                EventHandler previous = current;
                EventHandler combined = (EventHandler)Delegate.Remove(previous, handler);
                current = Interlocked.CompareExchange<EventHandler>(ref this.saveRequested, combined, previous);
                if (ReferenceEquals(current, previous))
                {
                    break;
                }
            }
        }

        public void LoadOptions()
        {
            // Each IsChecked assignment below that changes a box's state raises Checked or
            // Unchecked, so the change handlers run and write the loaded value back to AppConfig
            // or the registry.
            this.tabControl.SelectedIndex = 0;
            this.autoSearchCheckBox.IsChecked = new bool?(AppConfig.Instance.GetAutoSearch());
            this.runAtStartupCheckBox.IsChecked = new bool?(this.IsRunAtStartupEnabled());
            this.keepSubtitlesCheckBox.IsChecked = new bool?(AppConfig.Instance.GetKeepSubtitles());
            this.languagePanel.SetArguments(AppConfig.Instance.GetLanguages());
            this.actionPanel.LoadSettings();
        }

        /// <summary>
        /// Returns true only when the value named after the executable's file name without
        /// extension is a string that, after leading double quotes are trimmed, starts with the
        /// full assembly path, compared case-sensitively. For example, the path C:\App\Foo.exe
        /// looks up the value Foo and accepts "C:\App\Foo.exe" /x. A missing key, a non-string
        /// value or a SystemException gives false.
        /// </summary>
        private bool IsRunAtStartupEnabled()
        {
            // The key is opened read-only and disposed on return.
            using RegistryKey key = this.OpenRunKey(false);
            if (key != null)
            {
                try
                {
                    string executablePath = this.GetExecutablePath();
                    string name = Path.GetFileNameWithoutExtension(executablePath);
                    string command = key.GetValue(name) as string;
                    return ((command != null) && command.TrimStart(new char[] { '"' }).StartsWith(executablePath, StringComparison.Ordinal));
                }
                catch (SystemException)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when the write or delete went through, including a disable where the value
        /// never existed. Returns false when the key cannot be opened for writing or a
        /// SystemException occurs, and RunAtStartupCheckBox_Changed uses that false to resync the
        /// box.
        /// </summary>
        private bool SetRunAtStartup(bool enabled)
        {
            using RegistryKey key = this.OpenRunKey(true);
            if (key != null)
            {
                string value = this.GetExecutablePath();
                string name = Path.GetFileNameWithoutExtension(value);
                try
                {
                    if (enabled)
                    {
                        // Stores the resolved format string with the assembly path placed into its
                        // placeholder.
                        key.SetValue(name, string.Format(StringResolver.Resolve(1282405253), value));
                    }
                    else
                    {
                        try
                        {
                            // DeleteValue throws ArgumentException when the value is absent; that
                            // is caught so that disabling an already missing entry still counts as
                            // success.
                            key.DeleteValue(name);
                        }
                        catch (ArgumentException)
                        {
                        }
                    }
                    return true;
                }
                catch (SystemException)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null when OpenSubKey finds no such subkey or when a SecurityException denies
        /// access, and both callers treat null as failure.
        /// </summary>
        private RegistryKey OpenRunKey(bool writable)
        {
            try
            {
                return Registry.CurrentUser.OpenSubKey(StringResolver.Resolve(1282405226), writable);
            }
            catch (SecurityException)
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the executing assembly's location both as the source of the value name and as the
        /// prefix a stored command must match.
        /// </summary>
        private string GetExecutablePath()
        {
            return Assembly.GetExecutingAssembly().Location;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.saveRequested != null)
            {
                this.saveRequested(this, EventArgs.Empty);
            }
        }

        private void AutoSearchCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            CheckBox box = sender as CheckBox;
            // An indeterminate (null) IsChecked is stored as false.
            AppConfig.Instance.SetAutoSearch(box.IsChecked.HasValue ? box.IsChecked.Value : false);
        }

        private void RunAtStartupCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            CheckBox box = sender as CheckBox;
            // On failure the box is set back to the real registry state. That assignment raises
            // Checked or Unchecked again and re-enters this handler, and the cycle stops once the
            // assignment no longer changes the box's state.
            if (!this.SetRunAtStartup(box.IsChecked.HasValue ? box.IsChecked.Value : false))
            {
                box.IsChecked = new bool?(this.IsRunAtStartupEnabled());
            }
        }

        private void KeepSubtitlesCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            CheckBox box = sender as CheckBox;
            AppConfig.Instance.SetKeepSubtitles(box.IsChecked.HasValue ? box.IsChecked.Value : false);
        }

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (!this.contentLoaded)
            {
                this.contentLoaded = true;
                Uri resourceLocator = new Uri(StringResolver.Resolve(1282405182), UriKind.Relative);
                Application.LoadComponent(this, resourceLocator);
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never), GeneratedCode("PresentationBuildTasks", "4.0.0.0"), DebuggerNonUserCode]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            // Matches connection ids from the markup to fields; ids 2 to 4 route both Checked and
            // Unchecked to one handler so that a single method sees every change, and id 8 wires
            // the save button without keeping a field.
            switch (connectionId)
            {
                case 1:
                    this.tabControl = (MetroAnimatedSingleRowTabControl) target;
                    return;

                case 2:
                    this.autoSearchCheckBox = (CheckBox) target;
                    this.autoSearchCheckBox.Checked += new RoutedEventHandler(this.AutoSearchCheckBox_Changed);
                    this.autoSearchCheckBox.Unchecked += new RoutedEventHandler(this.AutoSearchCheckBox_Changed);
                    return;

                case 3:
                    this.runAtStartupCheckBox = (CheckBox) target;
                    this.runAtStartupCheckBox.Checked += new RoutedEventHandler(this.RunAtStartupCheckBox_Changed);
                    this.runAtStartupCheckBox.Unchecked += new RoutedEventHandler(this.RunAtStartupCheckBox_Changed);
                    return;

                case 4:
                    this.keepSubtitlesCheckBox = (CheckBox) target;
                    this.keepSubtitlesCheckBox.Checked += new RoutedEventHandler(this.KeepSubtitlesCheckBox_Changed);
                    this.keepSubtitlesCheckBox.Unchecked += new RoutedEventHandler(this.KeepSubtitlesCheckBox_Changed);
                    return;

                case 5:
                    this.languagePanel = (ArgumentsPanel) target;
                    return;

                case 6:
                    this.sourcePanel = (FolderListControl) target;
                    return;

                case 7:
                    this.actionPanel = (SubtitleSettingsPanel) target;
                    return;

                case 8:
                    ((Button) target).Click += new RoutedEventHandler(this.SaveButton_Click);
                    return;
            }
            this.contentLoaded = true;
        }
    }
}
