using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Solrovex.Kernel;
using Solrovex.PeerDocuments;
namespace Solrovex.ActionProcessor;
/// <summary>
/// Helpers that place received attachments under a per-access-granter folder, suffix risky
/// extensions, and total sizes for send and save progress. Sizes are summed in checked arithmetic,
/// so an overflowing total throws instead of wrapping.
/// </summary>
public static class AttachedFilesUtils
{
    public const long SaveFileBufferSpace = 2_000_000_000L;
    public const string SaveFolderTitleTemplate = "{0:yyyyMMddHHmmss}-{1}";
    public const string SaveFileNameSuffixForUnsafeFile = "_";
    public static readonly HashSet<string> SafeFileExtensions;

    static AttachedFilesUtils()
    {
        SafeFileExtensions = new() { ".7z", ".bin", ".cpp", ".cs", ".dat", ".dll", ".h", ".hpp", ".pas", ".txt", ".xml", ".zip" };
        SafeFileExtensions.UnionWith(FileExtensions.SolrovexFile);
        SafeFileExtensions.UnionWith(FileExtensions.MediaFile);
    }

    public static string GetSaveFolderName(string rootSaveFolderName, Locator accessGranterLocator, DateTime accessGranterCreationTime)
    {
        ValidationUtils.TextHasContent(rootSaveFolderName, "rootSaveFolderName");
        ValidationUtils.ObjectHasContent(accessGranterLocator, "accessGranterLocator");
        string textLocator = TextUtils.ArrayToText32(accessGranterLocator.Value);
        // The creation time is converted to local time before formatting. The same granter can
        // therefore map to a different folder if the machine's time zone changes between calls.
        string folderTitle = string.Format(SaveFolderTitleTemplate, accessGranterCreationTime.ToLocalTime(), textLocator);
        return FileUtils.MakeFullName(rootSaveFolderName, folderTitle);
    }

    public static string GetSaveFileName(string relativeFileName, string rootSaveFolderName, Locator accessGranterLocator, DateTime accessGranterCreationTime)
    {
        ValidationUtils.TextHasContent(relativeFileName, "relativeFileName");
        ValidationUtils.TextHasContent(rootSaveFolderName, "rootSaveFolderName");
        ValidationUtils.ObjectHasContent(accessGranterLocator, "accessGranterLocator");

        string extension = Path.GetExtension(relativeFileName);
        if (TextUtils.HasContent(extension))
        {
            // The safe set uses the default case-sensitive comparer, so the extension is lowered
            // before the lookup.
            extension = extension.ToLowerInvariant();
        }

        // A name whose extension is not in the safe set gets "_" appended, so "run.exe" is saved
        // as "run.exe_". An extension that already ends in "_" is left alone so the suffix is not
        // doubled. A file with no extension gets the suffix too, because the empty extension is
        // not in the set.
        string suffixChar = SafeFileExtensions.Contains(extension) || extension.EndsWith(SaveFileNameSuffixForUnsafeFile, StringComparison.OrdinalIgnoreCase) ? "" : SaveFileNameSuffixForUnsafeFile;
        string saveFileName = MakeFullNameInsideFolder(GetSaveFolderName(rootSaveFolderName, accessGranterLocator, accessGranterCreationTime), relativeFileName + suffixChar);
        return saveFileName;
    }

