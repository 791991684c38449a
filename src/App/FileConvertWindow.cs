/*
 * A window that pairs an opened video with a subtitle file and runs a conversion into a target
 * chosen in a save dialog. SetFilePath asks the session for a subtitle path, and UpdateState
 * enables Start only once both paths are set. OnStartClick picks the target, then ProcessAsync
 * gets tool keys, downloads the tool through a ResourceCache when its cache is not valid, and
 * hands the paths and this window to a ToolProcessRunner. The isBusy, cancelled, job and converter
 * fields tie a running conversion to the Cancel button and to window closing, and the code checks
 * cancelled after each await.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;

namespace App
{
    public sealed partial class FileConvertWindow : MetroWindow, IDocumentHost
    {
        /// <summary>
        /// Path of the opened video; while it is null or empty, Start stays disabled.
        /// </summary>
        private string filePath;
        private string outputPath;
        /// <summary>
        /// Set by the save dialog on each Start and kept after the run so OnRetryClick can check
        /// it; it is cleared when it matches the source path.
        /// </summary>
        private string targetPath;
        private AppHost session;
        /// <summary>
        /// True only while OnStartClick awaits ProcessAsync; UpdateState and OnClosing both read
        /// it.
        /// </summary>
        private bool isBusy;
        /// <summary>
        /// Set once the user confirms the stop dialog, so the second Close call passes through
        /// OnClosing.
        /// </summary>
        private bool closeConfirmed;
        /// <summary>
        /// Exists only during a run; OnStartClick nulls it after ProcessAsync returns, so
        /// CancelOperations reaches it only mid-run.
        /// </summary>
        private ResourceCache job;
        /// <summary>
        /// Same lifetime as job, but assigned only after the download stage has finished.
        /// </summary>
        private ToolProcessRunner converter;

        /// <summary>
        /// Reset on each Start and set by CancelOperations; code that resumes after an await reads
        /// it to end the run without showing an error.
        /// </summary>
        private bool cancelled;

        public FileConvertWindow()
        {
            InitializeComponent();
            BorderThickness = new Thickness(1.0);
            BorderBrush = null;
            GlowBrush = FindResource(ResourceStrings.Get(-342215497)) as SolidColorBrush;
            // Shows the placeholder text and runs UpdateState once, so the window opens with Start
            // disabled and the cancel button heading toward hidden.
            SetOutputPath(null);
            Closing += OnClosing;
            Closed += OnClosed;
        }

        public string GetFilePath()
        {
            return filePath;
        }

        /// <summary>
        /// Any new video path replaces the current subtitle choice; a null or empty path clears
        /// both the title and the subtitle.
        /// </summary>
        public void SetFilePath(string path)
        {
            filePath = path;
            if (string.IsNullOrEmpty(path))
            {
                Title = null;
                SetOutputPath(null);
            }
            else
            {
                Title = Path.GetFileName(filePath);
                // The session must be set before a non-empty path arrives, because it is
                // dereferenced here.
                SetOutputPath(GetSession().GetSubtitlePath(filePath));
            }
        }

        public string GetOutputPath()
        {
            return outputPath;
        }

        public void SetOutputPath(string path)
        {
            outputPath = path;
            FileNameText.Text = string.IsNullOrEmpty(path)
                           ? AppStrings.NoSubtitleChosen()
                           : Path.GetFileName(path);
            UpdateState();
        }

        public AppHost GetSession()
        {
            return session;
        }

        public void SetSession(AppHost value)
        {
            session = value;
            if (value == null)
                return;
            // The returned task is not awaited, so this returns at once; ProcessAsync requests the
            // keys again itself.
            value.GetToolSourceAsync();
        }

        /// <summary>
        /// Recomputes button states and fades the cancel button and options panel together, to
        /// opacity 1 while busy and to 0 when idle.
        /// </summary>
        private void UpdateState()
        {
            var doubleAnimation = new DoubleAnimation {From = CancelButton.Opacity};
            if (isBusy)
            {
                StartButton.IsEnabled = false;
                doubleAnimation.To = 1;
            }
            else
            {
                StartButton.IsEnabled = !string.IsNullOrEmpty(GetFilePath()) && !string.IsNullOrEmpty(GetOutputPath());
                doubleAnimation.To = 0;
            }

            BrowseButton.IsEnabled = !isBusy;
            OverwriteCheckBox.IsEnabled = !isBusy;
            // Both animations start from the cancel button's opacity; when idle with that opacity
            // already at 0, From equals To and nothing is animated.
            if (doubleAnimation.To != doubleAnimation.From)
            {
                doubleAnimation.Duration = TimeSpan.FromSeconds(0.25);
                CancelButton.BeginAnimation(UIElement.OpacityProperty, doubleAnimation);
                OptionsPanel.BeginAnimation(UIElement.OpacityProperty, doubleAnimation);
            }

            // Any result from an earlier run fades out on each state change, including the one at
            // the start of ProcessAsync.
            if (ResultPanel.Opacity > 0.0)
            {
                var resultAnimation = new DoubleAnimation();
                resultAnimation.From = ResultPanel.Opacity;
                resultAnimation.To = 0.0;
                ResultPanel.BeginAnimation(UIElement.OpacityProperty, resultAnimation);
            }
        }

        /// <summary>
        /// The flag is set before cancelling either stage, so code resuming after an await sees it
        /// and suppresses the error dialog.
        /// </summary>
        private void CancelOperations()
        {
            cancelled = true;
            if (job != null)
            {
                job.Cancel();
            }

            if (converter != null)
                converter.CancelProcess();
        }

        /// <summary>
        /// The handler is async void, so e.Cancel must be set before the first await, since Closing
        /// has already finished by the time the dialog returns. Choosing the affirmative button
        /// calls Close again, and OnClosed then cancels the work.
        /// </summary>
        private async void OnClosing(object sender, CancelEventArgs e)
        {
            if (isBusy && !closeConfirmed)
            {
                e.Cancel = true;
                var metroDialogSettings = new MetroDialogSettings
                {
                    AffirmativeButtonText = AppStrings.StopAndClose(),
                    NegativeButtonText = AppStrings.KeepConverting()
                };
                if (await DialogManager.ShowMessageAsync(this, string.Empty, AppStrings.ConversionRunningMessage(), MessageDialogStyle.AffirmativeAndNegative, metroDialogSettings) == MessageDialogResult.Affirmative)
                {
                    closeConfirmed = true;
                    Close();
                }
            }
        }

        /// <summary>
        /// Unhooks both handlers and stops any download or conversion once the window is gone.
        /// </summary>
        private void OnClosed(object sender, EventArgs e)
        {
            Closing -= OnClosing;
            Closed -= OnClosed;
            CancelOperations();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            CancelOperations();
        }

        /// <summary>
        /// An empty dialog result does nothing; otherwise isBusy brackets the awaited run, and the
        /// run's objects are dropped before the state is refreshed.
        /// </summary>
        private async void OnStartClick(object sender, RoutedEventArgs e)
        {
            cancelled = false;
            // The session proposes a default target from the video and subtitle paths.
            targetPath = FileDialogs.ShowSaveFileDialog(AppStrings.SaveVideoTitle(),
                AppHost.GetTargetExtensions(),
                GetSession().GetDefaultTargetPath(GetFilePath(), GetOutputPath()));
            if (!string.IsNullOrEmpty(targetPath))
            {
                // Writing onto the opened source file is rejected; letter case does not tell two
                // paths apart.
                if (string.Equals(targetPath, GetFilePath(), StringComparison.OrdinalIgnoreCase))
                {
                    targetPath = null;
                    ShowError(AppStrings.TargetIsSourceMessage());
                }
                else
                {
                    isBusy = true;
                    await ProcessAsync();
                    isBusy = false;
                    converter = null;
                    job = null;
                    UpdateState();
                }
            }
        }

        private void OnBrowseClick(object sender, RoutedEventArgs e)
        {
            // The open dialog starts in the video's folder when a video is set; otherwise the
            // folder is null.
            string folder = null;
            if (!string.IsNullOrEmpty(GetFilePath()))
                folder = Path.GetDirectoryName(GetFilePath());
            string[] files = FileDialogs.ShowOpenFileDialog(AppStrings.OpenSubtitleTitle(), false, AppHost.GetSubtitleExtensions(),
                folder);
            if (files == null)
                return;
            // Only the first returned entry is used, and an empty one leaves the current choice
            // unchanged.
            string selected = files.FirstOrDefault();
            if (string.IsNullOrEmpty(selected))
                return;
            SetOutputPath(selected);
        }

        /// <summary>
        /// Runs the verifier on the last target, but only if that file exists.
        /// </summary>
        private async void OnRetryClick(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(targetPath) || !File.Exists(targetPath))
                return;
            await FileVerifier.VerifyAsync(targetPath, this, false);
        }

        /// <summary>
        /// The IDocumentHost member: reads the file, decodes it from the encoding the session names
        /// for that path into UTF-8, and returns null on any SystemException, such as a read or
        /// access error.
        /// </summary>
        public byte[] GetDocumentBytes(string path)
        {
            try
            {
                var bytes = File.ReadAllBytes(path);
                EncodingKind outputEncoding;
                // If no encoding can be determined, EncodingKind.None is passed to the decoder.
                if (!CodePageResolver.TryGetEncoding(GetSession().GetEncodingName(path), out outputEncoding))
                    outputEncoding = EncodingKind.None;
                var decoder = new TextDecoder();
                return decoder.Convert(bytes, outputEncoding, EncodingKind.UTF8);
            }
            catch (SystemException)
            {
            }

            return null;
        }

        private async Task ProcessAsync()
        {
            // isBusy is already true here, so this disables Start and fades in the cancel button
            // before any await.
            UpdateState();
            StartButton.IsEnabled = false;
            ProgressBar.Opacity = 1.0;
            ProgressBar.IsIndeterminate = true;
            Tuple<string, string> keys = await GetSession().GetToolSourceAsync();
            // A cancel during the key fetch ends the run before any ResourceCache exists.
            if (cancelled)
                return;
            // If keys is null, both constructor arguments are null.
            job = new ResourceCache(keys?.Item1, keys?.Item2);
            // If IsCacheValid is true, the IsConfigured/DownloadAsync stage is skipped and the run goes straight to GetPathAsync.
            // If IsConfigured is false, the run ends with the generic error.
            if (!job.IsCacheValid())
            {
                if (job.IsConfigured())
                {
                    string fromText = AppStrings.DownloadingTool();
                    string toText = AppStrings.DownloadOf();
                    StatusLabel.Content = fromText;
                    // A fraction of 0 means the size is unknown, so the bar switches back to
                    // indeterminate.
                    job.AddProgress((progressSender, info) =>
                    {
                        if (info.Fraction() > 0.0)
                        {
                            ProgressBar.IsIndeterminate = false;
                            ProgressBar.Value = info.Fraction();
                        }
                        else
                        {
                            ProgressBar.IsIndeterminate = true;
                        }

                        StatusLabel.Content = info.FormatStatus(fromText, toText) + FormatRemaining(info.RemainingSeconds());
                    });
                    // A failure after the user cancelled shows no dialog; either way the run ends.
                    if (!await job.DownloadAsync())
                    {
                        if (!cancelled)
                            ShowGenericError();
                        return;
                    }

                    // Between the end of the download and the first conversion report, progress is
                    // shown as indeterminate.
                    ProgressBar.IsIndeterminate = true;
                }
                else
                {
                    ShowGenericError();
                    return;
                }
            }

            string outputName = AppStrings.EmbeddingSubtitle();
            // The runner is stored in the field so that CancelOperations can stop its process.
            converter = await job.GetPathAsync();
            converter.AddProgressHandler((progressSender, progress) =>
            {
                if (progress.GetFraction() > 0.0)
                {
                    ProgressBar.IsIndeterminate = false;
                    ProgressBar.Value = progress.GetFraction();
                }
                else
                {
                    ProgressBar.IsIndeterminate = true;
                }

                StatusLabel.Content = progress.Describe(outputName) + FormatRemaining(progress.GetRemainingSeconds());
            });
            // Initial status shown until the runner's first progress report.
            StatusLabel.Content = outputName;
            converter.SetVideoPath(GetFilePath());
            converter.SetTargetPath(targetPath);
            // The window is passed in as IDocumentHost, whose member in this class is
            // GetDocumentBytes.
            converter.SetDocumentHost(this);
            // When IsContainerFormat returns false, the checkbox is forced on, so ConvertAsync receives true whatever the
            // user chose.
            if (!converter.IsContainerFormat())
                OverwriteCheckBox.IsChecked = true;
            // The session supplies a language code for the chosen subtitle path.
            var languageCode = GetSession().GetLanguageCode(GetOutputPath());
            // A null IsChecked counts as false.
            ConversionResult result = await converter.ConvertAsync(GetOutputPath(), OverwriteCheckBox.IsChecked.HasValue && OverwriteCheckBox.IsChecked.Value, languageCode);
            switch (result)
            {
                case ConversionResult.Success:
                    ResultText.Text = Path.GetFileName(targetPath);
                    var doubleAnimation = new DoubleAnimation();
                    doubleAnimation.From = 0.0;
                    doubleAnimation.To = 1.0;
                    // On success the result panel fades in from 0 with the default duration.
                    ResultPanel.BeginAnimation(UIElement.OpacityProperty, doubleAnimation);
                    break;
                default:
                    // Failures after a cancel show no dialog.
                    if (!cancelled)
                        ShowResultError(result);
                    break;
            }
        }

        /// <summary>
        /// Rounds to whole seconds before formatting; for example, 74.6 becomes 75, a TimeSpan of 1
        /// minute 15 seconds. A value of zero or less gives an empty string, so no suffix is added.
        /// </summary>
        private string FormatRemaining(double seconds)
        {
            if (seconds > 0.0)
            {
                var timeSpan = TimeSpan.FromSeconds(Math.Round(seconds));
                return ResourceStrings.Get(-342214023) +
                       string.Format(AppStrings.RemainingFormat(),
                           timeSpan.ToString(ResourceStrings.Get(-342219789)));
            }

            return string.Empty;
        }

        private void ShowGenericError()
        {
            ShowError(AppStrings.ToolDownloadFailed());
        }

        /// <summary>
        /// The dialog is not awaited; a null or empty message shows nothing, which covers results
        /// that ShowResultError does not map.
        /// </summary>
        private void ShowError(string message)
        {
            if (string.IsNullOrEmpty(message))
                return;
            var metroDialogSettings = new MetroDialogSettings
            {
                AffirmativeButtonText = AppStrings.Ok()
            };
            DialogManager.ShowMessageAsync(this, AppStrings.ErrorTitle(),
                message, MessageDialogStyle.Affirmative, metroDialogSettings);
        }

        /// <summary>
        /// Maps each failure to a message; both unsupported-format results share one text, and any
        /// unlisted result leaves the message null.
        /// </summary>
        private void ShowResultError(ConversionResult result)
        {
            string message = null;
            switch (result)
            {
                case ConversionResult.Cancelled:
                    message = AppStrings.ConversionCancelled();
                    break;
                case ConversionResult.UnsupportedSubtitleFormat:
                case ConversionResult.UnsupportedOutputFormat:
                    message = AppStrings.UnsupportedFormat();
                    break;
                case ConversionResult.SubtitleWriteFailed:
                    message = AppStrings.SubtitleWriteFailed();
                    break;
                case ConversionResult.MoveFailed:
                    message = AppStrings.TargetInUse();
                    break;
                case ConversionResult.SubtitleNotFound:
                    message = AppStrings.SubtitleMissing();
                    break;
                case ConversionResult.ProcessStartFailed:
                    message = AppStrings.ToolStartFailed();
                    break;
                case ConversionResult.ProcessFailed:
                    message = AppStrings.ConversionFailed();
                    break;
            }

            ShowError(message);
        }
    }
}
