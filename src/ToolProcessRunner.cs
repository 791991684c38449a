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

// ReSharper disable JoinDeclarationAndInitializer

internal sealed class ToolProcessRunner
{
	public delegate void ProgressHandler(object sender, ToolProcessRunner.ProgressEventArgs e);

	private ToolProcessRunner.ProgressHandler progressHandlers;

	private readonly string toolPath;
	private readonly bool verbose;

	private Process process;
	private bool cancelled;
	private string arguments;
	private string inputPath;
	private IDocumentHost resourceLoader;

	public ToolProcessRunner(string toolPath)
	{
		this.toolPath = toolPath;
		this.verbose = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(StringResolver.Resolve(1282398887)));
	}

	public void AddProgressHandler(ToolProcessRunner.ProgressHandler handler)
	{
		ToolProcessRunner.ProgressHandler current = this.progressHandlers;
		ToolProcessRunner.ProgressHandler previous;
		do
		{
			previous = current;
			ToolProcessRunner.ProgressHandler combined = (ToolProcessRunner.ProgressHandler)Delegate.Combine(previous, handler);
			current = System.Threading.Interlocked.CompareExchange(ref this.progressHandlers, combined, previous);
		}
		while (current != previous);
	}

	public void RemoveProgressHandler(ToolProcessRunner.ProgressHandler handler)
	{
		ToolProcessRunner.ProgressHandler current = this.progressHandlers;
		ToolProcessRunner.ProgressHandler previous;
		do
		{
			previous = current;
			ToolProcessRunner.ProgressHandler remaining = (ToolProcessRunner.ProgressHandler)Delegate.Remove(previous, handler);
			current = System.Threading.Interlocked.CompareExchange(ref this.progressHandlers, remaining, previous);
		}
		while (current != previous);
	}

	public string GetArguments()
	{
		return this.arguments;
	}

	public void SetArguments(string value)
	{
		this.arguments = value;
	}

	public string GetInputPath()
	{
		return this.inputPath;
	}

	public void SetInputPath(string value)
	{
		this.inputPath = value;
	}

	public IDocumentHost GetResourceLoader()
	{
		return this.resourceLoader;
	}

	public void SetResourceLoader(IDocumentHost value)
	{
		this.resourceLoader = value;
	}

	public void CancelProcess()
	{
		if (this.process != null)
		{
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

	public bool IsContainerFormat()
	{
		if (!string.IsNullOrEmpty(this.GetInputPath()))
		{
			string extension = Path.GetExtension(this.GetInputPath());
			if (!string.IsNullOrEmpty(extension))
			{
				string lowered;
				lowered = extension.ToLowerInvariant();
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

	private static readonly Regex durationRegex = new Regex(StringResolver.Resolve(1282398856));

	private static readonly Regex timeRegex = new Regex(StringResolver.Resolve(1282398836));

	public async Task<ConversionResult> ConvertAsync(string sourceFile, bool forceReencode, string languageCode)
	{
		ToolProcessRunner.ExitWatcher exitWatcher = new ToolProcessRunner.ExitWatcher();
		LicenseFiles.Install(this.toolPath);
		if (this.process != null)
		{
			throw new InvalidOperationException(StringResolver.Resolve(1282398306));
		}
		string workingDirectory;
		ProcessStartInfo startInfo;
		workingDirectory = null;
		this.cancelled = false;
		forceReencode = forceReencode || !this.IsContainerFormat();
		string outputPath;
		outputPath = this.GetInputPath();
		if (File.Exists(outputPath))
		{
			outputPath = ToolProcessRunner.CreateTempPath(Path.GetExtension(this.GetInputPath()));
		}
		startInfo = new ProcessStartInfo();
		Hashtable environment;
		environment = (Hashtable)typeof(StringDictionary).GetField(StringResolver.Resolve(1282398271), BindingFlags.Instance | BindingFlags.NonPublic).GetValue(startInfo.EnvironmentVariables);
		IEnumerator<KeyValuePair<string, string>> entries;
		entries = LicenseFiles.BuildPathMap(this.toolPath).GetEnumerator();
		try
		{
			while (entries.MoveNext())
			{
				KeyValuePair<string, string> entry;
				entry = entries.Current;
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
		startInfo.RedirectStandardOutput = true;
		startInfo.RedirectStandardError = true;
		startInfo.RedirectStandardInput = true;
		startInfo.UseShellExecute = false;
		List<string> toolArguments;
		toolArguments = new List<string>();
		if (this.verbose)
		{
			toolArguments.Add(StringResolver.Resolve(1282398252));
			toolArguments.Add(StringResolver.Resolve(1282398236));
		}
		toolArguments.Add(StringResolver.Resolve(1282398216));
		toolArguments.Add(StringResolver.Resolve(1282398215));
		toolArguments.Add(this.GetArguments());
		string subtitleExtension;
		subtitleExtension = Path.GetExtension(sourceFile);
		string subtitlePath;
		subtitlePath = ToolProcessRunner.CreateTempPath(subtitleExtension);
		if (forceReencode)
		{
			toolArguments.Add(StringResolver.Resolve(1282398718));
			workingDirectory = Path.GetDirectoryName(subtitlePath);
			string subtitleType;
			subtitleType = subtitleExtension.ToLowerInvariant();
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
			string outputType;
			outputType = Path.GetExtension(outputPath).ToLowerInvariant();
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
				string language;
				language = languageCode;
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
		startInfo.Arguments = ToolProcessRunner.JoinArguments(toolArguments);
		if (!string.IsNullOrEmpty(workingDirectory))
		{
			startInfo.WorkingDirectory = workingDirectory;
		}
		byte[] subtitleData;
		subtitleData = null;
		if (this.GetResourceLoader() != null)
		{
			subtitleData = this.GetResourceLoader().GetDocumentBytes(sourceFile);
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
		exitWatcher.exited = false;
		this.process.Exited += exitWatcher.OnExited;
		DateTime? startTime;
		startTime = default(DateTime?);
		bool startFailed = false;
		try
		{
			this.process.Start();
		}
		catch (SystemException)
		{
			startFailed = true;
		}
		if (startFailed)
		{
			this.process.Dispose();
			this.process = null;
			await ToolProcessRunner.DeleteFileAsync(subtitlePath);
			return ConversionResult.ProcessStartFailed;
		}
		MemoryStream lineBuffer;
		lineBuffer = new MemoryStream();
		byte[] readBuffer;
		readBuffer = new byte[1];
		double totalSeconds;
		totalSeconds = -1.0;
		double currentSeconds;
		currentSeconds = 0.0;
		while (!this.cancelled)
		{
			int bytesRead;
			bytesRead = await this.process.StandardError.BaseStream.ReadAsync(readBuffer, 0, readBuffer.Length);
			if (bytesRead == 0 && exitWatcher.exited)
			{
				break;
			}
			if (bytesRead > 0)
			{
				lineBuffer.WriteByte(readBuffer[0]);
				if (readBuffer[0] == 13 || readBuffer[0] == 10)
				{
					string line;
					line = Encoding.UTF8.GetString(lineBuffer.ToArray()).Trim();
					if (this.verbose)
					{
						Console.WriteLine(StringResolver.Resolve(1282398948), line);
					}
					if (totalSeconds <= 0.0 && line.StartsWith(StringResolver.Resolve(1282398934), StringComparison.Ordinal))
					{
						Match durationMatch;
						durationMatch = ToolProcessRunner.durationRegex.Match(line);
						if (durationMatch.Success)
						{
							startTime = new DateTime?(DateTime.UtcNow);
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
							Match timeMatch;
							timeMatch = ToolProcessRunner.timeRegex.Match(line);
							if (timeMatch.Success)
							{
								TimeSpan position;
								if (TimeSpan.TryParse(timeMatch.Groups[1].Value, CultureInfo.InvariantCulture, out position))
								{
									currentSeconds = position.TotalSeconds;
								}
								if (this.progressHandlers != null)
								{
									ToolProcessRunner.ProgressEventArgs progress;
									progress = new ToolProcessRunner.ProgressEventArgs();
									progress.SetTotalSeconds(Math.Round(totalSeconds));
									progress.SetCurrentSeconds(Math.Round(currentSeconds));
									if (totalSeconds > 0.0 && startTime.HasValue && progress.GetCurrentSeconds() > 0.0)
									{
										double fraction;
										fraction = progress.GetFraction();
										TimeSpan elapsed;
										elapsed = DateTime.UtcNow - startTime.Value;
										double elapsedSeconds;
										elapsedSeconds = elapsed.TotalSeconds;
										progress.SetRemainingSeconds(Math.Round((1.0 - fraction) * (elapsedSeconds / fraction)));
									}
									this.progressHandlers(this, progress);
								}
							}
						}
					}
					lineBuffer.SetLength(0L);
				}
			}
		}
		lineBuffer.Dispose();
		await ToolProcessRunner.DeleteFileAsync(subtitlePath);
		bool succeeded;
		succeeded = !this.cancelled && this.process.ExitCode == 0;
		this.process.Dispose();
		this.process = null;
		if (succeeded)
		{
			if (outputPath != this.GetInputPath())
			{
				if (!await ToolProcessRunner.MoveFileAsync(outputPath, this.GetInputPath()))
				{
					return ConversionResult.MoveFailed;
				}
			}
		}
		else
		{
			await ToolProcessRunner.DeleteFileAsync(outputPath);
			if (this.cancelled)
			{
				return ConversionResult.Cancelled;
			}
		}
		return succeeded ? ConversionResult.Success : ConversionResult.ProcessFailed;
	}

	private static string JoinArguments(IEnumerable<string> values)
	{
		StringBuilder builder;
		builder = new StringBuilder();
		foreach (string value in values)
		{
			string escaped;
			escaped = value.Replace(StringResolver.Resolve(1282398411), StringResolver.Resolve(1282398773));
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
		string folder = PlatformChecks.IsUnix(Environment.OSVersion.Platform) ? StringResolver.Resolve(1282398764) : Environment.GetFolderPath(Environment.SpecialFolder.InternetCache);
		Guid id = Guid.NewGuid();
		return Path.Combine(folder, id.ToString() + extension);
	}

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

	private static Task<bool> MoveFileAsync(string sourcePath, string targetPath)
	{
		return Task.Run(async () =>
		{
			if (string.IsNullOrEmpty(sourcePath) || string.IsNullOrEmpty(targetPath))
			{
				return false;
			}
			if (ToolProcessRunner.PathsEqual(sourcePath, targetPath))
			{
				return true;
			}
			if (File.Exists(targetPath))
			{
				await ToolProcessRunner.DeleteFileAsync(targetPath);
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

	private static bool PathsEqual(string first, string second)
	{
		if (first != null && second != null)
		{
			return string.CompareOrdinal(first, second) == 0;
		}
		return first == null && second == null;
	}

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

		public double GetFraction()
		{
			if (this.GetTotalSeconds() > 0.0)
			{
				return this.GetCurrentSeconds() / this.GetTotalSeconds();
			}
			return -1.0;
		}

		public string Describe(string prefix)
		{
			string text;
			text = string.Empty;
			if (this.GetTotalSeconds() > 0.0)
			{
				text = string.Format(StringResolver.Resolve(1282398376), ProgressEventArgs.FormatSeconds(this.GetCurrentSeconds()), ProgressEventArgs.FormatSeconds(this.GetTotalSeconds()));
			}
			if (!string.IsNullOrEmpty(prefix))
			{
				text = prefix + StringResolver.Resolve(1282398360) + text;
			}
			return text;
		}

		private static string FormatSeconds(double seconds)
		{
			try
			{
				TimeSpan span;
				span = TimeSpan.FromSeconds(seconds);
				return span.ToString(StringResolver.Resolve(1282398898));
			}
			catch (ArgumentOutOfRangeException)
			{
			}
			return string.Format(StringResolver.Resolve(1282398890), seconds);
		}
	}

	private sealed class ExitWatcher
	{
		public bool exited;

		internal void OnExited(object sender, EventArgs e)
		{
			this.exited = true;
		}
	}
}
