/*
 * Lets the user pair a source file with a subtitle file, choose a target path, and run a tool
 * process that writes the target. ConvertButton_Click picks and checks the target, sets isBusy and
 * awaits RunConversionAsync. That method fetches the tool source from the session, downloads the
 * tool through a ResourceCache if its cache is not valid, and then runs the conversion through the
 * ToolProcessRunner the cache returns. The cancel button and window closing both go through
 * CancelWork, which reads the shared isCancelled, resourceCache and processRunner fields.
 * UpdateControls has to run after any change to the paths or isBusy.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;

namespace App.Login
{
	public sealed partial class MainWindow3 : MetroWindow, IDocumentHost
	{
		/// <summary>
		/// Set through SetSourcePath, which also replaces the subtitle path with the one the
		/// session suggests.
		/// </summary>
		private string sourcePath;

		private string outputPath;

		/// <summary>
		/// Chosen in ConvertButton_Click and kept after the run so OpenOutputButton_Click can open
		/// the result; cleared when it names the source file.
		/// </summary>
		private string targetPath;

		private AppHost session;

		/// <summary>
		/// True only while ConvertButton_Click awaits RunConversionAsync; it drives button
		/// enabling, the cancel fade and the close prompt.
		/// </summary>
		private bool isBusy;

		/// <summary>
		/// Set once the user agrees to stop, so the second Close call passes OnClosing.
		/// </summary>
		private bool closeConfirmed;

		private ResourceCache resourceCache;

		private ToolProcessRunner processRunner;

		/// <summary>
		/// Reset at each convert start and set by CancelWork; it is checked after awaits so a
		/// cancelled run ends without an error dialog.
		/// </summary>
		private bool isCancelled;

		public MainWindow3()
		{
			InitializeComponent();
			BorderThickness = new Thickness(1.0);
			BorderBrush = null;
			GlowBrush = FindResource(StringResolver.Resolve(1282395638)) as SolidColorBrush;
			// Shows the placeholder text and runs UpdateControls, so Convert starts disabled.
			SetOutputPath(null);
			Closing += OnClosing;
			Closed += OnClosed;
		}

		public string GetSourcePath()
		{
			return sourcePath;
		}

		public void SetSourcePath(string path)
		{
			sourcePath = path;
			if (string.IsNullOrEmpty(path))
			{
				Title = null;
				SetOutputPath(null);
				return;
			}
			Title = Path.GetFileName(sourcePath);
			// Any subtitle chosen earlier is dropped in favour of the session's suggestion; a null
			// or empty suggestion shows the placeholder.
			SetOutputPath(GetSession().GetSubtitlePath(sourcePath));
		}

		public string GetOutputPath()
		{
			return outputPath;
		}

		public void SetOutputPath(string path)
		{
			outputPath = path;
			FileNameText.Text = (string.IsNullOrEmpty(path) ? AppStrings.NoSubtitleChosen() : Path.GetFileName(path));
			UpdateControls();
		}

		public AppHost GetSession()
		{
			return session;
		}

		public void SetSession(AppHost value)
		{
			session = value;
			if (value != null)
			{
				value.GetToolSourceAsync();
			}
		}

		/// <summary>
		/// Convert is enabled only when idle and both paths are set. The cancel button and action
		/// panel fade over 0.25 s, to 1 while busy and to 0 when idle, starting from the current
		/// opacity so a fade reversed midway does not jump. The fade is skipped when opacity is
		/// already at the target. A visible result panel is faded out on every call, so an earlier
		/// success message hides once paths change or a new run starts.
		/// </summary>
		private void UpdateControls()
		{
			DoubleAnimation doubleAnimation = new DoubleAnimation();
			doubleAnimation.From = CancelButton.Opacity;
			if (isBusy)
			{
				ConvertButton.IsEnabled = false;
				doubleAnimation.To = 1.0;
			}
			else
			{
				ConvertButton.IsEnabled = !string.IsNullOrEmpty(GetSourcePath()) && !string.IsNullOrEmpty(GetOutputPath());
				doubleAnimation.To = 0.0;
			}
			BrowseButton.IsEnabled = !isBusy;
			OverwriteCheckBox.IsEnabled = !isBusy;
			if (doubleAnimation.To != doubleAnimation.From)
			{
				doubleAnimation.Duration = TimeSpan.FromSeconds(0.25);
				CancelButton.BeginAnimation(UIElement.OpacityProperty, doubleAnimation);
				ActionPanel.BeginAnimation(UIElement.OpacityProperty, doubleAnimation);
			}
			if (ResultPanel.Opacity > 0.0)
			{
				DoubleAnimation resultAnimation = new DoubleAnimation();
				resultAnimation.From = ResultPanel.Opacity;
				resultAnimation.To = 0.0;
				ResultPanel.BeginAnimation(UIElement.OpacityProperty, resultAnimation);
			}
		}

		private void CancelWork()
		{
			// The flag is set before cancelling, so code that resumes after an await sees it.
			// Either object may not exist yet or may already be cleared after a run.
			isCancelled = true;
			if (resourceCache != null)
			{
				resourceCache.Cancel();
			}
			if (processRunner != null)
			{
				processRunner.CancelProcess();
			}
		}

		private async void OnClosing(object sender, CancelEventArgs e)
		{
			// The handler is async void, so e.Cancel must be set before the await because the
			// event has returned by the time the dialog closes. Choosing Affirmative calls Close
			// again, which now passes; choosing Negative leaves the window open and the run going.
			if (isBusy && !closeConfirmed)
			{
				e.Cancel = true;
				MetroDialogSettings metroDialogSettings = new MetroDialogSettings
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

		private void OnClosed(object sender, EventArgs e)
		{
			Closing -= OnClosing;
			Closed -= OnClosed;
			// Work still running when the window goes away is stopped here.
			CancelWork();
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			CancelWork();
		}

		private async void OpenOutputButton_Click(object sender, RoutedEventArgs e)
		{
			if (!string.IsNullOrEmpty(targetPath) && File.Exists(targetPath))
			{
				await FileVerifier.VerifyAsync(targetPath, this, false);
			}
		}

		private void BrowseButton_Click(object sender, RoutedEventArgs e)
		{
			string folder = null;
			if (!string.IsNullOrEmpty(GetSourcePath()))
			{
				// The open dialog starts in the source file's folder when one is set; only the
				// first selected file is used.
				folder = Path.GetDirectoryName(GetSourcePath());
			}
			string[] files = FileDialogs.ShowOpenFileDialog(AppStrings.OpenSubtitleTitle(), false, AppHost.GetSubtitleExtensions(), folder);
			if (files != null && files.Length != 0)
			{
				string selected = files[0];
				if (!string.IsNullOrEmpty(selected))
				{
					SetOutputPath(selected);
				}
			}
		}

		private async void ConvertButton_Click(object sender, RoutedEventArgs e)
		{
			isCancelled = false;
			targetPath = FileDialogs.ShowSaveFileDialog(AppStrings.SaveVideoTitle(), AppHost.GetTargetExtensions(), GetSession().GetDefaultTargetPath(GetSourcePath(), GetOutputPath()));
			// An empty result means the save dialog was dismissed, and nothing else changes.
			if (string.IsNullOrEmpty(targetPath))
			{
				return;
			}
			// Writing onto the source file is refused; letter case does not tell two paths apart.
			if (string.Equals(targetPath, GetSourcePath(), StringComparison.OrdinalIgnoreCase))
			{
				targetPath = null;
				ShowError(AppStrings.TargetIsSourceMessage());
				return;
			}
			isBusy = true;
			// Every way out of RunConversionAsync returns here: early returns, errors, cancel or
			// success. The references are dropped so a later CancelWork does not touch finished
			// objects.
			await RunConversionAsync();
			isBusy = false;
			processRunner = null;
			resourceCache = null;
			UpdateControls();
		}

		/// <summary>
		/// Returns null when reading or decoding throws a SystemException; the source encoding
		/// comes from the session, with None as the fallback.
		/// </summary>
		public byte[] GetDocumentBytes(string path)
		{
			try
			{
				byte[] bytes = File.ReadAllBytes(path);
				if (!CodePageResolver.TryGetEncoding(GetSession().GetEncodingName(path), out EncodingKind encoding))
				{
					encoding = EncodingKind.None;
				}
				return new TextDecoder().Convert(bytes, encoding, EncodingKind.UTF8);
			}
			catch (SystemException)
			{
			}
			return null;
		}

		private async Task RunConversionAsync()
		{
			UpdateControls();
			ConvertButton.IsEnabled = false;
			ProgressBar.Opacity = 1.0;
			ProgressBar.IsIndeterminate = true;
			// The user may cancel while the tool source is fetched; resourceCache is not set yet,
			// so only the flag can stop the run here.
			Tuple<string, string> tuple = await GetSession().GetToolSourceAsync();
			if (isCancelled)
			{
				return;
			}
			ResourceCache cache = new ResourceCache(tuple?.Item1, tuple?.Item2);
			resourceCache = cache;
			// A download happens only when the cache is not valid, and an unconfigured cache fails
			// at once.
			if (!cache.IsCacheValid())
			{
				if (!cache.IsConfigured())
				{
					ShowDownloadError();
					return;
				}
				string fromText = AppStrings.DownloadingTool();
				string toText = AppStrings.DownloadOf();
				StatusLabel.Content = fromText;
				cache.AddProgress(delegate(object _, ResourceCache.ProgressEventArgs args)
				{
					// A positive fraction switches the bar to determinate; zero or less keeps it
					// indeterminate.
					if (args.Fraction() > 0.0)
					{
						ProgressBar.IsIndeterminate = false;
						ProgressBar.Value = args.Fraction();
					}
					else
					{
						ProgressBar.IsIndeterminate = true;
					}
					StatusLabel.Content = args.FormatStatus(fromText, toText) + FormatRemaining(args.RemainingSeconds());
				});
				// A failed download caused by a cancel is not shown as an error; either way the run
				// ends.
				if (!(await cache.DownloadAsync()))
				{
					if (!isCancelled)
					{
						ShowDownloadError();
					}
					return;
				}
				// The bar goes back to indeterminate until the process reports progress.
				ProgressBar.IsIndeterminate = true;
			}
			string caption = AppStrings.EmbeddingSubtitle();
			// Stored in the field before the run starts so CancelWork can stop the process.
			processRunner = await cache.GetPathAsync();
			processRunner.AddProgressHandler(delegate(object _, ToolProcessRunner.ProgressEventArgs args)
			{
				if (args.GetFraction() > 0.0)
				{
					ProgressBar.IsIndeterminate = false;
					ProgressBar.Value = args.GetFraction();
				}
				else
				{
					ProgressBar.IsIndeterminate = true;
				}
				StatusLabel.Content = args.Describe(caption) + FormatRemaining(args.GetRemainingSeconds());
			});
			StatusLabel.Content = caption;
			processRunner.SetVideoPath(GetSourcePath());
			processRunner.SetTargetPath(targetPath);
			processRunner.SetDocumentHost(this);
			// For a target that is not a container format, the overwrite box is forced on and
			// stays on for later runs.
			if (!processRunner.IsContainerFormat())
			{
				OverwriteCheckBox.IsChecked = true;
			}
			string languageCode = GetSession().GetLanguageCode(GetOutputPath());
			// IsChecked is nullable, and null counts as false.
			bool overwrite = OverwriteCheckBox.IsChecked.HasValue && OverwriteCheckBox.IsChecked.Value;
			ConversionResult result = await processRunner.ConvertAsync(GetOutputPath(), overwrite, languageCode);
			switch (result)
			{
			case ConversionResult.Success:
				ResultText.Text = Path.GetFileName(targetPath);
				ResultPanel.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation
				{
					From = 0.0,
					To = 1.0
				});
				break;
			default:
				// A non-success result after a user cancel, including Cancelled itself, shows no
				// dialog.
				if (!isCancelled)
				{
					ShowSaveError(result);
				}
				break;
			}
		}

		/// <summary>
		/// Rounds to whole seconds before formatting; for example, 83.6 becomes 84 s, a TimeSpan of
		/// 1 min 24 s. Zero or negative input returns an empty string, so the status shows no
		/// remaining time.
		/// </summary>
		private string FormatRemaining(double seconds)
		{
			if (seconds > 0.0)
			{
				TimeSpan timeSpan = TimeSpan.FromSeconds(Math.Round(seconds));
				return StringResolver.Resolve(1282392888) + string.Format(AppStrings.RemainingFormat(), timeSpan.ToString(StringResolver.Resolve(1282398898)));
			}
			return string.Empty;
		}

		private void ShowDownloadError()
		{
			ShowError(AppStrings.ToolDownloadFailed());
		}

		private void ShowError(string message)
		{
			// An empty message shows nothing, so a result ShowSaveError does not map produces no
			// dialog. The dialog is not awaited and the method returns at once.
			if (!string.IsNullOrEmpty(message))
			{
				MetroDialogSettings settings = new MetroDialogSettings
				{
					AffirmativeButtonText = AppStrings.Ok()
				};
				DialogManager.ShowMessageAsync(this, AppStrings.ErrorTitle(), message, MessageDialogStyle.Affirmative, settings);
			}
		}

		private void ShowSaveError(ConversionResult result)
		{
			string message = null;
			switch (result)
			{
			case ConversionResult.Cancelled:
				message = AppStrings.ConversionCancelled();
				break;
			// Both unsupported-format results share one message.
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
