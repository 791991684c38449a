/*
 * Runs an external command-line tool on a video and a subtitle document to produce a target file,
 * and reports progress parsed from the tool's standard error. A caller sets the video path, the
 * target path and a document host, registers progress handlers, then awaits ConvertAsync.
 * CancelProcess may be called meanwhile to kill the tool. ConvertAsync writes the subtitle bytes
 * to a temporary file, builds either a re-encode or a stream-copy argument list, reads standard
 * error line by line, and finally deletes temporaries and moves the output into place. The shared
 * process field allows one conversion per instance at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

internal sealed class ToolProcessRunner
{
	public delegate void ProgressHandler(object sender, ProgressEventArgs e);

	/// <summary>
	/// Combined delegate of all registered handlers, which ConvertAsync invokes on each parsed
	/// progress line.
	/// </summary>
	private ProgressHandler progressHandlers;

	private readonly string toolPath;
	/// <summary>
	/// True when the resolved environment variable is non-empty; it adds two extra tool arguments
	/// and echoes every standard error line to the console.
	/// </summary>
	private readonly bool verbose;

	/// <summary>
	/// Non-null only while a conversion runs; ConvertAsync refuses to start while it is set, and
	/// CancelProcess acts only when it is set.
	/// </summary>
	private Process process;
	private bool cancelled;
	private string videoPath;
	private string targetPath;
	private IDocumentHost documentHost;

	public ToolProcessRunner(string toolPath)
	{
		this.toolPath = toolPath;
		this.verbose = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(StringResolver.Resolve(1282398887)));
	}

	public void AddProgressHandler(ProgressHandler handler)
	{
		ProgressHandler current = this.progressHandlers;
		ProgressHandler previous;
		// Compare-and-swap loop: if another thread changed the delegate between the read and the
		// exchange, it retries, so concurrent adds are not lost.
		do
		{
			previous = current;
			ProgressHandler combined = (ProgressHandler)Delegate.Combine(previous, handler);
			current = System.Threading.Interlocked.CompareExchange(ref this.progressHandlers, combined, previous);
		}
		while (current != previous);
	}

	public void RemoveProgressHandler(ProgressHandler handler)
	{
		ProgressHandler current = this.progressHandlers;
		ProgressHandler previous;
		do
		{
			previous = current;
			// Delegate.Remove drops the last matching entry and leaves the list unchanged if the
			// handler is absent.
			ProgressHandler remaining = (ProgressHandler)Delegate.Remove(previous, handler);
			current = System.Threading.Interlocked.CompareExchange(ref this.progressHandlers, remaining, previous);
		}
		while (current != previous);
	}

	public string GetVideoPath()
	{
		return this.videoPath;
	}

	public void SetVideoPath(string value)
	{
		this.videoPath = value;
	}

	public string GetTargetPath()
	{
		return this.targetPath;
	}

	public void SetTargetPath(string value)
	{
		this.targetPath = value;
	}

	public IDocumentHost GetDocumentHost()
	{
		return this.documentHost;
	}

	public void SetDocumentHost(IDocumentHost value)
	{
		this.documentHost = value;
	}

	public void CancelProcess()
	{
		if (this.process != null)
		{
			// The flag is set before Kill so that the read loop stops on its next pass; Kill
			// errors, such as the process having already exited, are ignored.
			this.cancelled = true;
			try
			{
				this.process.Kill();
			}
			catch (SystemException)
			{
			}
		}
	}

	/// <summary>
	/// Returns true only when the lowercased target extension equals one of three resolved values;
	/// ConvertAsync forces a re-encode when it is false.
	/// </summary>
	public bool IsContainerFormat()
	{
		if (!string.IsNullOrEmpty(this.GetTargetPath()))
		{
			string extension = Path.GetExtension(this.GetTargetPath());
			if (!string.IsNullOrEmpty(extension))
			{
				string lowered = extension.ToLowerInvariant();
				if (lowered == StringResolver.Resolve(1282398604) || lowered == StringResolver.Resolve(1282398575) || lowered == StringResolver.Resolve(1282398578))
				{
					return true;
				}
			}
		}
		return false;
	}

	public static string[] GetTargetExtensions()
	{
		return new string[]
		{
			StringResolver.Resolve(1282398813),
			StringResolver.Resolve(1282398807),
			StringResolver.Resolve(1282398785),
			StringResolver.Resolve(1282398779)
		};
	}

	/// <summary>
	/// In both patterns group 1 captures a time text, which is parsed with TimeSpan.TryParse under
	/// the invariant culture.
	/// </summary>
	private static readonly Regex durationRegex = new Regex(StringResolver.Resolve(1282398856));

	private static readonly Regex timeRegex = new Regex(StringResolver.Resolve(1282398836));

	public async Task<ConversionResult> ConvertAsync(string subtitleFile, bool forceReencode, string languageCode)
	{
		ExitWatcher exitWatcher = new ExitWatcher();
		LicenseFiles.Install(this.toolPath);
		if (this.process != null)
		{
			throw new InvalidOperationException(StringResolver.Resolve(1282398306));
		}
		string workingDirectory = null;
		this.cancelled = false;
		// Stream copy is used only for targets that IsContainerFormat accepts; every other target
		// is re-encoded.
		forceReencode = forceReencode || !this.IsContainerFormat();
		string outputPath = this.GetTargetPath();
		// An existing target is left untouched: the tool writes to a fresh temporary path, and
		// that file is moved over the target only after success.
		if (File.Exists(outputPath))
		{
			outputPath = CreateTempPath(Path.GetExtension(this.GetTargetPath()));
		}
		ProcessStartInfo startInfo = new ProcessStartInfo();
		// Entries are written straight into the StringDictionary's inner hashtable, read through a
		// private field, bypassing its own Add. An existing key is removed first because
		// Hashtable.Add throws on a duplicate.
		Hashtable environment = (Hashtable)typeof(StringDictionary).GetField(StringResolver.Resolve(1282398271), BindingFlags.Instance | BindingFlags.NonPublic).GetValue(startInfo.EnvironmentVariables);
		IEnumerator<KeyValuePair<string, string>> entries = LicenseFiles.BuildPathMap(this.toolPath).GetEnumerator();
		try
		{
			while (entries.MoveNext())
			{
				KeyValuePair<string, string> entry = entries.Current;
				if (startInfo.EnvironmentVariables.ContainsKey(entry.Key))
				{
					startInfo.EnvironmentVariables.Remove(entry.Key);
				}
				environment.Add(entry.Key, entry.Value);
			}
		}
		finally
		{
			if (entries != null)
			{
				entries.Dispose();
			}
		}
		startInfo.FileName = this.toolPath;
		startInfo.CreateNoWindow = true;
		// Redirection requires UseShellExecute to be false; standard error is read below for
		// progress.
		startInfo.RedirectStandardOutput = true;
		startInfo.RedirectStandardError = true;
		startInfo.RedirectStandardInput = true;
		startInfo.UseShellExecute = false;
		List<string> toolArguments = new List<string>();
		if (this.verbose)
		{
			toolArguments.Add(StringResolver.Resolve(1282398252));
			toolArguments.Add(StringResolver.Resolve(1282398236));
		}
		toolArguments.Add(StringResolver.Resolve(1282398216));
		toolArguments.Add(StringResolver.Resolve(1282398215));
		toolArguments.Add(this.GetVideoPath());
		string subtitleExtension = Path.GetExtension(subtitleFile);
		// The temporary name is created before branching. In the re-encode branch only its file
		// name enters the arguments, and the working directory is set to its folder so the tool
		// finds it by that name.
		string subtitlePath = CreateTempPath(subtitleExtension);
		if (forceReencode)
		{
			toolArguments.Add(StringResolver.Resolve(1282398718));
			workingDirectory = Path.GetDirectoryName(subtitlePath);
			string subtitleType = subtitleExtension.ToLowerInvariant();
			if (subtitleType == StringResolver.Resolve(1282398696))
			{
				toolArguments.Add(string.Format(StringResolver.Resolve(1282398667), Path.GetFileName(subtitlePath)));
			}
			else
			{
				if (subtitleType == StringResolver.Resolve(1282398693) || subtitleType == StringResolver.Resolve(1282398686))
				{
					toolArguments.Add(string.Format(StringResolver.Resolve(1282398655), Path.GetFileName(subtitlePath)));
				}
				else
				{
					// Returns before any file is written or any process is started, so nothing
					// needs cleaning up.
					return ConversionResult.UnsupportedSubtitleFormat;
				}
			}
		}
		else
		{
			toolArguments.Add(StringResolver.Resolve(1282398215));
			toolArguments.Add(subtitlePath);
			toolArguments.Add(StringResolver.Resolve(1282398637));
			toolArguments.Add(StringResolver.Resolve(1282398630));
			toolArguments.Add(StringResolver.Resolve(1282398611));
			toolArguments.Add(StringResolver.Resolve(1282398630));
			// The copy branch chooses an argument pair by the output extension; any extension
			// outside both groups ends with UnsupportedOutputFormat.
			string outputType = Path.GetExtension(outputPath).ToLowerInvariant();
			if (outputType == StringResolver.Resolve(1282398604) || outputType == StringResolver.Resolve(1282398585) || outputType == StringResolver.Resolve(1282398578))
			{
				toolArguments.Add(StringResolver.Resolve(1282398552));
				toolArguments.Add(StringResolver.Resolve(1282398549));
			}
			else
			{
				if (outputType == StringResolver.Resolve(1282398575))
				{
					toolArguments.Add(StringResolver.Resolve(1282398552));
					toolArguments.Add(StringResolver.Resolve(1282398530));
				}
				else
				{
					return ConversionResult.UnsupportedOutputFormat;
				}
			}
			toolArguments.Add(StringResolver.Resolve(1282398524));
			toolArguments.Add(StringResolver.Resolve(1282398505));
			toolArguments.Add(StringResolver.Resolve(1282398524));
			toolArguments.Add(StringResolver.Resolve(1282398499));
			toolArguments.Add(StringResolver.Resolve(1282398524));
			toolArguments.Add(StringResolver.Resolve(1282398493));
			if (!string.IsNullOrEmpty(languageCode))
			{
				string language = languageCode;
				// Codes that are not three letters are converted through CultureInfo, for example
				// "de" to "deu". Unknown cultures keep their value, which is passed only if it
				// ends up three characters long.
				if (language.Length != 3)
				{
					try
					{
						language = new CultureInfo(language).ThreeLetterISOLanguageName;
					}
					catch (CultureNotFoundException)
					{
					}
				}
				if (language.Length == 3)
				{
					toolArguments.Add(StringResolver.Resolve(1282398487));
					toolArguments.Add(StringResolver.Resolve(1282398973) + language);
				}
			}
		}
		toolArguments.Add(StringResolver.Resolve(1282398957));
		toolArguments.Add(outputPath);
		startInfo.Arguments = JoinArguments(toolArguments);
		if (!string.IsNullOrEmpty(workingDirectory))
		{
			startInfo.WorkingDirectory = workingDirectory;
		}
		byte[] subtitleData = null;
		// A missing document host and an empty or missing document both give SubtitleNotFound.
		if (this.GetDocumentHost() != null)
		{
			subtitleData = this.GetDocumentHost().GetDocumentBytes(subtitleFile);
		}
		if (subtitleData == null || subtitleData.Length == 0)
		{
			return ConversionResult.SubtitleNotFound;
		}
		try
		{
			File.WriteAllBytes(subtitlePath, subtitleData);
		}
		catch (Exception)
		{
			return ConversionResult.SubtitleWriteFailed;
		}
		this.process = new Process();
		this.process.EnableRaisingEvents = true;
		this.process.StartInfo = startInfo;
		// EnableRaisingEvents makes Exited fire, and its flag lets the read loop tell end of
		// stream after exit apart from a pause in output.
		exitWatcher.exited = false;
		this.process.Exited += exitWatcher.OnExited;
		DateTime? startTime = null;
		bool startFailed = false;
		try
		{
			this.process.Start();
		}
		catch (SystemException)
		{
			startFailed = true;
		}
		// Clears the process field so a later call can start, and removes the temporary subtitle.
		if (startFailed)
		{
			this.process.Dispose();
			this.process = null;
			await DeleteFileAsync(subtitlePath);
			return ConversionResult.ProcessStartFailed;
		}
		MemoryStream lineBuffer = new MemoryStream();
		// Reading one byte at a time lets a line ended by either CR or LF be handled as soon as
		// that byte arrives; a CR LF pair yields a second, empty line.
		byte[] readBuffer = new byte[1];
		// A value of -1 means no duration is known yet; the duration branch is tried only while
		// the value is 0 or below.
		double totalSeconds = -1.0;
		double currentSeconds = 0.0;
		while (!this.cancelled)
		{
			int bytesRead = await this.process.StandardError.BaseStream.ReadAsync(readBuffer, 0, readBuffer.Length);
			// The loop ends only on zero bytes after Exited has fired, or on cancellation.
			if (bytesRead == 0 && exitWatcher.exited)
			{
				break;
			}
			if (bytesRead > 0)
			{
				lineBuffer.WriteByte(readBuffer[0]);
				if (readBuffer[0] == 13 || readBuffer[0] == 10)
				{
					string line = Encoding.UTF8.GetString(lineBuffer.ToArray()).Trim();
					if (this.verbose)
					{
						Console.WriteLine(StringResolver.Resolve(1282398948), line);
					}
					if (totalSeconds <= 0.0 && line.StartsWith(StringResolver.Resolve(1282398934), StringComparison.Ordinal))
					{
						Match durationMatch = durationRegex.Match(line);
						if (durationMatch.Success)
						{
							// The clock starts at the first matched duration line, and it drives
							// the remaining-time estimate.
							startTime = DateTime.UtcNow;
							TimeSpan duration;
							if (TimeSpan.TryParse(durationMatch.Groups[1].Value, CultureInfo.InvariantCulture, out duration))
							{
								totalSeconds = duration.TotalSeconds;
							}
						}
					}
					else
					{
						if (line.StartsWith(StringResolver.Resolve(1282398919), StringComparison.Ordinal))
						{
							Match timeMatch = timeRegex.Match(line);
							if (timeMatch.Success)
							{
								TimeSpan position;
								if (TimeSpan.TryParse(timeMatch.Groups[1].Value, CultureInfo.InvariantCulture, out position))
								{
									currentSeconds = position.TotalSeconds;
								}
								if (this.progressHandlers != null)
								{
									ProgressEventArgs progress;
									progress = new ProgressEventArgs();
									// Handlers receive rounded seconds. If no duration was found,
									// the total stays -1, GetFraction returns -1 and the remaining
									// time stays 0.
									progress.SetTotalSeconds(Math.Round(totalSeconds));
									progress.SetCurrentSeconds(Math.Round(currentSeconds));
									if (totalSeconds > 0.0 && startTime.HasValue && progress.GetCurrentSeconds() > 0.0)
									{
										double fraction = progress.GetFraction();
										TimeSpan elapsed = DateTime.UtcNow - startTime.Value;
										double elapsedSeconds = elapsed.TotalSeconds;
										// remaining = (1 − fraction) × elapsed / fraction; for
										// example, total 600 s and current 150 s give a fraction
										// of 0.25, and 30 s elapsed gives 0.75 × 120 = 90 s.
										progress.SetRemainingSeconds(Math.Round((1.0 - fraction) * (elapsedSeconds / fraction)));
									}
									this.progressHandlers(this, progress);
								}
							}
						}
					}
					// Clears the buffer so the next line starts empty.
					lineBuffer.SetLength(0L);
				}
			}
		}
		lineBuffer.Dispose();
		await DeleteFileAsync(subtitlePath);
		// ExitCode is read before Dispose; success needs no cancellation and an exit code of 0.
		bool succeeded = !this.cancelled && this.process.ExitCode == 0;
		this.process.Dispose();
		this.process = null;
		if (succeeded)
		{
			// Output went to a temporary path only when the target already existed, so only then
			// is it moved over the target.
			if (outputPath != this.GetTargetPath())
			{
				if (!await MoveFileAsync(outputPath, this.GetTargetPath()))
				{
					return ConversionResult.MoveFailed;
				}
			}
		}
		else
		{
			// Removes partial output on failure or cancellation, which may be the target path
			// itself when it did not exist before.
			await DeleteFileAsync(outputPath);
			if (this.cancelled)
			{
				return ConversionResult.Cancelled;
			}
		}
		return succeeded ? ConversionResult.Success : ConversionResult.ProcessFailed;
	}

	/// <summary>
	/// Each value has one resolved substring replaced by another and is wrapped in the first
	/// substring when it contains a second resolved value. Values are joined with single spaces,
	/// and every value must be non-null.
	/// </summary>
	private static string JoinArguments(IEnumerable<string> values)
	{
		StringBuilder builder = new StringBuilder();
		foreach (string value in values)
		{
			string escaped = value.Replace(StringResolver.Resolve(1282398411), StringResolver.Resolve(1282398773));
			if (escaped.Contains(StringResolver.Resolve(1282398360)))
			{
				escaped = StringResolver.Resolve(1282398411) + escaped + StringResolver.Resolve(1282398411);
			}
			if (builder.Length > 0)
			{
				builder.Append(' ');
			}
			builder.Append(escaped);
		}
		return builder.ToString();
	}

	private static string CreateTempPath(string extension)
	{
		// The folder is a fixed resolved path on Unix and the Internet cache folder otherwise; a
		// new GUID name keeps concurrent files apart.
		string folder = PlatformChecks.IsUnix(Environment.OSVersion.Platform) ? StringResolver.Resolve(1282398764) : Environment.GetFolderPath(Environment.SpecialFolder.InternetCache);
		Guid id = Guid.NewGuid();
		return Path.Combine(folder, id.ToString() + extension);
	}

	/// <summary>
	/// Runs on the thread pool and ignores IO and access errors, so cleanup does not change a
	/// conversion's result.
	/// </summary>
	private static Task DeleteFileAsync(string path)
	{
		string target = path;
		return Task.Run(() =>
		{
			try
			{
				File.Delete(target);
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
		});
	}

	/// <summary>
	/// Returns false for an empty path or a failed move, and true for an identical path. Otherwise
	/// it deletes an existing target first, since File.Move does not overwrite.
	/// </summary>
	private static Task<bool> MoveFileAsync(string sourcePath, string targetPath)
	{
		return Task.Run(async () =>
		{
			if (string.IsNullOrEmpty(sourcePath) || string.IsNullOrEmpty(targetPath))
			{
				return false;
			}
			if (PathsEqual(sourcePath, targetPath))
			{
				return true;
			}
			if (File.Exists(targetPath))
			{
				await DeleteFileAsync(targetPath);
			}
			try
			{
				File.Move(sourcePath, targetPath);
				return true;
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
			return false;
		});
	}

	/// <summary>
	/// Comparison is ordinal, so paths differing only in letter case count as different; two nulls
	/// are equal.
	/// </summary>
	private static bool PathsEqual(string first, string second)
	{
		if (first != null && second != null)
		{
			return string.CompareOrdinal(first, second) == 0;
		}
		return first == null && second == null;
	}

	/// <summary>
	/// Carries rounded second counts for one progress line; the remaining time stays 0 when it
	/// cannot be estimated.
	/// </summary>
	public sealed class ProgressEventArgs
		: EventArgs
	{
		private double totalSeconds;
		private double currentSeconds;
		private double remainingSeconds;

		public double GetTotalSeconds()
		{
			return this.totalSeconds;
		}

		internal void SetTotalSeconds(double value)
		{
			this.totalSeconds = value;
		}

		public double GetCurrentSeconds()
		{
			return this.currentSeconds;
		}

		internal void SetCurrentSeconds(double value)
		{
			this.currentSeconds = value;
		}

		public double GetRemainingSeconds()
		{
			return this.remainingSeconds;
		}

		internal void SetRemainingSeconds(double value)
		{
			this.remainingSeconds = value;
		}

		/// <summary>
		/// Returns -1 when the total is not known.
		/// </summary>
		public double GetFraction()
		{
			if (this.GetTotalSeconds() > 0.0)
			{
				return this.GetCurrentSeconds() / this.GetTotalSeconds();
			}
			return -1.0;
		}

		/// <summary>
		/// The text is empty when the total is unknown, and a prefix is joined to it with a
		/// resolved separator.
		/// </summary>
		public string Describe(string prefix)
		{
			string text = string.Empty;
			if (this.GetTotalSeconds() > 0.0)
			{
				text = string.Format(StringResolver.Resolve(1282398376), FormatSeconds(this.GetCurrentSeconds()), FormatSeconds(this.GetTotalSeconds()));
			}
			if (!string.IsNullOrEmpty(prefix))
			{
				text = prefix + StringResolver.Resolve(1282398360) + text;
			}
			return text;
		}

		/// <summary>
		/// If the TimeSpan route throws ArgumentOutOfRangeException, the raw seconds are formatted
		/// with a second resolved format instead.
		/// </summary>
		private static string FormatSeconds(double seconds)
		{
			try
			{
				TimeSpan span = TimeSpan.FromSeconds(seconds);
				return span.ToString(StringResolver.Resolve(1282398898));
			}
			catch (ArgumentOutOfRangeException)
			{
			}
			return string.Format(StringResolver.Resolve(1282398890), seconds);
		}
	}

	/// <summary>
	/// Holds the exit flag set by the Exited event and polled by the read loop in ConvertAsync.
	/// </summary>
	private sealed class ExitWatcher
	{
		public bool exited;

		internal void OnExited(object sender, EventArgs e)
		{
			this.exited = true;
		}
	}
}
