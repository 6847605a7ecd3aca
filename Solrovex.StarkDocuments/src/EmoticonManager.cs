/*
 * Finds emoticon symbols in a chat message by scanning whitespace-separated tokens from the end of
 * the message backwards. Each token of 1 to 20 characters is looked up in the configuration's
 * case-insensitive descriptor list. GetEmoticonSymbols does the scan. The descriptor, wallpaper
 * and image-name helpers build on it, and the single-result helpers ask for a limit of 1, which
 * gives the last emoticon typed.
 */
using System.Collections.Generic;
using Solrovex.Kernel;

namespace Solrovex.StarkDocuments
{
	public class EmoticonManager
	{
		#region construction and destruction

		/// <summary>
		/// Each EmoticonManager instance holds its own configuration.
		/// </summary>
		private EmoticonManagerConfiguration _Configuration;

		protected EmoticonManager()
		{
			// THIS CONSTRUCTOR SHOULD BE USED ONLY BY DESERIALIZERS USING REFLECTION
		}

		public EmoticonManager( EmoticonManagerConfiguration configuration )
		{
			// The setter rejects a configuration without content.
			Configuration = configuration;
		}

		public EmoticonManager( byte[] configurationData, string customEmoticonsFolderName )
		{
			// Deserializes the configuration from the buffer and merges in the images found in the
			// custom emoticons folder.
			Configuration = EmoticonManagerConfiguration.Load( configurationData, customEmoticonsFolderName );
		}

		#endregion
		#region attributes

		public EmoticonManagerConfiguration Configuration 
		{ 
			get => _Configuration;
			protected set
			{
				ValidationUtils.ObjectHasContent( value, "Configuration" );
				_Configuration = value;
			}
		}

		#endregion
		#region utility methods

		public EmoticonSymbolDescriptor GetEmoticonDescriptorFromSymbol( string emoticonSymbol )
		{
			// A null or empty symbol returns null without consulting the descriptor list.
			if ( TextUtils.NoContent( emoticonSymbol ) ) {
				return null;
			}
			return Configuration.SymbolDescriptors.Find( emoticonSymbol );
		}

		// A message may include many emoticons. If limit is 0 all emoticons found are collected. Last typed emoticons first.
		// Symbols inside the list match the string order in the message.
		public List<string> GetEmoticonSymbols( string message, int limit )
		{
			var list = new List<string>();
			if ( TextUtils.NoContent( message ) ) {
				return list; // EMPTY.
			}

			// THE GREATEST SYMBOL LENGTH IS 20.
			int index = message.Length - 1;
			int counter = 0;
			bool loop = true;
			// Each pass takes the token that ends at index and starts just after the whitespace
			// found before it. With no whitespace left, the token starts at 0 and this becomes the
			// last pass. For "ok :) :D" the passes read ":D", then ":)", then "ok".
			while ( loop && index >= 0 ) {
				int start = TextUtils.LastIndexOfWhitespace( message, index );
				if ( start < 0 ) {
					start = 0;
					loop = false;
				}
				else {
					start++; // FIRST CHARACTER
				}
				int length = index - start + 1; // LENGTH OF SPACE LIMITED TEXT
				// Tokens longer than 20 characters are never looked up, and adjacent whitespace
				// gives length 0, which is skipped.
				if ( length > 0 && length <= 20 ) {
					string candidate = message.Substring( start, length );
					if ( Configuration.SymbolDescriptors.ContainsKey( candidate ) ) {
						list.Add( candidate );
						counter++;
						// A limit of 0 or below collects every match. With a positive limit the
						// scan stops once that many emoticons have been found, starting from the
						// end of the message.
						if ( limit > 0 && counter >= limit ) {
							break;
						}
					}
				}
				// Moving to start - 2 steps over the single whitespace character that separated
				// this token from the previous one.
				index = start - 2;
			}
			// Matches were found from the end, so they are reversed to follow message order. For
			// "ok :) :D" the result is [":)", ":D"].
			if ( list.Count > 1 ) {
				List<string> finalList = new List<string>();
				for ( int i = list.Count - 1; i >= 0; i-- ) {
					finalList.Add( list[ i ] );
				}
				return finalList;
			}
			return list;
		}

		public List<EmoticonSymbolDescriptor> GetEmoticonDescriptors( string message, int limit )
		{
			var list = new List<EmoticonSymbolDescriptor>();
			foreach ( string symbol in GetEmoticonSymbols( message, limit ) ) {
				// The indexer lookup is re-checked for null before adding.
				EmoticonSymbolDescriptor descriptor = Configuration.SymbolDescriptors[ symbol ];
				if ( descriptor is not null ) {
					list.Add( descriptor );
				}
			}
			return list;
		}

		/// <summary>
		/// Because of the limit of 1, this is the last emoticon in the message, or null if there is
		/// none.
		/// </summary>
		public string GetEmoticonSymbol( string message )
		{
			List<string> emoticonSymbols = GetEmoticonSymbols( message, 1 );
			if ( ListUtils.NoContent( emoticonSymbols ) ) {
				return null;
			}
			return emoticonSymbols[ 0 ];
		}

		public EmoticonSymbolDescriptor GetEmoticonDescriptor( string message )
		{
			List<EmoticonSymbolDescriptor> emoticonDescriptors = GetEmoticonDescriptors( message, 1 );
			if ( ListUtils.NoContent( emoticonDescriptors ) ) {
				return null;
			}
			return emoticonDescriptors[ 0 ];
		}

		public bool ContainsSendWallpaperEmoticonSymbol( string message )
		{
			// A limit of 0 makes every emoticon in the message count, not just the last one.
			foreach ( EmoticonSymbolDescriptor emoticonDescriptor in GetEmoticonDescriptors( message, 0 ) ) {
				if ( emoticonDescriptor.EmoticonCommand == EmoticonCommands.Wallpaper ) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the image of the last emoticon in the message, or null when the message has
		/// none.
		/// </summary>
		public string GetEmoticonFullSizedImageFileName( string message )
		{
			EmoticonSymbolDescriptor emoticonDescriptor = GetEmoticonDescriptor( message );
			if ( emoticonDescriptor is null ) {
				return null;
			}
			return emoticonDescriptor.FullSizedImageFileName;
		}

		public string GetEmoticonThumbSizedImageFileName( string message )
		{
			EmoticonSymbolDescriptor emoticonDescriptor = GetEmoticonDescriptor( message );
			if ( emoticonDescriptor is null ) {
				return null;
			}
			return emoticonDescriptor.ThumbSizedImageFileName;
		}

		#endregion
	}
}