    private static string MakeFullNameInsideFolder(string folderName, string relativeFileName)
    {
        string fullName = FileUtils.MakeFullName(folderName, relativeFileName);
        string baseFolder = TextUtils.HasContent(folderName) ? Path.GetFullPath(folderName) : Directory.GetCurrentDirectory();
        baseFolder = baseFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The resolved path must start with the folder plus a trailing separator. A relative name
        // with ".." segments or a rooted name therefore throws here. The trailing separator also
        // stops a sibling such as "Folder2" from passing as inside "Folder".
        if (!Path.GetFullPath(fullName).StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
        {
            throw new FatalCrossServiceException("The name of the attached file to save is invalid.", null, new ExceptionDetail("File name", relativeFileName), new ExceptionDetail("Reason", "The file name points outside of its folder."));
        }
        return fullName;
    }

    /// <summary>
    /// This function is used just before sending the message which refers to the attached files.
    /// In fact, there is no guarantee that during sending, the attached files are not changed so that this message result an error during save.
    /// This function checks old size and changed time of the files before sending them.
    /// </summary>
    /// <param name="attachedFiles">Attached files should be send.</param>
    /// <returns>Returns the absolute file name if file changed or deleted.</returns>
    public static string CheckIfChangedOriginalFile(AttachedFiles attachedFiles)
    {
        ValidationUtils.ObjectHasContent(attachedFiles, "attachedFiles");
        foreach (AttachedFile attachedFile in attachedFiles)
        {
            FileInfo fileInfo = new(attachedFile.AbsoluteFileName);
            if (!fileInfo.Exists || attachedFile.Size != fileInfo.Length || attachedFile.LastChangeTime != fileInfo.LastWriteTimeUtc)
            {
                return attachedFile.AbsoluteFileName;
            }
        }
        return null;
    }

    /// <summary>
    /// This function is used just before saving the dismissed attached file again.
    /// In most cases, since the process is fast, the files are accurately saved after displaying the icon error,
    /// But there is no guarantee that after the error, the attached files are not changed so that this message result an error.
    /// </summary>
    /// <param name="attachedFiles">Attached files should be saved again.</param>
    /// <returns>Returns true if the file is not attached, changed or deleted.</returns>
    public static bool CheckIfChangedOriginalFile(AttachedFiles attachedFiles, AttachedFileName fileName)
    {
        ValidationUtils.ObjectHasContent(attachedFiles, "attachedFiles");
        ValidationUtils.ObjectHasContent(fileName, "fileName");
        AttachedFile attachedFile = attachedFiles[fileName];
        if (attachedFile == null)
        {
            return true;
        }
        FileInfo fileInfo = new(fileName.AbsoluteFileName);
        return !fileInfo.Exists || attachedFile.Size != fileInfo.Length || attachedFile.LastChangeTime != fileInfo.LastWriteTimeUtc;
    }

    /// <summary>
    /// This function is used for transmitting messages.
    /// If files partially sent, it repeats sending them from where it left off (resumes).
    /// If all the files are sent, it returns null, and if there are no more files to send, regardless of whether there are 0 files or all files are sent, it returns null.
    /// It returns null if it runs out of validated files to resend.
    /// It prefers to return the files that will be seen as a preview image on the sender side that who should be the first to confirm that the file is okay,
    /// So that the sender side, if the preview image appears on his screen, fearlessly announces that the file is valid and can be sent.
    /// </summary>
    /// <param name="attachedFiles">All attached files to send.</param>
    /// <returns>Should returns the next attached file to send.</returns>
    public static AttachedFile GetAttachedFileToSend(AttachedFiles attachedFiles)
    {
        ValidationUtils.ObjectHasContent(attachedFiles, "attachedFiles");

        // Small images that may be previewed are sent first, up to three of them. Each one is
        // looked up again by sort key so its current progress comes from the full collection. When
        // the collection is empty the null result becomes an empty list, which skips this pass.
        foreach (AttachedFile attachedFileName in GetPotentialFilesForImagePreview(attachedFiles, 3) ?? new AttachedFiles())
        {
            AttachedFile attachedFile = attachedFiles[attachedFileName.SortKey];
            if (attachedFile != null && attachedFile.CurrentSize < attachedFile.Size)
            {
                return attachedFile;
            }
        }

        // Falls back to the first unfinished file in collection order. A file whose CurrentSize
        // has reached Size is never returned.
        foreach (AttachedFile attachedFile in attachedFiles)
        {
            if (attachedFile.CurrentSize < attachedFile.Size)
            {
                return attachedFile;
            }
        }

        return null;
    }

    /// <summary>
    /// This function is used for saving messages.
    /// If all the files are valid, it returns null, and if there are no more files to save, regardless of whether there are 0 files or all files are saved, it returns null.
    /// </summary>
    /// <param name="attachedFiles">All attached files to save.</param>
    /// <param name="rootSaveFolderName">The root folder where the attached file should be saved.</param>
    /// <param name="accessGranterLocator">The locator of the access granter object.</param>
    /// <param name="accessGranterCreationTime">The creation time of the access granter object.</param>
    /// <param name="fromPosition">The position in the file from which the file itself should be received from the sender's peer. If the file does not already exist, it is returned with a value of zero.</param>
    /// <returns>Should returns the next attached file to save.</returns>
    public static AttachedFile GetAttachedFileToSave(AttachedFiles attachedFiles, string rootSaveFolderName, Locator accessGranterLocator, DateTime accessGranterCreationTime, out long fromPosition)
    {
        ValidationUtils.ObjectHasContent(attachedFiles, "attachedFiles");
        ValidationUtils.TextHasContent(rootSaveFolderName, "rootSaveFolderName");
        ValidationUtils.ObjectHasContent(accessGranterLocator, "accessGranterLocator");

        fromPosition = 0L;

        foreach (AttachedFile attachedFile in attachedFiles)
        {
            string saveFileName = GetSaveFileName(attachedFile.RelativeFileName, rootSaveFolderName, accessGranterLocator, accessGranterCreationTime);
            // A missing save file means the whole file is still needed, so fromPosition stays 0.
            if (!File.Exists(saveFileName))
            {
                return attachedFile;
            }

            // A partly written save file resumes at its current length. For example, 4,000 of
            // 10,000 bytes on disk gives fromPosition 4000. A file at or above the expected size
            // counts as done.
            long fileSize = FileUtils.GetFileSize(saveFileName);
            if (fileSize < attachedFile.Size)
            {
                fromPosition = fileSize;
                return attachedFile;
            }
        }

        return null;
    }

    /// <summary>
    /// This function is used to update the sizes of the files before starting their save/export process.
    /// </summary>
    /// <param name="attachedFiles">All attached files to save/export.</param>
    /// <param name="rootSaveFolderName">The root folder where the attached file should be saved.</param>
    /// <param name="accessGranterLocator">The locator of the access granter object.</param>
    /// <param name="accessGranterCreationTime">The creation time of the access granter object.</param>
    /// <param name="requiredSize">The total size of the attached files (required bytes to save).</param>
    /// <param name="occupiedSize">The total size of the saved attached files so far (occupied bytes by saved files).</param>
    /// <returns>It returns true if not all the files are saved so far (occupied size is less than required size).</returns>
    public static bool UpdateSizesFromSavedFiles(AttachedFiles attachedFiles, string rootSaveFolderName, Locator accessGranterLocator, DateTime accessGranterCreationTime, out long requiredSize, out long occupiedSize)
    {
        ValidationUtils.ObjectHasContent(attachedFiles, "attachedFiles");
        ValidationUtils.TextHasContent(rootSaveFolderName, "rootSaveFolderName");
        ValidationUtils.ObjectHasContent(accessGranterLocator, "accessGranterLocator");

        requiredSize = 0L;
        occupiedSize = 0L;

        foreach (AttachedFile attachedFile in attachedFiles)
        {
            requiredSize = checked(requiredSize + attachedFile.Size);
            string saveFileName = GetSaveFileName(attachedFile.RelativeFileName, rootSaveFolderName, accessGranterLocator, accessGranterCreationTime);
            FileInfo fileInfo = new(saveFileName);
            if (fileInfo.Exists)
            {
                occupiedSize = checked((occupiedSize + fileInfo.Length));
                // CurrentSize is overwritten from disk. A file larger than Size is counted in
                // full, so occupiedSize can exceed requiredSize.
                attachedFile.CurrentSize = fileInfo.Length;
            }
            else
            {
                attachedFile.CurrentSize = 0L;
            }
        }

        return occupiedSize < requiredSize;
    }

    /// <summary>
    /// This function is used during the process of sending the attached files to get the current total physical size of the attached files.
    /// </summary>
    /// <param name="attachedFiles">Attached files to get the current total physical size.</param>
    /// <returns>The current total physical size of the attached files.</returns>
    public static long GetTotalPhysicalSize(AttachedFiles attachedFiles)
    {
        ValidationUtils.ObjectHasContent(attachedFiles, "attachedFiles");
        long fileSize = 0L;

        foreach (AttachedFile attachedFile in attachedFiles)
        {
            FileInfo fileInfo = new(attachedFile.AbsoluteFileName);
            if (fileInfo.Exists)
            {
                fileSize = checked((fileSize + fileInfo.Length));
            }
        }

        return fileSize;
    }

    /// <summary>
    /// This function is used to get the total size of all attached files.
    /// </summary>
    /// <param name="attachedFiles">Attached files that their total size have been wanted.</param>
    /// <returns>It returns the total size of all attached files.</returns>
    public static long GetRequiredSize(AttachedFiles attachedFiles)
    {
        ValidationUtils.ObjectHasContent(attachedFiles, "attachedFiles");
        long size = 0L;

        foreach (AttachedFile attachedFile in attachedFiles)
        {
            size = checked((size + attachedFile.Size));
        }

        return size;
    }

    /// <summary>
    /// This function is used to get the total current size of partially sent attached files.
    /// </summary>
    /// <param name="attachedFiles">Attached files that their total partial size have been wanted.</param>
    /// <returns>It returns the total current size of partially sent attached files.</returns>
    public static long GetCurrentSize(AttachedFiles attachedFiles)
    {
        ValidationUtils.ObjectHasContent(attachedFiles, "attachedFiles");
        long size = 0L;

        foreach (AttachedFile attachedFile in attachedFiles)
        {
            size = checked((size + attachedFile.CurrentSize));
        }

        return size;
    }

    /// <summary>
    /// This function is used to get the total size of all saved files.
    /// </summary>
    /// <param name="attachedFiles">Attached files that their total saved sizes have been wanted.</param>
    /// <param name="rootSaveFolderName">The root folder where the attached files should be saved.</param>
    /// <param name="accessGranterLocator">The locator of the access granter object.</param>
    /// <param name="accessGranterCreationTime">The creation time of the access granter object.</param>
    /// <returns>It returns the total size of all saved files.</returns>
    public static long GetSpaceOfSavedFiles(AttachedFiles attachedFiles, string rootSaveFolderName, Locator accessGranterLocator, DateTime accessGranterCreationTime)
    {
        ValidationUtils.ObjectHasContent(attachedFiles, "attachedFiles");
        ValidationUtils.TextHasContent(rootSaveFolderName, "rootSaveFolderName");
        ValidationUtils.ObjectHasContent(accessGranterLocator, "accessGranterLocator");
        long size = 0L;

        foreach (AttachedFile attachedFile in attachedFiles)
        {
            string saveFileName = GetSaveFileName(attachedFile.RelativeFileName, rootSaveFolderName, accessGranterLocator, accessGranterCreationTime);
            FileInfo fileInfo = new(saveFileName);
            if (fileInfo.Exists)
            {
                size = checked((size + fileInfo.Length));
            }
        }

        return size;
    }

    /// <summary>
    /// This function is used to calculate the completion proportion of the sending or saving files process.
    /// </summary>
    /// <param name="requiredSize">The total required size of the attached files.</param>
    /// <param name="occupiedSize">The total occupied size of the current sending or saved files.</param>
    public static double GetProgress(long requiredSize, long occupiedSize)
    {
        // Zero or negative required size reports 0 instead of dividing by zero, so an empty set
        // never shows as complete.
        if (requiredSize <= 0L)
        {
            return 0d;
        }

        // The result is a percentage from 0 to 100, not a fraction. For example, 2,500 of 10,000
        // bytes gives 25. It can pass 100 when files on disk are larger than expected.
        double progress = 100d * occupiedSize / requiredSize;

        return progress;
    }

    /// <summary>
    /// This function is used to calculate the completion proportion of the sending process.
    /// </summary>
    /// <param name="attachedFiles">The total required and current sent sizes of the attached files.</param>
    public static double GetProgress(AttachedFiles attachedFiles)
    {
        ValidationUtils.ObjectHasContent(attachedFiles, "attachedFiles");
        long requiredSize = GetRequiredSize(attachedFiles);
        long occupiedSize = GetCurrentSize(attachedFiles);
        return GetProgress(requiredSize, occupiedSize);
    }

    /// <summary>
    /// This function is used to calculate the completion proportion of the saving process.
    /// </summary>
    /// <param name="attachedFiles">Attached files that their required and saved sizes have been wanted.</param>
    /// <param name="rootSaveFolderName">The root folder where the attached files should be saved.</param>
    /// <param name="accessGranterLocator">The locator of the access granter object.</param>
    /// <param name="accessGranterCreationTime">The creation time of the access granter object.</param>
    public static double GetProgressOfSavedFiles(AttachedFiles attachedFiles, string rootSaveFolderName, Locator accessGranterLocator, DateTime accessGranterCreationTime)
    {
        ValidationUtils.ObjectHasContent(attachedFiles, "attachedFiles");
        ValidationUtils.TextHasContent(rootSaveFolderName, "rootSaveFolderName");
        ValidationUtils.ObjectHasContent(accessGranterLocator, "accessGranterLocator");
        long requiredSize = GetRequiredSize(attachedFiles);
        long occupiedSize = GetSpaceOfSavedFiles(attachedFiles, rootSaveFolderName, accessGranterLocator, accessGranterCreationTime);
        return GetProgress(requiredSize, occupiedSize);
    }

    public static void ValidateFileNames(AttachedFiles attachedFiles, string rootSaveFolderName, Locator accessGranterLocator, DateTime accessGranterCreationTime)
    {
        ValidationUtils.ObjectHasContent(attachedFiles, "attachedFiles");
        ValidationUtils.TextHasContent(rootSaveFolderName, "rootSaveFolderName");
        ValidationUtils.ObjectHasContent(accessGranterLocator, "accessGranterLocator");

        foreach (AttachedFile attachedFile in attachedFiles)
        {
            try
            {
                string saveFileName = GetSaveFileName(attachedFile.RelativeFileName, rootSaveFolderName, accessGranterLocator, accessGranterCreationTime);
                string message = ValidationUtils.Text(saveFileName, -1, -1, TextValidations.Path, "saveFileName", null, null, false);
                if (message != null)
                {
                    throw new FatalCrossServiceException("The name of the attached file to save is invalid.", null, new ExceptionDetail("File name", saveFileName), new ExceptionDetail("Reason", message));
                }
            }
            catch (PathTooLongException e)
            {
                throw new FatalCrossServiceException("The name of the attached file to save is invalid.", null, new ExceptionDetail("File name", attachedFile.RelativeFileName), new ExceptionDetail("Reason", e.Message));
            }
        }
    }

    public static void ValidateAvailableSpace(AttachedFiles attachedFiles, string rootSaveFolderName)
    {
        ValidationUtils.ObjectHasContent(attachedFiles, "attachedFiles");
        ValidationUtils.TextHasContent(rootSaveFolderName, "rootSaveFolderName");
        long uploadableSize = GetRequiredSize(attachedFiles);
        long availableSpace = FileUtils.GetDriveAvailableFreeSpace(rootSaveFolderName);
        // About 2 GB must stay free beyond the total attachment size. For example, with 5 GB free,
        // at most 3 GB of attachments pass.
        if (uploadableSize > checked((availableSpace - SaveFileBufferSpace)))
        {
            throw new FatalCrossServiceException($"There is not enough space to save the attached files. There must be at least {TextUtils.NumberToMoteText(SaveFileBufferSpace)} bytes of free space on the drive of the root save folder.");
        }
    }

    public static void ValidateAvailableSpaceWithSavedFiles(AttachedFiles attachedFiles, string rootSaveFolderName, Locator accessGranterLocator, DateTime accessGranterCreationTime, int occupiedExtraSpace)
    {
        ValidationUtils.ObjectHasContent(attachedFiles, "attachedFiles");
        ValidationUtils.TextHasContent(rootSaveFolderName, "rootSaveFolderName");
        ValidationUtils.ObjectHasContent(accessGranterLocator, "accessGranterLocator");
        ValidationUtils.Integer(occupiedExtraSpace, 0, int.MaxValue, "occupiedExtraSpace");
        long requiredFilesSize = GetRequiredSize(attachedFiles);
        long availableSpace = FileUtils.GetDriveAvailableFreeSpace(rootSaveFolderName);
        long savedSize = GetSpaceOfSavedFiles(attachedFiles, rootSaveFolderName, accessGranterLocator, accessGranterCreationTime);
        // Only the bytes not yet saved are compared. The buffer and the caller's extra space are
        // both taken off the free space, and occupiedExtraSpace must not be negative.
        if (checked(requiredFilesSize - savedSize > availableSpace - SaveFileBufferSpace - occupiedExtraSpace))
        {
            throw new FatalCrossServiceException($"There is not enough space to save the attached files. There must be at least {TextUtils.NumberToMoteText(SaveFileBufferSpace)} bytes of free space on the drive of the root save folder.");
        }
    }

    public static string GetPlainTextList(AttachedFiles attachedFiles, string rootSaveFolderName, Locator accessGranterLocator, DateTime accessGranterCreationTime, LocalPeerDirections localPeerDirection, bool fullPathForRecipient)
    {
        ValidationUtils.ObjectHasContent(attachedFiles, "attachedFiles");
        ValidationUtils.TextHasContent(rootSaveFolderName, "rootSaveFolderName");
        ValidationUtils.ObjectHasContent(accessGranterLocator, "accessGranterLocator");

        StringBuilder fileList = new();
        foreach (AttachedFile attachedFile in attachedFiles)
        {
            string fileName;
            if (localPeerDirection == LocalPeerDirections.Sender)
            {
                fileName = attachedFile.AbsoluteFileName;
            }
            else if (localPeerDirection == LocalPeerDirections.Recipient)
            {
                fileName = fullPathForRecipient ? GetSaveFileName(attachedFile.RelativeFileName, rootSaveFolderName, accessGranterLocator, accessGranterCreationTime) : attachedFile.RelativeFileName;
            }
            else
            {
                throw ValidationUtils.Unhandled(localPeerDirection, "localPeerDirection");
            }
            fileList.AppendLine(fileName);
        }
        return fileList.ToString();
    }

    public static string GetPlainTextList(AttachedFileNames attachedFileNames)
    {
        ValidationUtils.ObjectHasContent(attachedFileNames, "attachedFileNames");

        StringBuilder fileList = new();
        foreach (AttachedFileName attachedFileName in attachedFileNames)
        {
            fileList.AppendLine(attachedFileName.AbsoluteFileName);
        }
        return fileList.ToString();
    }

    public static string GetDraftMessageIndicatorToShowAttachedFiles(AttachedFileNames attachedFileNames)
    {
        if (ListUtils.NoContent(attachedFileNames))
        {
            return null;
        }
        string relativeFileName = attachedFileNames.GetFirstItem().RelativeFileName;
        string folderName = null;
        // With several attachments, the indicator shows the top folder of the first file's
        // relative path. A single file, or a first file with no folder, falls back to that file's
        // own name.
        if (attachedFileNames.Count > 1)
        {
            folderName = FileUtils.GetRootParentFolderName(Path.GetDirectoryName(relativeFileName));
        }
        if (TextUtils.NoContent(folderName))
        {
            folderName = Path.GetFileName(relativeFileName);
        }
        return folderName;
    }

    public static bool HasFolder(AttachedFiles attachedFiles)
    {
        if (ListUtils.NoContent(attachedFiles))
        {
            return false;
        }

        foreach (AttachedFile attachedFile in attachedFiles)
        {
            if (TextUtils.HasContent(Path.GetDirectoryName(attachedFile.RelativeFileName)))
            {
                return true;
            }
        }

        return false;
    }

    public static bool HasMediaFiles(this AttachedFileNames attachedFileNames)
    {
        ValidationUtils.ObjectHasContent(attachedFileNames, "attachedFileNames");

        foreach (AttachedFileName fileName in attachedFileNames)
        {
            if (FileExtensions.IsMediaFile(fileName.RelativeFileName))
            {
                return true;
            }
        }

        return false;
    }

    public static bool HasImageFile(this AttachedFileNames attachedFileNames)
    {
        ValidationUtils.ObjectHasContent(attachedFileNames, "attachedFileNames");

        foreach (AttachedFileName fileName in attachedFileNames)
        {
            if (FileExtensions.IsImageFile(fileName.RelativeFileName))
            {
                return true;
            }
        }

        return false;
    }

    public static void CollectMediaFiles(AttachedFiles attachedFiles, string rootSaveFolderName, Locator accessGranterLocator, DateTime accessGranterCreationTime, LocalPeerDirections localPeerDirection, out Strings videoFileNames, out Strings audioFileNames, out Strings imageFileNames)
    {
        ValidationUtils.ObjectHasContent(attachedFiles, "attachedFiles");
        ValidationUtils.TextHasContent(rootSaveFolderName, "rootSaveFolderName");
        ValidationUtils.ObjectHasContent(accessGranterLocator, "accessGranterLocator");
        videoFileNames = [];
        audioFileNames = [];
        imageFileNames = [];

        foreach (AttachedFile attachedFile in attachedFiles)
        {
            if (FileExtensions.IsMediaFile(attachedFile.RelativeFileName))
            {
                string fileName;
                if (localPeerDirection == LocalPeerDirections.Sender)
                {
                    fileName = attachedFile.AbsoluteFileName;
                }
                else if (localPeerDirection == LocalPeerDirections.Recipient)
                {
                    fileName = GetSaveFileName(attachedFile.RelativeFileName, rootSaveFolderName, accessGranterLocator, accessGranterCreationTime);
                }
                else
                {
                    throw ValidationUtils.Unhandled(localPeerDirection, "localPeerDirection");
                }
                if (FileExtensions.IsVideoFile(attachedFile.RelativeFileName))
                {
                    videoFileNames.Add(fileName);
                }
                else if (FileExtensions.IsAudioFile(attachedFile.RelativeFileName))
                {
                    audioFileNames.Add(fileName);
                }
                else if (FileExtensions.IsImageFile(attachedFile.RelativeFileName))
                {
                    imageFileNames.Add(fileName);
                }
            }
        }
    }

    /// <summary>
    /// This function is used to select the attachments that are images and their up to size 10 MB so that their loading not make delay on the user interface display.
    /// </summary>
    /// <param name="attachedFiles">All of the attach files.</param>
    /// <param name="showPreviewsForAttachedImageFilesCount">Maximum number of attached images.</param>
    public static AttachedFiles GetPotentialFilesForImagePreview(AttachedFiles attachedFiles, int showPreviewsForAttachedImageFilesCount)
    {
        ValidationUtils.Integer(showPreviewsForAttachedImageFilesCount, 1, 3, "showPreviewsForAttachedImageFilesCount");

        if (ListUtils.NoContent(attachedFiles))
        {
            return null;
        }

        AttachedFiles potentialFilesForImagePreview = new();

        int attachedImagecount = 0;
        foreach (AttachedFile attachedFile in attachedFiles)
        {
            if (FileExtensions.IsImageFile(attachedFile.RelativeFileName))
            {
                attachedImagecount = checked((attachedImagecount + 1));
                // Images over 10,000,000 bytes still count toward the limit but are never offered
                // for preview.
                if (attachedFile.Size <= 10000000L)
                {
                    potentialFilesForImagePreview.Add(attachedFile);
                    // The loop stops once the number of images seen reaches the requested count,
                    // even when images over 10 MB were skipped and fewer were collected. For
                    // example, with a count of 3 and images of 20 MB, 1 MB and 1 MB, only the two
                    // small images are returned.
                    if (Math.Max(attachedImagecount, potentialFilesForImagePreview.Count) >= showPreviewsForAttachedImageFilesCount)
                    {
                        break;
                    }
                }
            }
        }

        return potentialFilesForImagePreview;
    }

    /// <summary>
    /// This function is used to select the attachments that are images and their up to size 10 MB so that their loading not make delay on the user interface display.
    /// </summary>
    /// <param name="attachedFiles">All of the attach files.</param>
    /// <param name="rootSaveFolderName">The root folder where the attached files should be saved.</param>
    /// <param name="showPreviewsForAttachedImageFilesCount">Maximum number of attached images.</param>
    /// <param name="accessGranterLocator">The locator of the access granter object.</param>
    /// <param name="accessGranterCreationTime">The creation time of the access granter object.</param>
    /// <param name="localPeerDirection">Indicates direction of action.</param>
    public static LocalAttachedFiles GetFilesForImagePreview(AttachedFiles attachedFiles, string rootSaveFolderName, int showPreviewsForAttachedImageFilesCount, Locator accessGranterLocator, DateTime accessGranterCreationTime, LocalPeerDirections localPeerDirection, bool onlyCompleteLocalFiles)
    {
        ValidationUtils.TextHasContent(rootSaveFolderName, "rootSaveFolderName");
        ValidationUtils.Integer(showPreviewsForAttachedImageFilesCount, 1, 3, "showPreviewsForAttachedImageFilesCount");
        ValidationUtils.ObjectHasContent(accessGranterLocator, "accessGranterLocator");

        // Imported content gets no preview and returns null, the same as an empty list.
        if (ListUtils.NoContent(attachedFiles) || localPeerDirection == LocalPeerDirections.RecipientImported)
        {
            return null;
        }

        LocalAttachedFiles filesForImagePreview = new();

        int attachedImagecount = 0;
        foreach (AttachedFile attachedFile in attachedFiles)
        {
            if (FileExtensions.IsImageFile(attachedFile.RelativeFileName))
            {
                string fileName = null;
                if (localPeerDirection == LocalPeerDirections.Sender)
                {
                    fileName = attachedFile.AbsoluteFileName;
                }
                else if (localPeerDirection == LocalPeerDirections.Recipient)
                {
                    fileName = GetSaveFileName(attachedFile.RelativeFileName, rootSaveFolderName, accessGranterLocator, accessGranterCreationTime);
                }
                else
                {
                    throw ValidationUtils.Unhandled(localPeerDirection, "localPeerDirection");
                }

                attachedImagecount = checked((attachedImagecount + 1));
                if (attachedFile.Size <= 10000000L)
                {
                    if (onlyCompleteLocalFiles)
                    {
                        FileInfo fileInfo = new(fileName);
                        // For the sender, the file only has to exist. For the recipient, the saved
                        // file must also match the expected size, so a half-received image is
                        // skipped. A skipped file still counts toward the image limit.
                        if (!fileInfo.Exists || localPeerDirection == LocalPeerDirections.Recipient && fileInfo.Length != attachedFile.Size)
                        {
                            continue;
                        }
                    }

                    filesForImagePreview.Add(attachedFile, fileName);
                    if (Math.Max(attachedImagecount, filesForImagePreview.Count) >= showPreviewsForAttachedImageFilesCount)
                    {
                        break;
                    }
                }
            }
        }

        return filesForImagePreview;
    }

    public static string GetFirstImageFileName(AttachedFileNames attachedFileNames)
    {
        if (ListUtils.NoContent(attachedFileNames))
        {
            return null;
        }

        foreach (AttachedFileName attachedFileName in attachedFileNames)
        {
            if (FileExtensions.IsImageFile(attachedFileName.RelativeFileName))
            {
                return attachedFileName.AbsoluteFileName;
            }
        }

        return null;
    }

    public static bool CopyImageFiles(AttachedFiles attachedFiles, string rootSaveFolderName, Locator accessGranterLocator, DateTime accessGranterCreationTime, LocalPeerDirections localPeerDirection, string customEmoticonsFolderName)
    {
        ValidationUtils.TextHasContent(rootSaveFolderName, "rootSaveFolderName");
        ValidationUtils.ObjectHasContent(accessGranterLocator, "accessGranterLocator");

        if (ListUtils.NoContent(attachedFiles) || localPeerDirection == LocalPeerDirections.RecipientImported)
        {
            return false;
        }

        // Returns true when at least one image was copied.
        bool copied = false;
        foreach (AttachedFile attachedFile in attachedFiles)
        {
            if (FileExtensions.IsImageFile(attachedFile.RelativeFileName))
            {
                string fileName = null;
                if (localPeerDirection == LocalPeerDirections.Sender)
                {
                    fileName = attachedFile.AbsoluteFileName;
                }
                else if (localPeerDirection == LocalPeerDirections.Recipient)
                {
                    fileName = GetSaveFileName(attachedFile.RelativeFileName, rootSaveFolderName, accessGranterLocator, accessGranterCreationTime);
                }
                else
                {
                    throw ValidationUtils.Unhandled(localPeerDirection, "localPeerDirection");
                }

                FileInfo fileInfo = new(fileName);
                // Only complete files are copied, meaning those whose on-disk length equals the
                // attachment size. The copy keeps the relative path under the emoticon folder and
                // overwrites any existing file.
                if (fileInfo.Exists && fileInfo.Length == attachedFile.Size)
                {
                    // The same containment check applies, so a relative name that escapes the
                    // emoticon folder throws instead of copying.
                    string imageFileName = MakeFullNameInsideFolder(customEmoticonsFolderName, attachedFile.RelativeFileName);
                    FileUtils.CreateFolder(Path.GetDirectoryName(imageFileName));
                    File.Copy(fileName, imageFileName, true);
                    copied = true;
                }
            }
        }

        return copied;
    }
}
