/*
 * Keeps process-wide caches of image previews, one store for full-size and one for thumb-size
 * images, all guarded by a single lock. GetCachedOrLoad is the main path: it returns a cached
 * preview if there is one, otherwise decodes the file outside the lock, then under the lock lets
 * MakeRoom empty the stores if needed, re-checks for an entry added meanwhile and stores the
 * result. A file that can't be found is cached with the shared no-preview frames and
 * RefersNoPreview set. Each preview records the groups that fetched it, and RemoveCachedFromGroup
 * drops previews once no group is left. LockAutomaticClear and UnlockAutomaticClear bracket work
 * during which MakeRoom must not empty the stores.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Controls
{
    public static class ImagePreviewsCache
    {
        public const int CleanUpMemoryThreshold = 1073741824; // 1 GB.

        private static readonly object CachedPreviewsLock = new object ();
        private static ImagePreviews FullSizedCachedPreviews = new ImagePreviews ();
        private static ImagePreviews ThumbSizedCachedPreviews = new ImagePreviews ();

        /// <summary>
        /// Counts LockAutomaticClear calls not yet matched by UnlockAutomaticClear; MakeRoom does
        /// nothing while it is above zero.
        /// </summary>
        private static int AutomaticClearLockIndex = 0; // A negative value should never occur.

        /// <summary>
        /// Runs only from GetCachedOrLoad, inside the lock that method already holds; Monitor locks
        /// are reentrant, so this nested lock does not block.
        /// </summary>
        private static void MakeRoom ()
        {
            lock (CachedPreviewsLock)
            {
                // Nothing to do if a concurrent process already is making room.
                if (AutomaticClearLockIndex > 0)
                {
                    return;
                }
                // Don't worry the GC at this time if the process is not consuming much memory. E.g., it is possible to have many
                // small image previews, so that obtaining the previews takes longer than loading the images.
                if (Process.GetCurrentProcess ().PrivateMemorySize64 <= CleanUpMemoryThreshold)
                {
                    return;
                }
                // Clear the cache and execute the garbage collector.
                Clear ();
                // Forced generation-2 collection with blocking set to false, so the runtime may
                // run it in the background instead of pausing here.
                GC.Collect (2, GCCollectionMode.Forced, false);
            }
        }

        /// <summary>
        /// Both target sizes must be at least 1. The name is parsed as an absolute URI, so a
        /// relative path makes the Uri constructor throw.
        /// </summary>
        private static ObjectAnimationUsingKeyFrames Load (string fileName, int targetWidth, int targetHeight)
        {
            ValidationUtils.TextHasContent (fileName, nameof (fileName));
            ValidationUtils.Integer (targetWidth, 1, Int32.MaxValue, nameof (targetWidth));
            ValidationUtils.Integer (targetHeight, 1, Int32.MaxValue, nameof (targetHeight));

            Uri fileUri = new Uri (fileName);
            // Only file URIs are checked on disk; a pack URI such as the no-preview resources goes
            // straight to the loader. A missing file gives null, which GetCachedOrLoad turns into
            // a no-preview entry or, with throwIfMissing, an exception.
            if (fileUri.IsFile && !(new FileInfo (fileName)).Exists)
            {
                return null;
            }
            return GraphicUtils.LoadAndResizeMultiFrameImage (fileName, targetWidth, targetHeight, false);
        }

        /// <summary>
        /// Full size targets 576 x 192 and thumb size 192 x 64, both a 3:1 box; the finally block
        /// logs the end even when loading throws.
        /// </summary>
        private static ObjectAnimationUsingKeyFrames Load (string fileName, bool loadFullSize)
        {
            LogManager logger = LogManager.DebugStartMethod (MethodBase.GetCurrentMethod ());
            try
            {
                if (loadFullSize)
                {
                    return Load (fileName, 576, 192);
                }
                else
                {
                    return Load (fileName, 192, 64);
                }
            }
            finally
            {
                LogManager.DebugEndMethod (logger);
            }
        }

        public static void LockAutomaticClear ()
        {
            lock (CachedPreviewsLock)
            {
                // checked makes a run of unmatched calls past Int32.MaxValue throw
                // OverflowException instead of wrapping to a negative count.
                AutomaticClearLockIndex = checked (AutomaticClearLockIndex + 1);
            }
        }

        public static void UnlockAutomaticClear ()
        {
            lock (CachedPreviewsLock)
            {
                // Surplus unlock calls are ignored, so the count never goes below zero.
                if (AutomaticClearLockIndex > 0)
                {
                    AutomaticClearLockIndex = checked (AutomaticClearLockIndex - 1);
                }
            }
        }

        public static void Clear ()
        {
            lock (CachedPreviewsLock)
            {
                FullSizedCachedPreviews.Clear ();
                ThumbSizedCachedPreviews.Clear ();
            }
        }

        /// <summary>
        /// The Locator overload of RemoveCachedFromGroup forms its key here, so previews cached for
        /// a locator must use this same text as their group identifier.
        /// </summary>
        public static string GetImageGroupIdentifier (Locator locator)
        {
            ValidationUtils.ObjectHasContent (locator, nameof (locator));
            return TextUtils.ArrayToText16 (locator.Value);
        }

        /// <summary>
        /// Callers hold CachedPreviewsLock. Names to drop are gathered first and removed after the
        /// loop, because removing entries inside the foreach would change the store while it is
        /// enumerated. The result is true when any considered preview belonged to the group, even
        /// if it stays cached for other groups.
        /// </summary>
        private static bool RemoveCachedFromGroup (string groupIdentifier, bool onlyNoPreviews, ImagePreviews cachedPreviews)
        {
            ValidationUtils.TextHasContent (groupIdentifier, nameof (groupIdentifier));
            ValidationUtils.ObjectHasContent (cachedPreviews, nameof (cachedPreviews));

            bool result = false;

            List<String> cachedPreviewsToRemove = new List<String> ();
            foreach (ImagePreview imagePreview in cachedPreviews)
            {
                // With onlyNoPreviews false every preview is considered; with it true, only
                // previews showing the no-preview frames.
                if (!onlyNoPreviews || imagePreview.RefersNoPreview)
                {
                    if (imagePreview.GroupIdentifiers.ContainsKey (groupIdentifier))
                    {
                        imagePreview.GroupIdentifiers.Remove (groupIdentifier);
                        if (imagePreview.GroupIdentifiers.Count <= 0)
                        {
                            cachedPreviewsToRemove.Add (imagePreview.FileName);
                        }
                        result = true;
                    }
                }
            }
            foreach (String cachedPreviewsToRemoveItem in cachedPreviewsToRemove)
            {
                cachedPreviews.Remove (cachedPreviewsToRemoveItem);
            }

            return result;
        }

        /// <summary>
        /// Returns null when the file is not in the chosen store; on a hit it also records the
        /// group, so the preview survives removal of other groups.
        /// </summary>
        public static ImagePreview GetCached (string fileName, string groupIdentifier, bool loadFullSize)
        {
            ValidationUtils.ObjectHasContent (fileName, nameof (fileName));
            ValidationUtils.ObjectHasContent (groupIdentifier, nameof (groupIdentifier));

            ImagePreviews cachedPreviews = loadFullSize ? FullSizedCachedPreviews : ThumbSizedCachedPreviews;
            lock (CachedPreviewsLock)
            {
                ImagePreview imagePreview = cachedPreviews[fileName];
                if (imagePreview != null)
                {
                    imagePreview.GroupIdentifiers.Add (groupIdentifier, true);
                    return imagePreview;
                }
            }
            return null;
        }

        /// <summary>
        /// The result is a new list filled under the lock, so later cache changes don't alter which
        /// previews it holds, though the previews themselves are shared with the cache.
        /// </summary>
        public static GroupImagePreview GetCachedGroupImage (string groupIdentifier, bool includeRefersNoPreviews, bool loadFullSize)
        {
            ValidationUtils.ObjectHasContent (groupIdentifier, nameof (groupIdentifier));

            ImagePreviews cachedPreviews = loadFullSize ? FullSizedCachedPreviews : ThumbSizedCachedPreviews;

            GroupImagePreview result = new GroupImagePreview ();
            lock (CachedPreviewsLock)
            {
                foreach (ImagePreview imagePreview in cachedPreviews)
                {
                    if (imagePreview != null && imagePreview.GroupIdentifiers.ContainsKey (groupIdentifier))
                    {
                        // Previews showing the no-preview frames are left out unless
                        // includeRefersNoPreviews is true.
                        if (!imagePreview.RefersNoPreview || includeRefersNoPreviews)
                        {
                            result.Add (imagePreview);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The resource URI serves as both file name and group, and throwIfMissing makes a missing
        /// resource throw FileNotFoundException instead of falling back to a no-preview entry built
        /// from itself. The first call loads it; later calls hit the cache.
        /// </summary>
        public static ImagePreview GetNoPreview (bool loadFullSize)
        {
            string noPreviewImageFileName = loadFullSize ? "pack://application:,,,/Solrovex.Resources;component/Images/FullSized/NoPreview.png" :
                "pack://application:,,,/Solrovex.Resources;component/Images/ThumbSized/NoPreview.png";
            return GetCachedOrLoad (noPreviewImageFileName, noPreviewImageFileName, loadFullSize, true);
        }

        public static void CacheNoPreview (string fileName, string groupIdentifier, bool loadFullSize)
        {
            // The check and the add share one lock hold, so no other thread can insert this file
            // between them; if it is already cached, GetCached just adds the group.
            lock (CachedPreviewsLock)
            {
                if (GetCached (fileName, groupIdentifier, loadFullSize) != null)
                {
                    return;
                }
                ImagePreviews cachedPreviews = loadFullSize ? FullSizedCachedPreviews : ThumbSizedCachedPreviews;
                ObjectAnimationUsingKeyFrames image = GetNoPreview (loadFullSize).Image;
                ImagePreview noPreview = new ImagePreview (fileName, groupIdentifier, image, true);
                cachedPreviews.Add (noPreview, true);
            }
        }

        public static ImagePreview GetCachedOrLoad (string fileName, string groupIdentifier, bool loadFullSize, bool throwIfMissing = false)
        {
            ImagePreview result = GetCached (fileName, groupIdentifier, loadFullSize);
            if (result != null)
            {
                return result;
            }

            // Decoding happens outside the lock so other threads can use the cache meanwhile; two
            // threads may therefore load the same file at once.
            ObjectAnimationUsingKeyFrames image = Load (fileName, loadFullSize);
            if (image is null && throwIfMissing)
            {
                throw new FileNotFoundException (String.Format ("The file \"{0}\" was not found", fileName));
            }

            lock (CachedPreviewsLock)
            {
                // It could happen that the cache was cleared concurrently to the loading. In such a case, instead of loading
                // the same item, the item is added to the cache even if memory is being partially freed.
                MakeRoom ();
                ImagePreviews cachedPreviews = loadFullSize ? FullSizedCachedPreviews : ThumbSizedCachedPreviews;
                // Re-checks because another thread may have cached this file during the load; that
                // entry is kept and this thread's image is dropped.
                result = cachedPreviews[fileName];
                if (result != null)
                {
                    result.GroupIdentifiers.Add (groupIdentifier, true);
                }
                else
                {
                    // A null image, which Load returns for a missing file, is cached as a
                    // no-preview entry so later calls find it without trying the disk again.
                    result = (image != null ? new ImagePreview (fileName, groupIdentifier, image, false) :
                        new ImagePreview (fileName, groupIdentifier, GetNoPreview (loadFullSize).Image, true));
                    cachedPreviews.Add (result, true);
                }
            }

            return result;
        }

        public static BitmapSource GetCachedOrLoadFirstFrame (string fileName, string groupIdentifier, bool loadFullSize)
        {
            ImagePreview imagePreview = GetCachedOrLoad (fileName, groupIdentifier, loadFullSize);
            if (imagePreview is null)
            {
                return null;
            }
            ObjectAnimationUsingKeyFrames image = imagePreview.Image;
            // Null when the animation has no key frames, and also when the first frame's value is
            // not a BitmapSource.
            if (image is null || image.KeyFrames.Count <= 0)
            {
                return null;
            }
            return image.KeyFrames[0].Value as BitmapSource;
        }

        public static BitmapSource GetCachedOrLoadFirstFrame (string fileName, bool loadFullSize = true)
        {
            // With no group given, the file name is used as its own group. Full size fits a 192 x 192
            // peer photo, which is what callers without a size load.
            return GetCachedOrLoadFirstFrame (fileName, fileName, loadFullSize);
        }

        /// <summary>
        /// True only when an entry was removed; groups are ignored, so the preview goes whichever
        /// groups still use it.
        /// </summary>
        public static bool RemoveCached (string fileName, bool removeFullSize)
        {
            ValidationUtils.ObjectHasContent (fileName, nameof (fileName));

            ImagePreviews cachedPreviews = removeFullSize ? FullSizedCachedPreviews : ThumbSizedCachedPreviews;
            lock (CachedPreviewsLock)
            {
                return cachedPreviews.Remove (fileName) != null;
            }
        }

        public static void RemoveCached (Strings fileNames, bool thumb)
        {
            ValidationUtils.ObjectHasContent (fileNames, nameof (fileNames));

            // The flag reads the other way from the overload above: true selects the thumb store
            // here.
            ImagePreviews cachedPreviews = thumb ? ThumbSizedCachedPreviews : FullSizedCachedPreviews;
            lock (CachedPreviewsLock)
            {
                foreach (string fileName in fileNames)
                {
                    cachedPreviews.Remove (fileName);
                }
            }
        }

        public static bool RemoveCachedFromGroup (string groupIdentifier, bool onlyNoPreviews)
        {
            ValidationUtils.ObjectHasContent (groupIdentifier, nameof (groupIdentifier));

            bool resultFullSized = false;
            bool resultThumbSized = false;
            lock (CachedPreviewsLock)
            {
                // Both stores are updated under one lock hold, so no reader sees the group removed
                // from one store but not yet from the other.
                resultFullSized = RemoveCachedFromGroup (groupIdentifier, onlyNoPreviews, FullSizedCachedPreviews);
                resultThumbSized = RemoveCachedFromGroup (groupIdentifier, onlyNoPreviews, ThumbSizedCachedPreviews);
            }

            return resultFullSized | resultThumbSized ;
        }

        public static bool RemoveCachedFromGroup (Locator groupIdentifier, bool onlyNoPreviews = false)
        {
            ValidationUtils.ObjectHasContent (groupIdentifier, nameof (groupIdentifier));
            return RemoveCachedFromGroup (GetImageGroupIdentifier (groupIdentifier), onlyNoPreviews);
        }
    }
}
