/*
 * Defines a user command with a display name, a category, an optional Alt shortcut letter and
 * command text. Setters validate the allowed characters and raise change notifications for the
 * derived FullDisplayName, DisplayShortcutKey and ShowInMenu. Sorting goes by category first, then
 * by name.
 */
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;


namespace Solrovex.StarkDocuments
{
	public class ShortCommand : NotifyPropertyChanged, IDocument
	{
		/// <summary>
		/// "Search" in category "Web" displays as "Search - Web".
		/// </summary>
		public const string FullDisplayNameTemplate = "{0} - {1}";
		public const string RawParameterPlaceholder = "{Parameter}";
		public const string UrlEscapedParameterPlaceholder = "{UrlEscaped}";
		/// <summary>
		/// A space means no shortcut, matching the "None" entry of DisplayShortCommandShortcutKeys.
		/// </summary>
		public const char NoShortcutKey = ' ';
		public const string ShortcutKeyTemplate = "Alt + {0}";

		#region construction and destruction

		public ShortCommand()
		{
		}

		public ShortCommand( string displayName, string category, char shortcutKey, bool contextWithoutShortcutKey, string command )
		{
			DisplayName = displayName;
			Category = category;
			ShortcutKey = shortcutKey;
			ContextWithoutShortcutKey = contextWithoutShortcutKey;
			Command = command;
		}

		#endregion
		#region attributes

		private string _DisplayName;
		[Serialize]
		public string DisplayName 
		{
			get => _DisplayName;
			set
			{
				// Names may contain only letters, digits, spaces and underscores.
				ValidationUtils.Text( value, -1, -1, TextValidations.Letters | TextValidations.Digits | TextValidations.Space | TextValidations.Underscore, "DisplayName", null, null, true );
				_DisplayName = value;
				OnPropertyChanged( "DisplayName" );
				OnPropertyChanged( "FullDisplayName" );
			}
		}

		public string FullDisplayName => string.Format( FullDisplayNameTemplate, DisplayName, Category );

		private string _Category;
		[Serialize]
		public string Category 
		{
			get => _Category;
			set
			{
				ValidationUtils.Text( value, -1, -1, TextValidations.Letters | TextValidations.Digits | TextValidations.Space | TextValidations.Underscore, "Category", null, null, true );
				_Category = value;
				OnPropertyChanged( "Category" );
				OnPropertyChanged( "FullDisplayName" );
			}
		}

		/// <summary>
		/// A command created with the parameterless constructor starts without a shortcut.
		/// </summary>
		private char _ShortcutKey = NoShortcutKey;
		[Serialize]
		public char ShortcutKey 
		{ 
			get => _ShortcutKey; 
			set
			{
				_ShortcutKey = value;
				OnPropertyChanged( "ShortcutKey" );
				OnPropertyChanged( "DisplayShortcutKey" );
				// ShowInMenu depends on the key, so its bindings are refreshed as well.
				OnPropertyChanged( "ShowInMenu" );
			}
		}

		private bool _ContextWithoutShortcutKey;
		[Serialize]
		public bool ContextWithoutShortcutKey 
		{ 
			get => _ContextWithoutShortcutKey; 
			set
			{
				_ContextWithoutShortcutKey = value;
				OnPropertyChanged( "ContextWithoutShortcutKey" );
				OnPropertyChanged( "ShowInMenu" );
			}
		}

		public string DisplayShortcutKey => GetDisplayShortcutKey( ShortcutKey );

		/// <summary>
		/// A command appears in the menu if it has a shortcut, or if it is flagged to show without
		/// one.
		/// </summary>
		public bool ShowInMenu => ShortcutKey != NoShortcutKey || ContextWithoutShortcutKey;

		private string _Command;
		[Serialize]
		public string Command 
		{ 
			get => _Command; 
			set
			{
				// Braces are allowed so that the parameter placeholders defined above can appear
				// in the command text.
				ValidationUtils.Text( value, -1, -1, TextValidations.Letters | TextValidations.Digits | TextValidations.Space | TextValidations.Underscore | TextValidations.BracesAndParenthesis | TextValidations.Punctuation, "Command", null, null, true );
				_Command = value;
				OnPropertyChanged( "Command" );
			}
		}

		public Tuple SortKey => GetSortKey( DisplayName, Category );

		#endregion
		#region utility methods

		public static string GetDisplayShortcutKey( char shortcutKey )
		{
			// Both the space and the default character '\0' mean no shortcut and give an empty
			// string; 'K' gives "Alt + K".
			if ( shortcutKey == NoShortcutKey || shortcutKey == 0 ) {
				return "";
			}
			return string.Format( ShortcutKeyTemplate, shortcutKey );
		}

		// SORT ON CATEGORY FIRST

		public Tuple GetSortKey( string displayName, string category )
		{
			// The category is placed before the display name so that commands group by category.
			return new Tuple( category, displayName );
		}
		#endregion
	}
}
