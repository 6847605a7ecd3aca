/*
 * Builds and applies a desktop wallpaper from a letter's attachments. GetTextToWriteOnImage cleans
 * a message summary into a caption. Set finds the first previewable attachment, renders it resized
 * to the primary screen with that caption into a temporary JPEG file, and hands the file to
 * SystemWallpaperUtils.
 */
using System.IO;
using System;
using System.Windows;
using Solrovex.ActionProcessor;
using Solrovex.Controls;
using Solrovex.Kernel;
using Solrovex.PeerDocuments;

namespace Solrovex.ApplicationBackend
{
    public static class ApplicationWallpaperUtils
    {
        #region Public constants

        public const double FillScalingModeCoverageMin = 0.8;

        /// <summary>
        /// Quality passed to SaveResizedImage for the .jpg file named by WallpaperFileTitle.
        /// </summary>
        public const int WallpaperQuality = 90;

        public const string WallpaperFileTitle = "Wallpaper.jpg";

        #endregion

        #region Commands

        /// <summary>
        /// Strips the emoticon and the attachment file names out of the summary. For example, "Look
        /// photo.jpg :)" with emoticon ":)" and attachment "docs/photo.jpg" becomes "Look photo.jpg
        /// ", then "Look  ", then "Look ", and trims to "Look". An empty summary comes back
        /// unchanged.
        /// </summary>
        public static string GetTextToWriteOnImage(string letterMessageSummary, string emoticonSymbol, AttachedFiles attachedFiles)
        {
            if (TextUtils.NoContent(letterMessageSummary))
            {
                return letterMessageSummary;
            }

            var textToWriteOnImage = letterMessageSummary;

            if (TextUtils.HasContent(emoticonSymbol))
            {
                textToWriteOnImage = TextUtils.Replace(textToWriteOnImage, emoticonSymbol, "");
            }

            // With no attachments the text returns here, without the space collapsing and trimming
            // below.
            if (ListUtils.NoContent(attachedFiles))
            {
                return textToWriteOnImage;
            }

            foreach (AttachedFile attachedFile in attachedFiles)
            {
                // Only the bare file name is removed, because the relative path's folders are not
                // expected to appear in the summary text.
                var fileNameOnly = Path.GetFileName(attachedFile.RelativeFileName);
                textToWriteOnImage = TextUtils.Replace(textToWriteOnImage, fileNameOnly, "");
            }

            // Each removal can leave two spaces side by side. A single pass turns every such pair
            // into one space.
            textToWriteOnImage = textToWriteOnImage.Replace("  ", " ");

            return textToWriteOnImage.Trim();
        }

        public static bool Set(AttachedFiles attachedFiles, string rootSaveFolderName,
            Locator accessGranterLocator, DateTime accessGranterCreationTime,
            LocalPeerDirections localPeerDirection, string textToWriteOnImage, TextOnImageConfiguration textOnImageConfiguration)
        {
            // Asks for just one preview file, with the last flag true, and takes its name. If
            // there is none, the wallpaper is not touched and the result is false.
            var firstFileNameForPreview =
                LocalAttachedFiles.GetFirstFileName(AttachedFilesUtils.GetFilesForImagePreview(attachedFiles, rootSaveFolderName,
                1, accessGranterLocator, accessGranterCreationTime, localPeerDirection, true));

            if (TextUtils.NoContent(firstFileNameForPreview))
            {
                return false;
            }

            var wallpaperFileName = AssemblyUtils.GetApplicationTempFileName(null, WallpaperFileTitle);

            // Inside checked, a double-to-int cast that falls outside int range throws
            // OverflowException instead of producing an arbitrary value. The sizes come from
            // SystemParameters in WPF device-independent units.
            checked
            {
                var width = (int)SystemParameters.PrimaryScreenWidth;
                var height = (int)SystemParameters.PrimaryScreenHeight;

                GraphicUtils.SaveResizedImage(firstFileNameForPreview, 
                    width, height,
                    FillScalingModeCoverageMin,
                    WallpaperQuality,
                    textToWriteOnImage, textOnImageConfiguration, SystemParameters.WorkArea, wallpaperFileName);
            }

            // The image file is fully written by SaveResizedImage before the system wallpaper is
            // pointed at it.
            SystemWallpaperUtils.Set(wallpaperFileName);

            return true;
        }

        #endregion
    }
}
