/*
 * Keeps emoticon descriptors sorted and keyed by symbol with a case-insensitive comparer, so ":D"
 * and ":d" are one key. Adds filters by display category.
 */
using Solrovex.Kernel;

namespace Solrovex.StarkDocuments
{
	public class EmoticonSymbolDescriptors : KernelSortedList<string, EmoticonSymbolDescriptor>
	{
		#region construction and destruction

		public EmoticonSymbolDescriptors()
			: base( StringInsensitiveComparer.Instance )
		{
		}

		#endregion
		#region utility methods

		/// <summary>
		/// The key is the descriptor's symbol, so two descriptors with the same symbol in any
		/// letter case share one key.
		/// </summary>
		public override string GetKey( EmoticonSymbolDescriptor item )
		{
			ValidationUtils.ObjectHasContent( item, "item" );
			return item.Symbol;
		}

		/// <summary>
		/// A null or empty category matches descriptors whose category is also empty. The new list
		/// holds the same descriptor objects, not copies.
		/// </summary>
		public EmoticonSymbolDescriptors CollectByDisplayCategory( string displayCategory )
		{
			var emoticonSymbolDescriptors = new EmoticonSymbolDescriptors();
			foreach ( EmoticonSymbolDescriptor symbolDescriptor in this ) {
				if ( TextUtils.NoContent( symbolDescriptor.DisplayCategory ) && TextUtils.NoContent( displayCategory ) ) {
					emoticonSymbolDescriptors.Add( symbolDescriptor );
				}
				else if ( TextUtils.Equals( symbolDescriptor.DisplayCategory, displayCategory ) ) {
					emoticonSymbolDescriptors.Add( symbolDescriptor );
				}
			}
			return emoticonSymbolDescriptors;
		}


		/// <summary>
		/// AddOnlyNew keeps each category once, in the order first seen, and the hidden category is
		/// left out.
		/// </summary>
		public Strings CollectDisplayCategories( string displayCategoryToHide )
		{
			var displayCategories = new Strings();
			foreach ( EmoticonSymbolDescriptor symbolDescriptor in this ) {
				if ( !TextUtils.Equals( symbolDescriptor.DisplayCategory, displayCategoryToHide ) ) {
					displayCategories.AddOnlyNew( symbolDescriptor.DisplayCategory );
				}
			}
			return displayCategories;
		}
		#endregion
	}
}
