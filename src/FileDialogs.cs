/*
 * Shows a file open dialog and a file save dialog and returns what the user picked. Both build
 * their filter the same way: each extension is formatted into a pattern with one resolved format
 * string, the patterns are joined with a resolved separator, and the result goes into the filter
 * together with the description. The open dialog comes from Microsoft.Win32 and the save dialog
 * from Windows Forms. Cancelling an open yields an empty array, while cancelling a save yields
 * null.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

internal static class FileDialogs
{
	internal static string[] ShowOpenFileDialog(string description, bool multiselect, IEnumerable<string> extensions, string initialDirectory)
	{
		OpenFileDialog dialog = new OpenFileDialog();
		dialog.Multiselect = multiselect;
		dialog.CheckFileExists = true;
		dialog.CheckPathExists = true;
		dialog.DereferenceLinks = true;
		// A missing or nonexistent directory is ignored, so the dialog falls back to its own
		// default location.
		if (initialDirectory != null && Directory.Exists(initialDirectory))
		{
			dialog.InitialDirectory = initialDirectory;
		}
		List<string> patterns = new List<string>();
		if (extensions != null)
		{
			foreach (string extension in extensions)
			{
				patterns.Add(string.Format(StringResolver.Resolve(1282392835), extension));
			}
		}
		dialog.Filter = string.Format(StringResolver.Resolve(1282393343), description, string.Join(StringResolver.Resolve(1282393325), patterns));
		bool? result = dialog.ShowDialog();
		// ShowDialog returns a nullable bool, and both null and false count as a cancel.
		if (!result.HasValue || !result.Value)
		{
			return new string[0];
		}
		return dialog.FileNames;
	}

	internal static string ShowSaveFileDialog(string description, IEnumerable<string> extensions, string defaultPath)
	{
		WinForms.SaveFileDialog dialog = new WinForms.SaveFileDialog();
		dialog.AutoUpgradeEnabled = true;
		dialog.CheckFileExists = false;
		dialog.CheckPathExists = true;
		dialog.DereferenceLinks = true;
		dialog.ValidateNames = true;
		List<string> extensionList = new List<string>();
		if (extensions != null)
		{
			extensionList.AddRange(extensions);
		}
		if (!string.IsNullOrEmpty(defaultPath))
		{
			dialog.InitialDirectory = Path.GetDirectoryName(defaultPath);
			dialog.FileName = defaultPath;
			string defaultExtension;
			defaultExtension = Path.GetExtension(defaultPath);
			if (!string.IsNullOrEmpty(defaultExtension))
			{
				// Moves the default path's extension to the front so that it becomes DefaultExt
				// and the first pattern, and removing it first avoids a duplicate; for example
				// [".a", ".b"] with "x.b" becomes [".b", ".a"].
				extensionList.Remove(defaultExtension);
				extensionList.Insert(0, defaultExtension);
			}
		}
		// With no extensions at all, neither a filter nor a default extension is set.
		if (extensionList.Count > 0)
		{
			dialog.AddExtension = true;
			dialog.DefaultExt = extensionList[0];
			List<string> patterns = new List<string>();
			foreach (string extension in extensionList)
			{
				patterns.Add(string.Format(StringResolver.Resolve(1282392835), extension));
			}
			dialog.Filter = string.Format(StringResolver.Resolve(1282393343), description, string.Join(StringResolver.Resolve(1282393325), patterns));
		}
		if (dialog.ShowDialog() != WinForms.DialogResult.OK)
		{
			return null;
		}
		return dialog.FileName;
	}
}
