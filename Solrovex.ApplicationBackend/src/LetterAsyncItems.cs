using System;
using Solrovex.Kernel;
using Solrovex.PeerDocuments;

namespace Solrovex.ApplicationBackend
	{
	/// <summary>
	/// Represents information about a letter to be loaded asynchronously.
	/// </summary>
	public class LetterAsyncItem
		{
		private Locator _LetterLocator;
		private LocalAttachedFiles _PotentialImagePreviewFiles;

		/// <summary>
		/// Set in UTC when the object is built. LetterAsyncItems uses it as the item's age.
		/// </summary>
		private DateTime _CreationTime = DateTime.UtcNow;
		/// <summary>
		/// The moment when the object was created.
		/// </summary>
		public DateTime CreationTime
			{
			get
				{
				return _CreationTime;
				}
			protected set
				{
				_CreationTime = value;
				}
			}

		/// <summary>
		/// The locator of the Letter document.
		/// </summary>
		public Locator LetterLocator
			{
			get
				{
				return _LetterLocator;
				}
			protected set
				{
				// The locator is the dictionary key, so null is rejected.
				ValidationUtils.ObjectHasContent(value, nameof(LetterLocator));
				_LetterLocator = value;
				}
			}

		/// <summary>
		/// The names of the files that could give rise to image previews.
		/// </summary>
		public LocalAttachedFiles PotentialImagePreviewFiles
			{
			get
				{
				return _PotentialImagePreviewFiles;
				}
			set
				{
				_PotentialImagePreviewFiles = value;
				}
			}

		/// <summary>
		/// Leaves LetterLocator null, so a subclass must set it through the protected setter.
		/// </summary>
		protected LetterAsyncItem ()
			{
			// Prevent public use
			}

		public LetterAsyncItem (Locator letterLocator, LocalAttachedFiles potentialImagePreviewFiles)
			{
			LetterLocator = letterLocator;
			PotentialImagePreviewFiles = potentialImagePreviewFiles;
			}
		}

	/// <summary>
	/// Represents a collection of LetterAsyncItem objects ordered by the order of insertion.<br/>
	/// There is a limit on the number of items it stores.
	/// </summary>
	public class LetterAsyncItems : KernelDictionaryWithLimit<Locator, LetterAsyncItem>
		{
		/// <summary>
		/// Keys are matched with LocatorComparer.
		/// </summary>
		public LetterAsyncItems () : base(LocatorComparer.Instance)
			{
			}

		/// <summary>
		/// The age is the creation time, so a replaced item counts as new.
		/// </summary>
		protected override DateTime GetItemAge (LetterAsyncItem item)
			{
			return item.CreationTime;
			}

		public override Locator GetKey (LetterAsyncItem item)
			{
			ValidationUtils.ObjectHasContent(item);
			return item.LetterLocator;
			}
		}
	}
