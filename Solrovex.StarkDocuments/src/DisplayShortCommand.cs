/*
 * Provides the choices for a short command's shortcut key: a "None" entry keyed by a space, plus
 * one entry per letter A to Z. Each entry's display text comes from
 * ShortCommand.GetDisplayShortcutKey, and its key and text raise property change notifications.
 */
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;

namespace Solrovex.StarkDocuments
{
	public class DisplayShortCommandShortcutKeys : KernelList<DisplayShortCommandShortcutKey>
	{
		public DisplayShortCommandShortcutKeys()
		{
		}

		/// <summary>
		/// Returns 27 entries. The first uses ' ', which equals ShortCommand.NoShortcutKey, and
		/// gets the explicit text "None" because GetDisplayShortcutKey would return an empty string
		/// for it.
		/// </summary>
		public static DisplayShortCommandShortcutKeys GetInitializedInstance()
		{
			var keys = new DisplayShortCommandShortcutKeys();
			DisplayShortCommandShortcutKey displayShortcutKey = new DisplayShortCommandShortcutKey( ' ', "None" );
			keys.Add( displayShortcutKey );
			for ( char c = 'A'; c <= 'Z'; c++ ) {
				displayShortcutKey = new DisplayShortCommandShortcutKey( c );
				keys.Add( displayShortcutKey );
			}
			return keys;
		}

		/// <summary>
		/// Linear search returning the first entry whose key matches exactly, or null. Only
		/// uppercase letters are present, so 'a' finds nothing.
		/// </summary>
		public DisplayShortCommandShortcutKey FindByShortcutKey( char shortcutKey )
		{
			foreach ( DisplayShortCommandShortcutKey displayShortcutKey in this ) {
				if ( displayShortcutKey.ShortcutKey == shortcutKey ) {
					return displayShortcutKey;
				}
			}
			return null;
		}
	}


	public class DisplayShortCommandShortcutKey : NotifyPropertyChanged, IDocument
	{
		#region construction and destruction

		protected DisplayShortCommandShortcutKey()
		{
			// THIS CONSTRUCTOR SHOULD BE USED ONLY BY DESERIALIZERS USING REFLECTION
		}

		/// <summary>
		/// ShortcutKey is assigned first because DisplayShortcutKey reads it; 'B' gives the display
		/// text "Alt + B".
		/// </summary>
		public DisplayShortCommandShortcutKey( char shortcutKey )
		{
			ShortcutKey = shortcutKey;
			DisplayText = DisplayShortcutKey;
		}

		public DisplayShortCommandShortcutKey( char shortcutKey, string displayText )
		{
			ShortcutKey = shortcutKey;
			DisplayText = displayText;
		}
		#endregion
		#region attributes

		public string DisplayShortcutKey => ShortCommand.GetDisplayShortcutKey( ShortcutKey );

		private char _ShortcutKey;
		[Serialize]
		public char ShortcutKey 
		{
			get => _ShortcutKey;
			protected set
			{
				_ShortcutKey = value;
				OnPropertyChanged( "ShortcutKey" );
				// DisplayShortcutKey is derived from ShortcutKey, so bindings to it are notified
				// as well.
				OnPropertyChanged( "DisplayShortcutKey" );
			}
		}

		private string _DisplayText;
		[Serialize]
		public string DisplayText 
		{ 
			get => _DisplayText; 
			protected set
			{
				_DisplayText = value;
				OnPropertyChanged( "DisplayText" );
			}
		}

		#endregion
	}
}
