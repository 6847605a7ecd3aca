/*
 * Shared constants for the IM backend. They include format templates with {0} placeholders, a log
 * record cap, clock and number formats, a letter display count, feature switches, playlist naming
 * and a default storehouse password value.
 */
using Solrovex.Kernel;

namespace Solrovex.ImBackend {
	public static class ImBackendConsts {

		//Consts...

		public const string AppTitleTemplateWithStorehouseName = "{0} - {1}";

		public const int LogRecordsCountMax       = 500;
		public const string ClockFormat           = "HH.mm";
		public const string LopTimeFormat         = "0.#";
		public const string DeleteVaultConfirmationTemplate = "{0}";
		public const string DeleteAccountConfirmationTemplate = "{0}";
		public const int ShowLetterCount          = 100;
		public const bool LoadTimeConsumingInformationWhenCollectingLetters = false;
		public const bool ShowFullSizedGroupImagePreview      = true;
		public const string DeleteLettersConfirmationTemplate = "{0}";
		/// <summary>
		/// Literal token, braces included, that is meant to stand for a playlist file name inside a
		/// text template.
		/// </summary>
		public const string PlaylistFileNamePlaceholder       = "{PlaylistFileName}";
		public const string PlaylistFolderName                = "Playlists";
		public const string PlaylistFileExtension             = ".m3u8";

		public static readonly string UpdateWithCustomEmoticonsEmoticon = ";Emoticons";

		public const string StorehousePasswordDef = "0123456789";
	}
}
