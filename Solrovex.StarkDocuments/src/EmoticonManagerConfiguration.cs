/*
 * Holds the serialized emoticon descriptors and two display-category names. It merges image files
 * from a custom folder in as descriptors in the "Custom" category. A custom emoticon's symbol is
 * its file name without extension, after placeholder words are replaced by characters that file
 * names cannot hold. UpdateWithCustomEmoticons can be run again: it first drops earlier Custom
 * descriptors and restores the image names that earlier runs swapped into built-in descriptors.
 * Limits cap the descriptors in the Custom category at 100, the valid files examined at 300 and
 * each file at 5,000,000 bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;


namespace Solrovex.StarkDocuments
{
	public class EmoticonManagerConfiguration : IDocument
	{
		#region construction and destruction

		protected EmoticonManagerConfiguration()
		{
			// THIS CONSTRUCTOR SHOULD BE USED ONLY BY DESERIALIZERS USING REFLECTION
		}

		public EmoticonManagerConfiguration( EmoticonSymbolDescriptors symbolDescriptors, string displayCategoryToShowFirst, string sensualDisplayCategory )
		{
			// Each setter rejects an empty list or empty text.
			SymbolDescriptors = symbolDescriptors;
			DisplayCategoryToShowFirst = displayCategoryToShowFirst;
			SensualDisplayCategory = sensualDisplayCategory;
		}

		#endregion
		#region attributes

		private EmoticonSymbolDescriptors _SymbolDescriptors;
		[Serialize]
		public EmoticonSymbolDescriptors SymbolDescriptors
		{
			get => _SymbolDescriptors;
			protected set
			{
				ValidationUtils.ListHasContent( value, "SymbolDescriptors" );
				_SymbolDescriptors = value;
			}
		}

		private string _DisplayCategoryToShowFirst;
		[Serialize]
		public string DisplayCategoryToShowFirst 
		{
			get => _DisplayCategoryToShowFirst;
			protected set
			{
				ValidationUtils.TextHasContent( value, "DisplayCategoryToShowFirst" );
				_DisplayCategoryToShowFirst = value;
			}
		}

		private string _SensualDisplayCategory;
		[Serialize]
		public string SensualDisplayCategory 
		{
			get => _SensualDisplayCategory;
			protected set
			{
				ValidationUtils.TextHasContent( value, "SensualDisplayCategory" );
				_SensualDisplayCategory = value;
			}
		}

		#endregion
		#region load custom emoticons

		public const string CustomDisplayCategory = "Custom";
		/// <summary>
		/// This counts syntactically valid files examined, whether they were added, overrode a
		/// built-in emoticon or were skipped for the Custom limit.
		/// </summary>
		public const int CustomEmoticonsCountMax = 300;
		/// <summary>
		/// This caps the number of new descriptors placed in the Custom category.
		/// </summary>
		public const int EmoticonsWithCustomDisplayCategoryCountMax = 100;
		public const int CustomEmoticonFileSizeMax = 5000000;
		/// <summary>
		/// The file "{Colon}{Close}.png" yields the symbol ":)". Spaces are removed entirely, and
		/// both "{Quote}" and "{Quotes}" produce a double quote.
		/// </summary>
		public static readonly Dictionary<string, string> CustomEmoticonFileTitlePlaceholders = new Dictionary<string, string>
		{
			{ " ", "" },
			{ "{Apostrophe}", "'" },
			{ "{Backslash}", "\\" },
			{ "{Close}", ")" },
			{ "{Colon}", ":" },
			{ "{Greater}", ">" },
			{ "{Open}", "(" },
			{ "{Pipe}", "|" },
			{ "{Question}", "?" },
			{ "{Quote}", "\"" },
			{ "{Quotes}", "\"" },
			{ "{Semicolon}", ";" },
			{ "{Slash}", "/" },
			{ "{Smaller}", "<" },
			{ "{Star}", "*" },
		};

		/// <summary>
		/// GetFileNameWithoutExtension also drops the folder part. Each replacement is then applied
		/// to the whole remaining name.
		/// </summary>
		private static string GetCustomEmoticonSymbol( string fileName )
		{
			string fileNameWithoutExtension = Path.GetFileNameWithoutExtension( fileName );
			foreach ( KeyValuePair<string, string> titlePlaceholderPair in CustomEmoticonFileTitlePlaceholders ) {
				// ReplaceFirst IS NOT NEEDED BECAUSE THERE IS ONLY ONE PLACEHOLDER ADDED PER UNSAFE CHARACTER.
				fileNameWithoutExtension = TextUtils.Replace( fileNameWithoutExtension, titlePlaceholderPair.Key, titlePlaceholderPair.Value );
			}
			return fileNameWithoutExtension;
		}

		private static int CountEmoticonsWithCustomDisplayCategory( EmoticonSymbolDescriptors symbolDescriptors )
		{
			ValidationUtils.ListHasContent( symbolDescriptors, "symbolDescriptors" );
			int count = 0;
			foreach ( EmoticonSymbolDescriptor symbolDescriptor in symbolDescriptors ) {
				if ( TextUtils.Equals( symbolDescriptor.DisplayCategory, CustomDisplayCategory ) ) {
					count++;
				}
			}
			return count;
		}

		/// <summary>
		/// Symbols are gathered first and removed afterwards, so the list is not modified while it
		/// is being enumerated.
		/// </summary>
		private static void RemoveEmoticonsWithCustomDisplayCategory( EmoticonSymbolDescriptors symbolDescriptors )
		{
			ValidationUtils.ListHasContent( symbolDescriptors, "symbolDescriptors" );
			List<string> symbols = new List<string>();
			foreach ( EmoticonSymbolDescriptor symbolDescriptor in symbolDescriptors ) {
				if ( TextUtils.Equals( symbolDescriptor.DisplayCategory, CustomDisplayCategory ) ) {
					symbols.Add( symbolDescriptor.Symbol );
				}
			}
			foreach ( string symbol in symbols ) {
				symbolDescriptors.Remove( symbol ); 
			}
		}

		/// <summary>
		/// This undoes the temporary names that ReplaceFileNames set during an earlier update.
		/// </summary>
		private static void RestoreEmoticonFileNames( EmoticonSymbolDescriptors symbolDescriptors )
		{
			ValidationUtils.ListHasContent( symbolDescriptors, "symbolDescriptors" );
			foreach ( EmoticonSymbolDescriptor symbolDescriptor in symbolDescriptors ) {
				symbolDescriptor.RestoreFileNames();
			}
		}

		/// <summary>
		/// Both arguments must have content. The start and end of the method are logged, the end in
		/// a finally block so it is logged even when loading throws.
		/// </summary>
		public static EmoticonManagerConfiguration Load( byte[] buffer, string customEmoticonsFolderName )
		{
			ValidationUtils.ArrayHasContent( buffer, "buffer" );
			ValidationUtils.TextHasContent( customEmoticonsFolderName, "customEmoticonsFolderName" );

			LogManager log = LogManager.DebugStartMethod( MethodInfo.GetCurrentMethod() );
			try {
				EmoticonManagerConfiguration configuration = SerializationUtils.LoadFromBuffer( buffer, typeof( EmoticonManagerConfiguration ), out _ ) as EmoticonManagerConfiguration;
				var fileNames = new Strings();
				FileUtils.CollectFileNamesFromFolder( customEmoticonsFolderName, fileNames );
				configuration.UpdateWithCustomEmoticons( fileNames );
				return configuration;
			}
			finally {
				LogManager.DebugEndMethod( log );
			}
		}

		/// <summary>
		/// An unusable file returns null instead of throwing: a non-image file, a size of 0 or over
		/// 5,000,000 bytes, or a derived symbol that fails validation.
		/// </summary>
		public static string GetValidCustomEmoticonSymbol( string fileName )
		{
			ValidationUtils.TextHasContent( fileName, "fileName" );
			if ( !FileExtensions.IsImageFile( fileName ) ) {
				return null;
			}
			long fileSize = FileUtils.GetFileSize( fileName );
			if ( fileSize <= 0 || fileSize > CustomEmoticonFileSizeMax ) {
				return null;
			}
			string symbol = GetCustomEmoticonSymbol( fileName );
			// A non-null result from this non-throwing validation means the symbol holds
			// characters other than letters, digits or punctuation.
			if ( ValidationUtils.Text( symbol, -1, -1, TextValidations.Letters | TextValidations.Digits | TextValidations.Punctuation, null, null, null, false ) is not null ) {
				return null;
			}
			return symbol;
		}

		public void UpdateWithCustomEmoticons( Strings fileNames )
		{
			// DELETE ALL THE CUSTOM EMOTICON DESCRIPTORS BEFORE READDING THEM.
			RemoveEmoticonsWithCustomDisplayCategory( SymbolDescriptors );
			// Built-in descriptors get back their own image names before the folder is applied
			// again.
			RestoreEmoticonFileNames( SymbolDescriptors );
			if ( ListUtils.NoContent( fileNames ) ) {
				return; // NO OP
			}

			int syntacticallyValidCounter = 0;
			int currentCount = CountEmoticonsWithCustomDisplayCategory( SymbolDescriptors );

			foreach ( string fileName in fileNames ) {
				string symbol = GetValidCustomEmoticonSymbol( fileName );
				if ( !TextUtils.NoContent( symbol ) ) {
					EmoticonSymbolDescriptor symbolDescriptor = SymbolDescriptors[ symbol ];
					// Symbols are compared case-insensitively. A custom file whose symbol matches
					// an existing descriptor overrides its images until the next update restores
					// them.
					if ( symbolDescriptor is not null ) {
						// ALREADY EXISTS. THIS IS THE CASE IF THE FILE NAME EXTENSION IS CHANGED.
						// REPLACE THE IMAGE FILE NAMES TEMPORARILY.
						symbolDescriptor.ReplaceFileNames( fileName, fileName );
					}
					else {
						// NEW EMOTICON
						currentCount++; // COUNT ONLY THOSE ADDED
						// Beyond 100, new symbols are still counted but not added. With 150 new
						// valid files, the first 100 are added.
						if ( currentCount <= EmoticonsWithCustomDisplayCategoryCountMax ) {
							var newSymbolDescriptor = new EmoticonSymbolDescriptor( symbol, CustomDisplayCategory, EmoticonCommands.None, fileName, fileName );
							SymbolDescriptors.Add( newSymbolDescriptor );
						}
					}
					syntacticallyValidCounter++;
					// After 300 valid files the remaining names are ignored.
					if ( syntacticallyValidCounter >= CustomEmoticonsCountMax ) {
						return;
					}
				}
			}
		}

		#endregion
	}
}
