/*
 * Supplies the image previews for one letter to a bound control without blocking it. Load answers
 * at once from two caches: a list of the files the preview should cover, and the cached preview
 * group. When the group does not yet hold all of those files, Load starts a background load and
 * meanwhile returns what is cached, or a placeholder. The background load reads the letter from
 * the storehouse, records the file list, fills the image cache, and then refreshes the control's
 * bindings on its dispatcher so the filled cache can be picked up.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Solrovex.ActionProcessor;
using Solrovex.ApplicationDocuments;
using Solrovex.Cloning;
using Solrovex.Controls;
using Solrovex.Storehouse;
using Solrovex.PeerDocuments;
using Solrovex.Kernel;
using Task = System.Threading.Tasks.Task;
using TaskCanceledException = System.Threading.Tasks.TaskCanceledException;

namespace Solrovex.ApplicationBackend
{
    public class LetterGroupImagePreviewLoader
    {
        #region Private fields

        private IStorehouseProvider StorehouseProvider;

        private string RootSaveFolderName;

        /// <summary>
        /// Checked against 1 and 3 and passed as the file count to GetFilesForImagePreview.
        /// </summary>
        private int ShowPreviewsForAttachedImageFilesCount;

        private bool LoadFullSize;

        private LetterSpeckle LetterSpeckle;

        /// <summary>
        /// Its bindings are refreshed on Dispatcher once a background load finishes.
        /// </summary>
        private FrameworkElement BindingControl;

        private Dispatcher Dispatcher;
        
        #endregion

        #region Constructors

        protected LetterGroupImagePreviewLoader()
        {
            
        }

        /// <summary>
        /// Every argument except loadFullSize passes through ValidationUtils before anything is
        /// stored.
        /// </summary>
        public LetterGroupImagePreviewLoader(IStorehouseProvider storehouseProvider,
            string rootSaveFolderName, int showPreviewsForAttachedImageFilesCount, bool loadFullSize,
            LetterSpeckle letterSpeckle, FrameworkElement bindingControl, Dispatcher dispatcher)
        {
            ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
            ValidationUtils.TextHasContent(rootSaveFolderName, nameof(rootSaveFolderName));
            
            ValidationUtils.Integer(showPreviewsForAttachedImageFilesCount, 1, 3, nameof(showPreviewsForAttachedImageFilesCount));
            
            ValidationUtils.ObjectHasContent(letterSpeckle, nameof(letterSpeckle));
            ValidationUtils.ObjectHasContent(bindingControl, nameof(bindingControl));
            ValidationUtils.ObjectHasContent(dispatcher, nameof(dispatcher));

            this.StorehouseProvider = storehouseProvider;
            this.RootSaveFolderName = rootSaveFolderName;
            this.ShowPreviewsForAttachedImageFilesCount = showPreviewsForAttachedImageFilesCount;
            this.LoadFullSize = loadFullSize;
            this.LetterSpeckle = letterSpeckle;
            this.BindingControl = bindingControl;
            this.Dispatcher = dispatcher;
        }
        
        #endregion

        #region Commands

        /// <summary>
        /// Wraps the cache's no-preview image, so callers get a GroupImagePreview rather than null.
        /// </summary>
        private static GroupImagePreview GetNoGroupImagePreview(bool loadFullSize)
        {
            return new GroupImagePreview(ImagePreviewsCache.GetNoPreview(loadFullSize));
        }

        /// <summary>
        /// Loads the display files into the image cache and returns them as a group. Every
        /// potential file is also left with a cache entry.
        /// </summary>
        private static GroupImagePreview CacheGroupImagePreview(LetterSpeckle letterSpeckle, 
            LocalAttachedFiles potentialFilesForImagePreview, LocalAttachedFiles localAttachedFilesForPreviews, bool loadFullSize)
        {
            ValidationUtils.ObjectHasContent(letterSpeckle, nameof(letterSpeckle));

            if (ListUtils.NoContent(potentialFilesForImagePreview))
            {
                return GetNoGroupImagePreview(loadFullSize);
            }
            
            var imageGroupIdentifier = ImagePreviewsCache.GetImageGroupIdentifier(letterSpeckle.StorehouseKey);

            var groupImagePreview = new GroupImagePreview();

            if (ListUtils.HasContent(localAttachedFilesForPreviews))
            {
                try
                {
                    // Automatic clearing stays locked while entries are loaded. The finally block
                    // unlocks it even if a load throws.
                    ImagePreviewsCache.LockAutomaticClear();

                    foreach (var localAttachedFile in localAttachedFilesForPreviews)
                    {
                        var imagePreview = ImagePreviewsCache.GetCachedOrLoad(localAttachedFile.LocalFileName, imageGroupIdentifier, loadFullSize, false);
                        groupImagePreview.Add(imagePreview);
                    }
                }
                finally
                {
                    ImagePreviewsCache.UnlockAutomaticClear();
                }
            }

            try
            {
                ImagePreviewsCache.LockAutomaticClear();

                // A potential file with no cache entry gets a no-preview marker, so each one ends
                // up cached either as a loaded image or as having none.
                foreach (var localAttachedFile in potentialFilesForImagePreview)
                {
                    if (ImagePreviewsCache.GetCached(localAttachedFile.LocalFileName, imageGroupIdentifier, loadFullSize) == null)
                    {
                        ImagePreviewsCache.CacheNoPreview(localAttachedFile.LocalFileName, imageGroupIdentifier, loadFullSize);
                    }
                }
            }
            finally
            {
                ImagePreviewsCache.UnlockAutomaticClear();
            }

            // An empty group becomes the placeholder. This happens when there were no display
            // files, or when none of them added an item.
            if (groupImagePreview.Count <= 0)
            {
                return GetNoGroupImagePreview(loadFullSize);
            }

            return groupImagePreview;
        }

        /// <summary>
        /// Background counterpart of Load(). It repeats the constructor's checks on its arguments
        /// because it runs apart from the instance.
        /// </summary>
        private static void Load(IStorehouseProvider storehouseProvider, string rootSaveFolderName,
            int showPreviewsForAttachedImageFilesCount, bool loadFullSize, LetterSpeckle letterSpeckle, FrameworkElement bindingControl, Dispatcher dispatcher)
        {
            try
            {
                ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
                ValidationUtils.TextHasContent(rootSaveFolderName, nameof(rootSaveFolderName));

                ValidationUtils.Integer(showPreviewsForAttachedImageFilesCount, 1, 3,
                    nameof(showPreviewsForAttachedImageFilesCount));

                ValidationUtils.ObjectHasContent(letterSpeckle, nameof(letterSpeckle));
                ValidationUtils.ObjectHasContent(bindingControl, nameof(bindingControl));
                ValidationUtils.ObjectHasContent(dispatcher, nameof(dispatcher));

                var letter = ApplicationBackendStorehouse.LoadLetter(storehouseProvider, letterSpeckle.StorehouseKey);

                if (letter == null)
                {
                    // A letter that can no longer be loaded ends the task without touching either
                    // cache.
                    return;
                }

                // The file list is requested twice, first with the last flag false and then with
                // it true. The first list is recorded in LetterAsyncItemsCache as the files the
                // preview should cover. The second is the list that gets loaded for display.
                var filesForPreviewsForCache = 
                    AttachedFilesUtils.GetFilesForImagePreview(letter.AttachedFiles, rootSaveFolderName,
                        showPreviewsForAttachedImageFilesCount,
                        letterSpeckle.StorehouseKey, letterSpeckle.CreationTime,
                    letterSpeckle.LocalPeerDirection, false);

                LetterAsyncItemsCache.AddOrUpdateWithLimit(letterSpeckle.StorehouseKey,
                    filesForPreviewsForCache);

                var filesForPreviewsForDisplay =
                    AttachedFilesUtils.GetFilesForImagePreview(letter.AttachedFiles, rootSaveFolderName,
                        showPreviewsForAttachedImageFilesCount,
                        letterSpeckle.StorehouseKey, letterSpeckle.CreationTime,
                        letterSpeckle.LocalPeerDirection, true);

                CacheGroupImagePreview(letterSpeckle, filesForPreviewsForCache, filesForPreviewsForDisplay, loadFullSize);

                // Runs on the UI thread at Background priority, so bound targets re-read their
                // values, which can now come from the filled cache.
                dispatcher.Invoke(() => { bindingControl.UpdateBindingTargets(); }, DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                // Critical exceptions are rethrown. Others are logged and end this background run.
                if (ex.IsCritical())
                {
                    throw ex.PreserveStackTrace();
                }

                LogManager.Add(ex);
            }
        }
        
        /// <summary>
        /// Returns at once with the best preview available now, and starts a background load when
        /// the cache is not complete.
        /// </summary>
        public GroupImagePreview Load()
        {
            if (this.LetterSpeckle.HasImagePreview == false)
            {
                // Null here means the letter has no image preview at all, unlike the placeholder
                // returned at the end.
                return null;
            }

            var cachedLetterAsyncItem = LetterAsyncItemsCache.Get(this.LetterSpeckle.StorehouseKey);

            var foundCache = ImagePreviewsCache.GetCachedGroupImage(
                ImagePreviewsCache.GetImageGroupIdentifier(this.LetterSpeckle.StorehouseKey), true, this.LoadFullSize);

            // Both caches must agree: the file list recorded by an earlier background load, and a
            // cached group holding every file in it. Only then does the call skip background work.
            if (cachedLetterAsyncItem != null 
                && ApplicationBackendUtils.GroupImagePreviewContainsAllFiles(foundCache, cachedLetterAsyncItem.PotentialImagePreviewFiles))
            {
                return foundCache;
            }

            // The background task gets the Deep() results of the provider and the speckle rather
            // than these fields.
            var storehouseProvider = this.StorehouseProvider.Deep();
            var dbLetterSpeckle = this.LetterSpeckle.Deep();

            // The call does not wait for this task. Each call that misses the complete cache
            // starts another run.
            Task.Run(() =>
            {
                try
                {
                    Load(storehouseProvider, 
                        this.RootSaveFolderName,
                        this.ShowPreviewsForAttachedImageFilesCount,
                        this.LoadFullSize,
                        dbLetterSpeckle,
                        this.BindingControl,
                        this.Dispatcher);
                }
                catch (TaskCanceledException)
                {
                }
            });

            // Meanwhile, a partly filled cached group is returned if it has any items. Otherwise
            // the placeholder is returned.
            if (ListUtils.HasContent(foundCache))
            {
                return foundCache;
            }

            return GetNoGroupImagePreview(this.LoadFullSize);
        }
        
        #endregion
    }
}
