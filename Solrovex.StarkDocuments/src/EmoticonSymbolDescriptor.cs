/*
 * Describes one emoticon: its symbol, display category, an optional command and the names of its
 * full-size and thumbnail images. Setting the image names through their properties also records
 * them as backups. ReplaceFileNames changes only the current names, and RestoreFileNames returns
 * to the backups. This pair lets the configuration override images temporarily.
 */
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;


namespace Solrovex.StarkDocuments
{
	public class EmoticonSymbolDescriptor : IDocument
	{
		#region construction and destruction

		protected EmoticonSymbolDescriptor()
		{
			// THIS CONSTRUCTOR SHOULD BE USED ONLY BY DESERIALIZERS USING REFLECTION
		}

		public EmoticonSymbolDescriptor( string symbol, string displayCategory, EmoticonCommands emoticonCommand, string fullSizedImageFileName, string thumbSizedImageFileName )
		{
			Symbol = symbol;
			DisplayCategory = displayCategory;
			EmoticonCommand = emoticonCommand;
			FullSizedImageFileName = fullSizedImageFileName;
			ThumbSizedImageFileName = thumbSizedImageFileName;
		}


		#endregion
		#region attributes

		private string _Symbol;
		[Serialize]
		public string Symbol 
		{
			get => _Symbol;
			protected set
			{
				// Symbols may contain only letters, digits and punctuation.
				ValidationUtils.Text( value, -1, -1, TextValidations.Letters | TextValidations.Digits | TextValidations.Punctuation, "Symbol", null, null, true );
				_Symbol = value;
			}
		}

		private string _DisplayCategory;
		[Serialize]
		public string DisplayCategory 
		{
			get => _DisplayCategory;
			protected set
			{
				ValidationUtils.TextHasContent( value, "DisplayCategory" );
				_DisplayCategory = value;
			}
		}

		private EmoticonCommands _EmoticonCommand;
		[Serialize]
		public EmoticonCommands EmoticonCommand 
		{ 
			get => _EmoticonCommand; 
			protected set 
			{
				_EmoticonCommand = value;
			}
		}

		/// <summary>
		/// True when the emoticon triggers a command, such as the wallpaper command that
		/// EmoticonManager looks for.
		/// </summary>
		public bool HasEmoticonCommand => EmoticonCommand != EmoticonCommands.None;

		private string _FullSizedImageFileName;
		[Serialize]
		public string FullSizedImageFileName 
		{
			get => _FullSizedImageFileName;
			protected set
			{
				ValidationUtils.TextHasContent( value, "FullSizedImageFileName" );
				_FullSizedImageFileName = value;
				// Every assignment through this setter also resets the backup, so only direct
				// field writes count as temporary.
				BackupFullSizedImageFileName = value;
			}
		}

		private string _ThumbSizedImageFileName;
		[Serialize]
		public string ThumbSizedImageFileName 
		{
			get => _ThumbSizedImageFileName;
			protected set
			{
				ValidationUtils.TextHasContent( value, "ThumbSizedImageFileName" );
				_ThumbSizedImageFileName = value;
				BackupThumbSizedImageFileName = value;
			}
		}

		#endregion
		#region utility methods and backups

		/// <summary>
		/// Returns false if either symbol is empty. Surrounding whitespace is trimmed, so " :) "
		/// equals ":)".
		/// </summary>
		public static bool EqualEmoticonSymbols( string emoticonSymbol1, string emoticonSymbol2 )
		{
			if ( TextUtils.NoContent( emoticonSymbol1 ) || TextUtils.NoContent( emoticonSymbol2 ) ) {
				return false;
			}
			return TextUtils.Equals( emoticonSymbol1.Trim(), emoticonSymbol2.Trim() );
		}

		// BACKUPS

		private string BackupFullSizedImageFileName;
		private string BackupThumbSizedImageFileName;

		// TEMPORARY FILE NAME REPLACEMENTS

		public void ReplaceFileNames( string fullSizedImageFileName, string thumbSizedImageFileName )
		{
			ValidationUtils.TextHasContent( fullSizedImageFileName, "fullSizedImageFileName" );
			ValidationUtils.TextHasContent( thumbSizedImageFileName, "thumbSizedImageFileName" );

			// The fields are written directly so that the backups keep the names set through the
			// properties.
			_FullSizedImageFileName = fullSizedImageFileName;
			_ThumbSizedImageFileName = thumbSizedImageFileName;
		}

		public void RestoreFileNames()
		{
			// Without an earlier replacement, this reassigns the same names and changes nothing.
			_FullSizedImageFileName = BackupFullSizedImageFileName;
			_ThumbSizedImageFileName = BackupThumbSizedImageFileName;
		}
		#endregion
	}
}
