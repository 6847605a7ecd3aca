using Solrovex.Kernel;
using Solrovex.PeerDocuments;

namespace Solrovex.ApplicationBackend
	{
	/// <summary>
	/// Represents a cache of letters to be loaded asynchronously.
	/// </summary>
	public static class LetterAsyncItemsCache
		{
		/// <summary>
		/// Maximum number of objects to be kept in cache.
		/// </summary>
		public const int Limit = 10000;

		private static readonly object CachedItemsLock = new object();
		private static LetterAsyncItems CachedItems = new LetterAsyncItems();

		/// <summary>
		/// Gets the letter async item, or null if it does not exist.
		/// </summary>
		public static LetterAsyncItem Get (Locator letterLocator)
			{
			// Every access goes through the same lock. The returned item is used outside it.
			lock (CachedItemsLock)
				{
				// Returns null for an unknown locator.
				return CachedItems[letterLocator];
				}
			}

		/// <summary>
		/// Adds or updates the letter async item.<br/>
		/// Since such list is limited, only the LetterAsyncItem objects added or updated most recently are remembered.
		/// </summary>
		public static void AddOrUpdateWithLimit (Locator letterLocator, LocalAttachedFiles potentialImagePreviewFiles)
			{
			// A new item is built on every call, so an update also refreshes CreationTime and the
			// entry counts as most recent.
			var item = new LetterAsyncItem(letterLocator, potentialImagePreviewFiles);

			lock (CachedItemsLock)
				{
				// Past Limit (10000) items, the older entries by CreationTime are dropped.
				CachedItems.AddOrUpdateWithLimit(item, Limit);
				}
			}

		/// <summary>
		/// Removes and returns the letter async item, or null if it does not exist.
		/// </summary>
		public static LetterAsyncItem Remove (Locator letterLocator)
			{
			lock (CachedItemsLock)
				{
				// Returns null if the locator was not cached.
				return CachedItems.Remove(letterLocator);
				}
			}

		/// <summary>
		/// Clears all items in the cache.
		/// </summary>
		public static void Clear ()
			{
			lock (CachedItemsLock)
				{
				CachedItems.Clear();
				}
			}
		}
	}
