/*
 * Holds shared constants: progress precision, date, time and time-span format strings, size limits
 * for files, images and text fields, allowed-character sets, and the socket type and protocol
 * pair. Everything is constant or static read-only, so it needs no setup and no call order.
 */
namespace Solrovex.Kernel {
	using System;
	using System.Collections.Generic;
	using System.IO;

	public static class KernelConsts {
		public const int PrecisionProgressMax = 10000;
		/// <summary>
		/// Turns a progress value on the 0..10000 scale into a percentage: 10000 / 100.0 = 100.0,
		/// so a progress of 2500 divided by it gives 25.
		/// </summary>
		public const double PrecisionProgressToPercentageDivisor = PrecisionProgressMax / 100.0;

		/// <summary>
		/// Quoted separators are emitted literally, so the text is the same under every culture;
		/// TimeUiFormat is the same string.
		/// </summary>
		public const string TimeFormat = "yyyy'-'MM'-'dd HH':'mm':'ss";
		public const string TimeCompactFormat = "yyyyMMddHHmmss";
		public const string TimeUiFormat = "yyyy'-'MM'-'dd HH':'mm':'ss";
		public const string DateFormat = "yyyy'-'MM'-'dd";
		public const string DateFormatForDisplay = "yyyy-MM-dd";
		/// <summary>
		/// Single-letter standard specifiers ("d", "D", "t", "T") use the current culture's short
		/// or long date and time patterns, so their output varies by culture.
		/// </summary>
		public const string DateUiShortFormat = "d";
		public const string DateUiLongFormat = "D";
		public const string ClockFormat = "HH':'mm':'ss";
		public const string ClockUiShortFormat = "t";
		public const string ClockUiLongFormat = "T";
		/// <summary>
		/// In custom time-span formats, literal characters must be quoted; the trailing 'f' writes
		/// tenths of a second.
		/// </summary>
		public const string TimeSpanFormat = "d'T'hh':'mm':'ss'.'f";
		public const string TimeSpanUiLongFormat = "d':'hh':'mm':'ss'.'f";
		public const string TimeSpanUiShortFormat = "d':'hh':'mm':'ss";

		/// <summary>
		/// DateTime cannot be a const, so this minimum date is a static read-only field.
		/// </summary>
		public static readonly DateTime DateMin = new DateTime(1900, 1, 1);

		public const int FileBufferSize = 16384;
		/// <summary>
		/// 5 is the digit count of the largest UInt16 (65535), and 10 that of the largest UInt32
		/// (4294967295).
		/// </summary>
		public const int UInt16TextSizeMax = 5;
		public const int UInt32TextSizeMax = 10;

		public const int ImageWidthMax = 20000;
		public const int ImageHeightMax = 20000;
		public const int PeerImageSizeMax = 10000000;
		/// <summary>
		/// Preview sizes are multiples of this reference: a thumbnail is 64 by 192, a full preview
		/// 192 by 576. Each double constant equals its Int twin.
		/// </summary>
		public const int ImageSizeReference = 64;
		public const double ThumbSizedImagePreviewHeight = ImageSizeReference * 1.0;
		public const int ThumbSizedImagePreviewHeightInt = ImageSizeReference;
		public const double ThumbSizedImagePreviewWidth = ImageSizeReference * 3.0;
		public const int ThumbSizedImagePreviewWidthInt = ImageSizeReference * 3;
		public const double FullSizedImagePreviewHeight = ImageSizeReference * 3.0;
		public const int FullSizedImagePreviewHeightInt = ImageSizeReference * 3;
		public const double FullSizedImagePreviewWidth = ImageSizeReference * 9.0;
		public const int FullSizedImagePreviewWidthInt = ImageSizeReference * 9;

		public const int AliasSizeMin = 4;
		public const int AliasSizeMax = 50;
		public const int AlternativePeerAddressSizeMax = 253;
		public const int CodeSizeMax = 50;
		public const int CommandLineSizeMax = 8191;
		public const int EmailAddressSizeMax = 50;
		/// <summary>
		/// Due to smiley protocol specification ("&#92;&#93;" encoding, namely).
		/// </summary>
		public const int EmoticonSymbolSizeMin = 2;
		/// <summary>
		/// Due to smiley protocol specification ("&#92;&#93;" encoding, namely).
		/// </summary>
		public const int EmoticonSymbolSizeMax = 20;
		public const int EntityNameSizeMin = 2;
		public const int EntityNameSizeMax = 50;
		public const int FileNameSizeMax = 259;
		public const int FileTitleSizeMax = 247;
		public const int IpAddressSizeMax = 40;
		public const int LegalContractSizeMax = 100000;
		public const int LongHostLabelSizeMax = 63;
		public const int ShortHostLabelSizeMax = 32;
		public const int MediumNoteSizeMax = 500;
		public const int LongNoteSizeMax = 10000;
		public const int ShortNoteSizeMax = 100;
		public const int TinyNoteSizeMax = 30;

		public const int BinaryPasswordSizeMin = 32;
		public const int PasswordSizeMin = 10;
		public const int PasswordSizeMax = 100;
		/// <summary>
		/// The alias and email-address sets hold the same three characters.
		/// </summary>
		public static readonly HashSet<char> AliasNanValidCharacters = new HashSet<char> {'@', '.', '_' };
		public static readonly HashSet<char> EmailAddressNanValidCharacters = new HashSet<char> { '@', '.', '_' };
		public static readonly HashSet<char> EmoticonSymbolNanValidCharacters = new HashSet<char> { '!', '"', '#', '$', '&', '\'', '(', ')', '*', '+', ',', '/', ':', ';', '<', '=', '>', '?', '@', '|', '[', ']', '%', '\\', '{', '}', '.', '_', '-' };
		/// <summary>
		/// This set has exactly the same characters as EmoticonSymbolNanValidCharacters.
		/// </summary>
		public static readonly HashSet<char> PasswordNanValidCharacters = new HashSet<char> { '!', '"', '#', '$', '&', '\'', '(', ')', '*', '+', ',', '/', ':', ';', '<', '=', '>', '?', '@', '|', '[', ']', '%', '\\', '{', '}', '.', '_', '-' };
		public static readonly HashSet<char> PhoneNumberNanValidCharacters = new HashSet<char> { '+', '.' };
		public const int PhoneNumberSizeMax = 30;
		public const int ShortCommandSizeMax = 1000;
		public const int UpnSizeMax = 150;
		public const int UrlSizeMax = 32766;

		/// <summary>
		/// A stream socket pairs with TCP; changing one of these two without the other gives a
		/// mismatched type and protocol.
		/// </summary>
		public const System.Net.Sockets.SocketType SocketPacketType = System.Net.Sockets.SocketType.Stream;
		public const System.Net.Sockets.ProtocolType SocketProtocolType = System.Net.Sockets.ProtocolType.Tcp;
	}
}
