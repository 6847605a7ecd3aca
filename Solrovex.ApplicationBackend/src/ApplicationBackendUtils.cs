using System;
using System.IO;
using System.Text;
using System.Windows;
using Solrovex.ActionProcessor;
using Solrovex.Controls;
using Solrovex.Crypto;
using Solrovex.CoreDocuments;
using Solrovex.Kernel;
using Solrovex.PeerDocuments;

namespace Solrovex.ApplicationBackend
	{
	/// <summary>
	/// Provides utility methods to be used by the application.
	/// </summary>
	public static class ApplicationBackendUtils
		{
		/// <summary>
		/// Returns the tooltip for <paramref name="applicationNotification"/>.
		/// </summary>
		public static string GetApplicationNotificationTooltip (ApplicationNotifications applicationNotification, bool isGlobalPnrpCloudAvailable = true)
			{
			// The switch only picks the base text; whether the PNRP suffix is added is decided
			// after it.
			string tooltip;

			switch (applicationNotification)
				{
				case ApplicationNotifications.None:
					tooltip = "No UPN / service is started";
					break;

				case ApplicationNotifications.OneNotStarted:
					tooltip = "At least 1 UPN / service is not started";
					break;

				case ApplicationNotifications.AllServicesStarted:
					tooltip = "All services are started (PNRP is unused)";
					break;

				case ApplicationNotifications.AllStarted:
					tooltip = "All UPNs and services are started";
					break;

				case ApplicationNotifications.NewLetter:
					tooltip = "You have a new letter";
					break;

				default:
					// An unlisted enum value throws rather than giving an empty tooltip.
					throw ValidationUtils.Unhandled(applicationNotification, nameof(applicationNotification));
				}

			// AllServicesStarted already says PNRP is unused, so only the other states get the
			// suffix. For example, OneNotStarted without the global cloud gives "At least 1 UPN /
			// service is not started (No Internet PNRP)".
			bool checkPnrp = (applicationNotification != ApplicationNotifications.AllServicesStarted);
			var pnrpInfo = (isGlobalPnrpCloudAvailable || (checkPnrp == false)) ? "" : " (No Internet PNRP)";

			return tooltip + pnrpInfo;
			}

		/// <summary>
		/// Opens the URL of the <paramref name="text"/> at or before the <paramref name="position"/>.
		/// </summary>
		public static void VisitUrl (string text, int position)
			{
			string urlText = TextUtils.ExtractUrl(text, position);

			// If no URL is found at or before the position, the user gets an error tooltip and
			// nothing is run.
			if (TextUtils.NoContent(urlText))
				{
				TooltipWindow.ShowTooltip("There is no URL to visit.", TooltipWindowModes.Error);
				return;
				}

			FileUtils.RunFile(urlText);
			}

		/// <summary>
		/// Runs the specified <paramref name="shortCommand"/>, replacing either:<br/>
		/// - the 'Parameter' and/or 'UrlEscaped' fields within the command with the <paramref name="selectedText"/> (if <paramref name="useSelectedText"/> is true) or<br/>
		/// - the 'Parameter' and/or 'UrlEscaped' field within the command with the full word in the <paramref name="allText"/> at the <paramref name="position"/>.
		/// </summary>
		public static void RunShortCommand (string shortCommand, string allText, bool useAllText, string selectedText, int position)
			{
			if (TextUtils.NoContent(shortCommand))
				{
				TooltipWindow.ShowTooltip("There is no short command to run.", TooltipWindowModes.Error);
				return;
				}

			// Checked on the raw command, so a command without placeholders still runs when no
			// text can be found.
			var hasParameter = TextUtils.Contains(shortCommand, "{Parameter}") || TextUtils.Contains(shortCommand, "{UrlEscaped}");
			string text;

			if (useAllText)
				{
				text = allText;
				}
			else
				{
				// An empty selection falls back to the word at the caret.
				if (TextUtils.HasContent(selectedText))
					{
					text = selectedText;
					}
				else
					{
					text = TextUtils.ExtractWord(allText, position);
					}
				}

			// After trimming, a whitespace-only selection or word counts as no parameter.
			text = text.Trim();

			if (hasParameter && TextUtils.NoContent(text))
				{
				TooltipWindow.ShowTooltip("There is no command parameter. Only the selected text or the letters from the caret position can be used as command parameter.", TooltipWindowModes.Error);
				return;
				}

			// {UrlEscaped} gets the same trimmed text in URL-escaped form.
			shortCommand = TextUtils.Replace(shortCommand, "{Parameter}", text);
			shortCommand = TextUtils.Replace(shortCommand, "{UrlEscaped}", TextUtils.EscapeUrlParameter(text));

			FileUtils.RunSystemCommandWithParameters(shortCommand);
			}

		/// <summary>
		/// Attaches the specified <paramref name="fileNames"/> to the post.<br/>
		/// All files with the same name (despite different path) are treated as a single file and they are converted to a single attachment.<br/>
		/// Returns the attached files.
		/// </summary>
		/// <param name="fileNames">The file names or folder names to attach.<br/>Folders are explored recursively and all files and sub-folders found are attached.</param>
		/// <param name="attachedFileNames">The names of the already attached files.</param>
		/// <param name="attachedFilesSize">The total size of the already attached files in bytes. The accumulated size of all attached files is returned.</param>
		public static AttachedFileNames AttachFileNamesToPost (string[] fileNames, AttachedFileNames attachedFileNames, ref long attachedFilesSize)
			{
			// attachedFileNames must be given. An empty fileNames returns null and leaves the size
			// unchanged.
			ValidationUtils.ObjectHasContent(attachedFileNames);

			if (ArrayUtils.NoContent(fileNames))
				return null;

			var newFileNames = new AttachedFileNames();
			// Sizes add up in a local and are written back only at the end, so a conflict or
			// invalid name leaves the caller's size and attached list unchanged.
			var fileSizes = attachedFilesSize;
			var collectedFileNames = new Strings();

			foreach (var originalFileName in fileNames)
				{
				// The list is reused for each selected entry.
				collectedFileNames.Clear();

				if (Directory.Exists(originalFileName))
					FileUtils.CollectFileNamesFromFolder(originalFileName, collectedFileNames);
				else
					collectedFileNames.Add(originalFileName);

				// The parent of the selected file or folder, not of each collected file, is passed
				// for every file found under it.
				var parentPath = Path.GetDirectoryName(originalFileName);

				foreach (var fileName in collectedFileNames)
					{
					var newFileName = new AttachedFileName(parentPath, fileName);

					// The lookup is by SortKey against the files attached before this call. A
					// conflict aborts the whole call.
					var attachedFileName = attachedFileNames[newFileName.SortKey];
					if (attachedFileName != null)
						{
						throw new UserInteractionException("The file may not be attached because its name conflicts with the name of an already attached file. The titles (= short names) of the attached files must all be different.",
							details: new[]
								{
								new ExceptionDetail("Existing file name", attachedFileName.AbsoluteFileName),
								new ExceptionDetail("New file name", fileName)
								});
						}

					var error = ValidationUtils.Text(fileName, -1, -1, TextValidations.PathWithBackslash, "childFileName");

					if (error != null)
						{
						throw new UserInteractionException("The file name is invalid.",
							details: new[]
								{
								new ExceptionDetail("File name", fileName),
								new ExceptionDetail("Reason", error)
								});
						}

					// An empty file adds 0 bytes and is not attached.
					var fileLength = FileUtils.GetFileSize(fileName);

					fileSizes += fileLength;

					if (fileLength > 0)
						newFileNames.Add(newFileName);
					}
				}

			var verifyPart = 0;

			// Since verifyPart starts at 0 and the test is <= 50, the first 51 files are checked
			// for readability.
			foreach (var newFileName in newFileNames)
				{
				// Verify only the first files for performance.
				if (verifyPart <= 50)
					FileUtils.VerifyIsReadable(newFileName.AbsoluteFileName);

				verifyPart++;
				}

			// The full-size and thumbnail previews cached for these names are dropped.
			ImagePreviewsCache.RemoveCached(collectedFileNames, thumb: false);
			ImagePreviewsCache.RemoveCached(collectedFileNames, thumb: true);

			attachedFilesSize = fileSizes;
			attachedFileNames.AddOnlyNew(newFileNames);

			return newFileNames;
			}

		/// <summary>
		/// Attaches one or more files of the computer to the post.<br/>
		/// All files with the same name (despite different path) are treated as a single file and they are converted to a single attachment.<br/>
		/// Returns the attached files.<br/>
		/// If the user cancelled the dialog, null is returned.
		/// </summary>
		/// <param name="allowMultiple">Should the user be allowed to select multiple files?</param>
		/// <param name="attachedFileNames">The names of the already attached files.</param>
		/// <param name="attachedFilesSize">The total size of the already attached files in bytes. The accumulated size of all attached files is returned.</param>
		public static AttachedFileNames AttachFileNamesToPost (bool allowMultiple, AttachedFileNames attachedFileNames, ref long attachedFilesSize)
			{
			ValidationUtils.ObjectHasContent(attachedFileNames);

			var dialog = new Microsoft.Win32.OpenFileDialog();

			dialog.Title = "Attach Files";
			dialog.AddExtension = false;
			dialog.Filter = "All files (*)|*";
			dialog.Multiselect = allowMultiple;
			dialog.CheckFileExists = true;
			dialog.CheckPathExists = true;

			// A cancelled dialog returns null, and the size stays as it was.
			if (ControlsUtils.ShowDialog(dialog) == false)
				return null;

			return AttachFileNamesToPost(dialog.FileNames, attachedFileNames, ref attachedFilesSize);
			}

		/// <summary>
		/// If there is an image as clipboard content, this method attaches such image as temporary file to the letter.<br/>
		/// Returns the attached files.
		/// </summary>
		/// <param name="attachedFileNames">The names of the already attached files.</param>
		/// <param name="attachedFilesSize">The total size of the already attached files in bytes. The accumulated size of all attached files is returned.</param>
		public static AttachedFileNames AttachClipboardImageToPost (AttachedFileNames attachedFileNames, ref long attachedFilesSize)
			{
			// With no image on the clipboard, this returns null and the size is unchanged.
			if (Clipboard.ContainsImage() == false)
				return null;

			// A fresh locator names each temp file, so repeated pastes get different file names.
			var uniqueNamePart = TextUtils.ArrayToText32(CryptoUtils.GetLocator().Value);
			var tempFileName = AssemblyUtils.GetApplicationTempFileName("ClipboardImages", uniqueNamePart + ".png");

			GraphicUtils.SaveImage(GraphicUtils.GetClipboardImage(), tempFileName, ImageQualities.Average);

			return AttachFileNamesToPost(new[] { tempFileName }, attachedFileNames, ref attachedFilesSize);
			}

		/// <summary>
		/// Asks the user for confirmation and if he/she accepts it, removes all attached files from the post.
		/// </summary>
		/// <param name="attachedFileNames">The names of the currently attached files.</param>
		/// <param name="attachedFilesSize">The total size in bytes of the attached files.</param>
		public static void RemoveAttachedFilesFromPost (AttachedFileNames attachedFileNames, ref long attachedFilesSize)
			{
			ValidationUtils.ObjectHasContent(attachedFileNames);

			// Any answer other than Yes keeps both the list and the size.
			if (MessageWindow.ShowDialog("Are you sure that you want to remove all the attached files?", MessageWindowModes.YesNo) != QueryMessageResults.Yes)
				return;

			attachedFileNames.Clear();
			attachedFilesSize = 0;
			}

		/// <summary>
		/// Returns the playlist content with the specified <paramref name="fileNames"/>.
		/// </summary>
		public static string GetPlaylistContent (Strings fileNames)
			{
			ValidationUtils.ObjectHasContent(fileNames);

			var text = new StringBuilder();

			foreach (var fileName in fileNames)
				text.AppendLine(fileName);

			return text.ToString();
			}

		/// <summary>
		/// Returns true if the <paramref name="groupImagePreview"/> contains all files. Returns false otherwise, or if <paramref name="groupImagePreview"/> is null.
		/// </summary>
		public static bool GroupImagePreviewContainsAllFiles (GroupImagePreview groupImagePreview, LocalAttachedFiles localAttachedFiles)
			{
			// With no local files this returns true, even when the preview is null.
			if (ListUtils.NoContent(localAttachedFiles))
				return true;

			if (ListUtils.NoContent(groupImagePreview))
				return false;

			foreach (var localAttachedFile in localAttachedFiles)
				{
				// Previews are keyed by the local file name.
				if (groupImagePreview.ContainsKey(localAttachedFile.LocalFileName) == false)
					return false;
				}

			return true;
			}
		}
	}
