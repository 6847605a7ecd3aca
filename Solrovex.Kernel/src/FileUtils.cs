using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Solrovex.Kernel
{
    /// <summary>
    /// File utilities.
    /// </summary>
    public static class FileUtils
    {
        public const string BackupFileExtension = ".bku";
        public const string TempFileExtension = ".tmp";

        public const char SystemCommandUnitMarker = '"';
        public const char SystemCommandParametersSeparator = ' '; // Also known as the command arguments separator.

        /// <summary>
        /// Splits a command into the executable part and its parameters. A leading double quote
        /// marks the executable as one unit, so spaces inside it are kept; otherwise the first
        /// space ends it. Example: "\"C:\\My App\\a.exe\" -x" gives "C:\\My App\\a.exe" and " -x",
        /// while "notepad a.txt" gives "notepad" and "a.txt".
        /// </summary>
        private static void ParseSystemCommand(string command, out string plainCommand, out string parameters)
        {
            ValidationUtils.TextHasContent(command, nameof(command));

            // Leading spaces are dropped so the first character can be tested as the quote marker;
            // a text of only spaces would leave nothing to index.
            var s = command.TrimStart();

            int i1, i2;
            int i3;

            if (s[0] == SystemCommandUnitMarker)
            {
                i1 = 1;
                var i = s.IndexOf(SystemCommandUnitMarker, 1);
                // With no closing quote the rest of the text is the command and there are no
                // parameters; with one, the command ends just before it.
                i2 = i < 0 ? s.Length - 1 : i - 1;
                // Parameters start right after the closing quote, so any space that follows is
                // kept in them.
                i3 = i < 0 ? -1 : i + 1;
            }
            else // Plain text.
            {
                i1 = 0;
                var i = s.IndexOf(SystemCommandParametersSeparator);
                // With no space the whole text is the command and the parameters stay null.
                i2 = i < 0 ? s.Length - 1 : i - 1;
                i3 = i < 0 ? -1 : i + 1;
            }

            plainCommand = s.Substring(i1, i2 - i1 + 1);

            // Null rather than empty when nothing follows, which makes the command run without
            // arguments.
            parameters = i3 < 0 ? null : s.Substring(i3);
        }

        /// <summary>
        /// Compares the given two file names.
        /// The comparison is case-insensitive.
        /// </summary>
        public static bool EqualNames(string fileName1, string fileName2)
        {
            // An empty or null name never equals anything, not even another empty name.
            if (TextUtils.NoContent(fileName1) ||
                TextUtils.NoContent(fileName2))
            {
                return false;
            }

            // Both names are made absolute first, so relative and absolute forms of the same path
            // compare equal.
            return TextUtils.Equals(
                Path.GetFullPath(fileName1),
                Path.GetFullPath(fileName2));
        }

        /// <summary>
        /// Makes the full name of the file to be accessed, from the given
        /// absolute path and file name and/or relative file name.
        /// </summary>
        public static string MakeFullName(
            string absolutePath,
            string relativeFileName)
        {
            ValidationUtils.TextHasContent(absolutePath, nameof(absolutePath));
            ValidationUtils.TextHasContent(relativeFileName, nameof(relativeFileName));

            // Leading separators are skipped because Path.Combine would otherwise treat the second
            // part as rooted and drop the absolute path.
            var i = 0;
            while (i < relativeFileName.Length &&
                   (relativeFileName[i] == Path.DirectorySeparatorChar ||
                    relativeFileName[i] == Path.AltDirectorySeparatorChar))
            {
                i++;
            }

            relativeFileName = relativeFileName.Substring(i);

            return Path.GetFullPath(Path.Combine(absolutePath, relativeFileName));
        }

        /// <summary>
        /// Indicates whether the given file name's extension is
        /// included in the given set of file extensions.
        /// </summary>
        public static bool HasExtension(string fileName, HashSet<string> fileExtensions)
        {
            if (TextUtils.NoContent(fileName))
            {
                return false;
            }

            // A null or empty filter accepts every named file, including names with no extension.
            if (fileExtensions == null || fileExtensions.Count <= 0)
            {
                return true;
            }

            var extension = Path.GetExtension(fileName);
            if (TextUtils.NoContent(extension))
            {
                return false;
            }

            // The extension is matched in lower case with its dot, so the set must hold entries
            // such as ".png" in that form.
            return fileExtensions.Contains(extension.ToLowerInvariant());
        }

        /// <summary>
        /// Creates the given folder and all its parent folders (if they don't already exist).
        /// </summary>
        public static void CreateFolder(string folderName)
        {
            ValidationUtils.TextHasContent(folderName, nameof(folderName));

            if (Directory.Exists(folderName))
            {
                return;
            }

            Directory.CreateDirectory(folderName);
        }

        /// <summary>
        /// Gets the number of free bytes, on the drive of the given file name, that are available to the current user.
        /// </summary>
        public static long GetDriveAvailableFreeSpace(string fileName)
        {
            ValidationUtils.TextHasContent(fileName, nameof(fileName));

            // Drive names end with a separator, so a root without one, or a relative name with an
            // empty root, is not found and throws.
            var rootFolder = Path.GetPathRoot(fileName);

            foreach (var drive in DriveInfo.GetDrives())
            {
                // Drives that are not ready are skipped, since reading their free space would
                // throw.
                if (!drive.IsReady ||
                    !TextUtils.Equals(drive.Name, rootFolder))
                {
                    continue;
                }

                return drive.AvailableFreeSpace; // The number of free bytes available to the current user.
            }

            throw new ValidationException(
                string.Format("The drive \"{0}\" was not found.", rootFolder));
        }

        /// <summary>
        /// Gets the size, in bytes, of the given file.
        /// Throws an exception if the file doesn't exist and throwIfMissing is true.
        ///  If the file doesn't exist and throwIfMissing is not true,
        /// it returns zero.
        /// </summary>
        public static long GetFileSize(
            string fileName,
            bool throwIfMissing = false)
        {
            ValidationUtils.TextHasContent(fileName, nameof(fileName));

            var fileInfo = new FileInfo(fileName);

            if (throwIfMissing && !fileInfo.Exists)
            {
                throw new ValidationException(
                    string.Format("The \"{0}\" file is missing or can't be accessed.", fileName));
            }

            if (!fileInfo.Exists)
            {
                return 0L;
            }

            return fileInfo.Length;
        }

        /// <summary>
        /// Gets the UTC time, of the last change in 'file' settings or contents, for the given file.
        /// Throws an exception if the file doesn't exist and 'throwIfMissing' is true. If the file doesn't exist and
        /// 'throwIfMissing' is not true, it returns DateTime.MinValue.
        /// </summary>
        public static DateTime GetFileLastChangeTime(
            string fileName,
            bool throwIfMissing = false)
        {
            ValidationUtils.TextHasContent(fileName, nameof(fileName));

            var fileInfo = new FileInfo(fileName);

            if (throwIfMissing && !fileInfo.Exists)
            {
                throw new ValidationException(
                    string.Format("The \"{0}\" file is missing or can't be accessed.", fileName));
            }

            if (!fileInfo.Exists)
            {
                return DateTime.MinValue;
            }

            return fileInfo.LastWriteTimeUtc;
        }

        /// <summary>
        /// Gets the size, in bytes, of the given file.
        /// Throws an exception if the file doesn't exist and throwIfMissing is true.
        /// If the file doesn't exist and throwIfMissing is not true,
        /// it returns zero.
        /// The lastChangeTime parameter is set to the UTC time, of the last change in
        /// 'file' settings or contents, for the given file.
        /// </summary>
        public static long GetFileSizeAndLastChangeTime(
            string fileName,
            bool throwIfMissing,
            out DateTime lastChangeTime)
        {
            ValidationUtils.TextHasContent(fileName, nameof(fileName));

            var fileInfo = new FileInfo(fileName);

            if (throwIfMissing && !fileInfo.Exists)
            {
                throw new ValidationException(
                    string.Format("The \"{0}\" file is missing or can't be accessed.", fileName));
            }

            // A missing file reports DateTime.MinValue as its change time together with a size of
            // zero.
            lastChangeTime = fileInfo.Exists ? fileInfo.LastWriteTimeUtc : DateTime.MinValue;

            if (!fileInfo.Exists)
            {
                return 0L;
            }

            return fileInfo.Length;
        }

        /// <summary>
        /// Gets the root parent folder name of the given folder name.
        /// The root parent folder name is always the first folder,
        /// as going up.
        /// </summary>
        public static string GetRootParentFolderName(string folderName)
        {
            // Normalize.
            folderName = folderName.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            while (TextUtils.HasContent(folderName))
            {
                var parentFolderName = Path.GetDirectoryName(folderName);
                if (TextUtils.NoContent(parentFolderName))
                {
                    return folderName;
                }

                folderName = parentFolderName;
            }

            return null;
        }

        /// <summary>
        /// Gets the first existing folder name above the given folder.
        /// Returns null if none exists going up.
        /// </summary>
        public static string GetExistingFolderName(string folderName)
        {
            // Climbs parent by parent; GetDirectoryName returns null at the root, which ends the
            // loop.
            while (TextUtils.HasContent(folderName) && !Directory.Exists(folderName))
            {
                folderName = Path.GetDirectoryName(folderName);
            }

            if (TextUtils.NoContent(folderName) || !Directory.Exists(folderName))
            {
                return null;
            }

            return folderName;
        }

        /// <summary>
        /// Explores the given file in Windows Explorer, and selects it.
        /// If the given path doesn't exist, goes up to find an existing parent folder.
        /// </summary>
        public static void ExploreFile(string fileName)
        {
            ValidationUtils.TextHasContent(fileName, nameof(fileName));

            // Go up until we find an existing folder.
            if (!File.Exists(fileName))
            {
                // For a missing file the nearest existing parent folder is shown instead.
                fileName = GetExistingFolderName(fileName);
            }

            if (TextUtils.NoContent(fileName) ||
                (!File.Exists(fileName) && !Directory.Exists(fileName)))
            {
                throw new ValidationException(
                    "The file to explore is missing.",
                    null,
                    null,
                    new ExceptionDetail("File name", fileName));
            }

            try
            {
                // A folder is opened itself; a file is opened in its folder with the file
                // selected.
                var parameters = Directory.Exists(fileName) ?
                    string.Format(" \"{0}\"", fileName) :
                    string.Format(" /select,\"{0}\"", fileName);

                Process.Start("explorer.exe", parameters);
            }
            catch (Exception ex)
            {
                // Abort exceptions are rethrown as they are, rather than being wrapped as a
                // validation failure.
                if (ExceptionUtils.IsAbort(ex))
                    throw ExceptionUtils.PreserveStackTrace(ex);

                throw new ValidationException(
                    "Failed to explore the file.",
                    ex,
                    null,
                    new ExceptionDetail("File name", fileName));
            }
        }

        public static void RunSystemCommand(string command, string parameters)
        {
            ValidationUtils.TextHasContent(command, nameof(command));

            try
            {
                if (TextUtils.HasContent(parameters))
                {
                    Process.Start(command, parameters);
                }
                else
                {
                    Process.Start(command);
                }
            }
            catch (Exception ex)
            {
                if (ExceptionUtils.IsAbort(ex))
                    throw ExceptionUtils.PreserveStackTrace(ex);

                throw new ValidationException(
                    string.Format("Failed to run the system command \"{0}\".", command),
                    ex);
            }
        }

        public static void RunSystemCommandWithParameters(string command)
        {
            string plainCommand;
            string parameters;

            ParseSystemCommand(command, out plainCommand, out parameters);

            RunSystemCommand(plainCommand, parameters);
        }

        public static void RunFile(string fileName)
        {
            RunSystemCommand(fileName, null);
        }

        public static void RunCommandLine(string command, bool keepOpen)
        {
            ValidationUtils.TextHasContent(command, nameof(command));

            try
            {
                Process.Start(
                    new ProcessStartInfo("cmd.exe")
                    {
                        Arguments = (keepOpen ? "/K " : "/C ") + command
                    });
            }
            catch (Exception ex)
            {
                if (ExceptionUtils.IsAbort(ex))
                    throw ExceptionUtils.PreserveStackTrace(ex);

                throw new ValidationException(
                    string.Format("Failed to run the system command \"{0}\".", command),
                    ex);
            }
        }

        /// <summary>
        /// Deletes the given folder with all of its the file contents.
        /// If the folder doesn't exist, nothing happens.
        /// </summary>
        public static void DeleteFolder(string folderName)
        {
            ValidationUtils.TextHasContent(folderName, nameof(folderName));

            if (Directory.Exists(folderName))
            {
                Directory.Delete(folderName, true);
            }
        }

        /// <summary>
        /// Copies the whole contents of the source folder into the destination folder.
        /// Folder contents are copied recursively.
        /// Only files with the required file extensions are included.
        /// Missing destination folders are created (regardless of whether they contain copied files).
        /// </summary>
        public static void CopyFolderContent(
            string sourceFolderName,
            string destFolderName,
            bool includeSourceFolderTitle,
            HashSet<string> filterFileExtensions)
        {
            ValidationUtils.TextHasContent(sourceFolderName, nameof(sourceFolderName));
            ValidationUtils.TextHasContent(destFolderName, nameof(destFolderName));

            if (includeSourceFolderTitle)
            {
                // With the title included, the source folder's own name becomes a subfolder of the
                // destination.
                destFolderName = MakeFullName(destFolderName, Path.GetFileName(sourceFolderName));
            }

            CreateFolder(destFolderName);

            var dirInfo = new DirectoryInfo(sourceFolderName);

            // Subfolders are created even when no file in them passes the filter.
            foreach (var subFolder in dirInfo.EnumerateDirectories())
            {
                CopyFolderContent(
                    MakeFullName(sourceFolderName, subFolder.Name),
                    MakeFullName(destFolderName, subFolder.Name),
                    false,
                    filterFileExtensions);
            }

            foreach (var file in dirInfo.EnumerateFiles())
            {
                if (HasExtension(file.Name, filterFileExtensions))
                {
                    // Existing destination files are overwritten.
                    file.CopyTo(MakeFullName(destFolderName, file.Name), true);
                }
            }
        }

        /// <summary>
        /// Copies the given source files into the destination folder.
        /// Folder files are also processed recursively.
        /// Only files with the required file extensions are included.
        /// No folders are created at the destination folder.
        /// </summary>
        public static void CopyFolderContent(
            string[] sourceFolderFileNames,
            string destinationFolderName,
            HashSet<string> filterFileExtensions)
        {
            ValidationUtils.TextHasContent(destinationFolderName, nameof(destinationFolderName));

            if (ArrayUtils.NoContent(sourceFolderFileNames))
            {
                return;
            }

            foreach (var sourceFileName in sourceFolderFileNames)
            {
                if (Directory.Exists(sourceFileName))
                {
                    // Folders are copied with their own name, keeping only image files, whatever
                    // filter the caller passed.
                    CopyFolderContent(
                        sourceFileName,
                        destinationFolderName,
                        true,
                        FileExtensions.ImageFile);
                    continue;
                }

                // The extension filter is applied to file names only; folders are always processed.
                if (!HasExtension(sourceFileName, filterFileExtensions))
                {
                    continue;
                }

                // Plain files are copied only if they are image files, on top of the extension
                // filter.
                if (!FileExtensions.IsImageFile(sourceFileName))
                {
                    continue;
                }

                var sourceFileTitle      = Path.GetFileName(sourceFileName);
                var destinationFileName = MakeFullName(destinationFolderName, sourceFileTitle);

                File.Copy(sourceFileName, destinationFileName, true);
            }
        }

        /// <summary>
        /// Collects the file names of the files from within the given folder.
        /// Folder files are also processed recursively, assuming they don't
        /// contain recursive links.
        /// </summary>
        public static void CollectFileNamesFromFolder(
            string folderName,
            Strings fileNames)
        {
            ValidationUtils.TextHasContent(folderName, nameof(folderName));
            ValidationUtils.ObjectHasContent(fileNames, nameof(fileNames));

            if (!Directory.Exists(folderName))
            {
                return;
            }

            var dirInfo = new DirectoryInfo(folderName);

            foreach (var subFolder in dirInfo.EnumerateDirectories())
            {
                CollectFileNamesFromFolder(MakeFullName(folderName, subFolder.Name), fileNames);
            }

            foreach (var file in dirInfo.EnumerateFiles())
            {
                fileNames.Add(MakeFullName(folderName, file.Name));
            }
        }

        public static Strings CollectFileNamesFromFolderNoRecursing(string folderName)
        {
            ValidationUtils.TextHasContent(folderName, nameof(folderName));

            var fileNames = new Strings();

            var dirInfo = new DirectoryInfo(folderName);

            foreach (var subFolder in dirInfo.EnumerateDirectories())
            {
                fileNames.Add(MakeFullName(folderName, subFolder.Name));
            }

            foreach (var file in dirInfo.EnumerateFiles())
            {
                fileNames.Add(MakeFullName(folderName, file.Name));
            }

            return fileNames;
        }

        /// <summary>
        /// Gets a value indicating whether the number of files within the given folder or group of folders exceeds a limit.
        /// </summary>
        public static bool FileCountExceeds(string folderName, int countMax, ref int currentCount)
        {
            ValidationUtils.TextHasContent(folderName, nameof(folderName));

            // A limit of zero or below is never exceeded.
            if (countMax <= 0)
            {
                return false;
            }

            var dirInfo = new DirectoryInfo(folderName);

            foreach (var subFolder in dirInfo.EnumerateDirectories())
            {
                // The running count is shared across the recursion and the caller, so several
                // folders add into one total.
                if (FileCountExceeds(MakeFullName(folderName, subFolder.Name), countMax, ref currentCount))
                {
                    return true; // No need to process further.
                }
            }

            foreach (var file in dirInfo.EnumerateFiles())
            {
                // Only files are counted; folders themselves add nothing.
                currentCount++;

                if (currentCount > countMax)
                {
                    return true; // No need to process further.
                }
            }

            return false;
        }

        /// <summary>
        /// Gets a value indicating whether the number of files specified as an array of files and folders, exceeds a limit.
        /// </summary>
        public static bool FileCountExceeds(string[] fileNames, int countMax)
        {
            if (ArrayUtils.NoContent(fileNames) || countMax <= 0)
            {
                return false;
            }

            var currentCount = 0;

            foreach (var fileName in fileNames)
            {
                if (Directory.Exists(fileName))
                {
                    if (FileCountExceeds(fileName, countMax, ref currentCount))
                    {
                        return true;
                    }

                    continue;
                }

                // Any name that is not an existing folder counts as one file, even if it does not
                // exist.
                currentCount++;

                if (currentCount > countMax)
                {
                    return true; // No need to process further.
                }
            }

            return false;
        }

        /// <summary>
        /// Saves the given buffer into the given file, with security measures
        /// to take care of loss of power or of hard disk crashes.
        /// </summary>
        public static void Save(string fileName, byte[] buffer)
        {
            ValidationUtils.TextHasContent(fileName, "fileName");
            ValidationUtils.ArrayHasContent(buffer, "buffer");

            // The new contents go to a temporary file first, so the current file stays whole until
            // the new one is complete.
            var fileNameTemp   = fileName + TempFileExtension;
            var fileNameBackup = fileName + BackupFileExtension;

            CreateFolder(Path.GetDirectoryName(fileNameTemp));

            // Any temporary file left by an earlier interrupted save is removed before writing.
            File.Delete(fileNameTemp);

            File.WriteAllBytes(fileNameTemp, buffer);

            if (File.Exists(fileName))
            {
                File.Delete(fileNameBackup);
                // The current file becomes the backup before the temporary file takes its name, so
                // one complete copy exists at each step.
                File.Move(fileName, fileNameBackup);
            }

            File.Move(fileNameTemp, fileName);
            // The backup is only deleted after the new file is in place.
            File.Delete(fileNameBackup);
        }

        /// <summary>
        /// Gets the temporary file name or the backup file name to read,
        /// if they exist and the original file name is missing.
        /// </summary>
        public static string GetFileNameToRead(string fileName)
        {
            ValidationUtils.TextHasContent(fileName, nameof(fileName));

            if (File.Exists(fileName))
            {
                return fileName;
            }

            var fileNameTemp   = fileName + TempFileExtension;
            // A non-empty temporary file is preferred, as it is left only when a save was
            // interrupted after writing.
            var fileInfoTemp   = File.Exists(fileNameTemp) ? new FileInfo(fileNameTemp) : null;

            if ((fileInfoTemp?.Length ?? 0L) > 0L)
            {
                return fileNameTemp;
            }

            var fileNameBackup = fileName + BackupFileExtension;
            var fileInfoBackup = File.Exists(fileNameBackup) ? new FileInfo(fileNameBackup) : null;

            // Then a non-empty backup; empty leftovers are ignored and the main name is used.
            if ((fileInfoBackup?.Length ?? 0L) > 0L)
            {
                return fileNameBackup;
            }

            return fileName;
        }

        public static byte[] Read(string fileName, bool throwIfMissing)
        {
            // May read a leftover temporary or backup file instead of the given name.
            var fileNameToRead = GetFileNameToRead(fileName);

            if (!File.Exists(fileNameToRead))
            {
                if (throwIfMissing)
                {
                    throw new ValidationException(
                        string.Format("The file \"{0}\" is missing.", fileNameToRead));
                }

                return null;
            }

            return File.ReadAllBytes(fileNameToRead);
        }

        /// <summary>
        /// Reads a piece of the given file contents, starting from the given offset.
        /// </summary>
        public static byte[] Read(string fileName, long offset, int partSize)
        {
            ValidationUtils.TextHasContent(fileName, nameof(fileName));
            // Offset must be zero or more; partSize at least one.
            ValidationUtils.Integer(offset, 0L, long.MaxValue - 1L, nameof(offset));
            ValidationUtils.Integer(partSize, 1, int.MaxValue, nameof(partSize));

            var fileSize = GetFileSize(fileName);

            // An offset at or past the end, or an empty or missing file, throws.
            if (offset >= fileSize || fileSize <= 0L)
            {
                throw new ValidationException(
                    "Can't read beyond the end of the file.",
                    null,
                    null,
                    new ExceptionDetail("File name", fileName));
            }

            // The read is cut to the bytes left. Example: size 100, offset 90, partSize 50 reads
            // 10.
            var readSize = (int)Math.Min(partSize, fileSize - offset);

            var buffer = new byte[readSize];

            using (var fileStream = File.OpenRead(fileName))
            {
                fileStream.Position = offset;

                var readSizeActual = fileStream.Read(buffer, 0, readSize);

                if (readSizeActual != readSize)
                {
                    throw new ValidationException(
                        string.Format("{0} bytes were read instead of {1}, from the file.", readSizeActual, readSize),
                        null,
                        null,
                        new ExceptionDetail("File name", fileName));
                }
            }

            return buffer;
        }

        /// <summary>
        /// Verifies that the given file is readable (i.e. it is not locked by others).
        /// </summary>
        public static void VerifyIsReadable(string fileName)
        {
            ValidationUtils.TextHasContent(fileName, nameof(fileName));

            using (var fileStream = File.OpenRead(fileName))
            {
                // One byte is read so that a lock on the file shows up here as an exception.
                fileStream.ReadByte();
            }
        }
    }
}
