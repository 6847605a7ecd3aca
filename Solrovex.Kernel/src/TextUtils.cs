using System;
using System.Globalization;
using System.Security;
using System.Text;

namespace Solrovex.Kernel;

/// <summary>
/// Operations on text.
/// </summary>
public static class TextUtils
{
   //==================================================================================================
   // Fields

   /// <summary>
   /// The list of secure URL prefixes recognized by <see cref="ExtractUrl"/>.
   /// </summary>
   public static readonly string[] RecognizedSecureUrlPrefixes = new string[]
      {
      "accounts.google",
      "drive.google",
      "facebook",
      "google",
      "login.yahoo",
      "mail.google",
      "mail.yahoo",
      "maps.google",
      "news.google",
      "play.google",
      "plus.google",
      "twitter",
      "youtube"
      };

   /// <summary>
   /// The number of bits in a byte.
   /// </summary>
   private const int ByteSizeInBits = 8;

   /// <summary>
   /// The number of bits encoded by a radix-32 digit.
   /// </summary>
   private const int Radix32Exponent = 5;

   //==================================================================================================
   // Properties

   /// <summary>
   /// The number of digits in a mote of a number for <see cref="NumberToMoteText(long)"/>.
   /// </summary>
   public const int NumberMoteSize = 3;

   /// <summary>
   /// The separator for a number mote from <see cref="NumberToMoteText(long)"/>.
   /// </summary>
   public const string NumberMoteSeparator = "'";

   /// <summary>
   /// The default number of characters of a mote for <see cref="Mote"/>.
   /// </summary>
   public const int MoteSize = 3;

   /// <summary>
   /// The default separator for a mote in <see cref="Mote"/>.
   /// </summary>
   public const string MoteSeparator = " ";

   /// <summary>
   /// The default number of digits for a mote in <see cref="ArrayToMoteText16"/> and <see cref="ArrayToMoteText32"/>.
   /// </summary>
   public const int BufferMoteSize = 4;

   /// <summary>
   /// The default separator for a mote in <see cref="ArrayToMoteText16"/> and <see cref="ArrayToMoteText32"/>.
   /// </summary>
   public const string BufferMoteSeparator = " ";

   /// <summary>
   /// The 16 radix digits. Used within <see cref="ArrayToText16"/> and <see cref="Digit16ToInt"/>.
   /// </summary>
   public const string TextRadix16Chars = "0123456789abcdef";

   /// <summary>
   /// The 32 radix digits. Used within <see cref="ArrayToText32"/> and <see cref="Text32ToArray"/>.
   /// </summary>
   public const string TextRadix32Chars = "0123456789abcdefghjklmnprstuvxyz";
   //==================================================================================================
   // Methods

   /// <summary>
   /// Returns an URL with a added scheme when it lacks one.
   /// </summary>
   /// <param name="url">
   /// The URL whose prefix must be set if it lacks one.
   /// </param>
   private static string PrefixUrl(string url)
   {
      ValidationUtils.TextHasContent(url);

      string[] potentialPrefixes = { "https://", "http://", "www." };
      if (TextStartsWithList(url, potentialPrefixes))
         return url;

      string securePrefix = TextStartsWithList(url, RecognizedSecureUrlPrefixes) ? "https://" : "http://";

      return securePrefix + url;
   }

   //==================================================================================================
   // Methods - Text tests

   /// <summary>
   /// Determines whether the specified text is neither null nor empty.
   /// </summary>
   public static bool HasContent(this string text) => text != null && (text.Length > 0);

   /// <summary>
   /// Determines whether the specified text either null or empty.
   /// </summary>
   public static bool NoContent(this string text) => text == null || text.Length <= 0;

   /// <summary>
   /// Formats the text with the arguments, as <see cref="string.Format(string, object[])"/> does.
   /// </summary>
   public static string FormatText(this string format, params object[] args) => string.Format(format, args);

   /// <summary>
   /// Determines whether the specified texts are equal. Not case sensitive.
   /// Return false when not equal.
   /// </summary>
   public static bool Equals(string text1, string text2)
   {
      if (text1 == null && text2 == null)
         return true;

      if (text1 == null || text2 == null)
         return false;

      // Different lengths return early without a comparison. Ordinal ignore-case never equates
      // strings of different lengths, so the shortcut does not change the result.
      if (text1.Length != text2.Length)
         return false;

      return string.Compare(text1, text2, StringComparison.OrdinalIgnoreCase) == 0;
   }

   /// <summary>
   /// Determines whether the specified text contains another text. Not case sensitive.
   /// </summary>
   /// <param name="text">
   /// The text to work with.
   /// </param>
   /// <param name="textToFind">
   /// The text to find.
   /// </param>
   /// <returns>
   /// True when <paramref name="textToFind"/> is found.
   /// </returns>
   public static bool Contains(string text, string textToFind)
   {
      // An empty text contains only an empty search text. A null or empty search text is found in
      // any non-empty text.
      if (NoContent(text))
         return NoContent(textToFind);

      if (NoContent(textToFind))
         return true;

      return text.IndexOf(textToFind, StringComparison.OrdinalIgnoreCase) >= 0;
   }

   /// <summary>
   /// Count the number of times a character is found within a text.
   /// </summary>
   public static int GetCharacterCount(string text, char characterToCount)
   {
      if (NoContent(text))
         return 0;

      int result = 0;
      int size = text.Length;
      for (int pos = 0; pos < size; pos++) {
         if (text[pos] == characterToCount)
            result++;
         }

      return result;
   }

   //==================================================================================================
   // Methods - search in text

   /// <summary>
   /// Replace all occurences of a text within another text with a third text. Not case sensitive.
   /// </summary>
   /// <param name="text">
   /// The text to replace in.
   /// </param>
   /// <param name="replaceableText">
   /// The text to replace.
   /// </param>
   /// <param name="replacingText">
   /// The text to replace with.
   /// </param>
   public static string Replace(string text, string replaceableText, string replacingText)
   {
      // An empty replaceable text would make IndexOf match at every position and never move
      // forward, so the text is returned unchanged.
      if (TextUtils.NoContent(text) || TextUtils.NoContent(replaceableText))
         return text;

      var pos1 = 0;
      var pos2 = text.IndexOf(replaceableText, pos1, StringComparison.OrdinalIgnoreCase);
      if (pos2 < 0)
         return text;

      // Remove the replaceable text
      StringBuilder sb = new StringBuilder();
      var hasReplacingText = HasContent(replacingText);
      while (pos2 >= 0) {
         // Add the caracters before the replaceable text and remove it
         sb.Append(text.Substring(pos1, pos2 - pos1));

         // Add the replacing text
         if (hasReplacingText)
            sb.Append(replacingText);

         // Skip the replaceable text
         pos2 = pos2 + replaceableText.Length;
         // The search resumes after the replaced span, so a replacement that contains the
         // replaceable text is never replaced again. For example, replacing "a" with "aa" in "aa"
         // gives "aaaa".
         pos1 = pos2;

         // Continue to search the replaceable text
         pos2 = text.IndexOf(replaceableText, pos2, StringComparison.OrdinalIgnoreCase);
         }

      // Add the remaining text
      sb.Append(text.Substring(pos1));

      return sb.ToString();
   }

   /// <summary>
   /// Find the first whitespace character in a text.
   /// </summary>
   /// <param name="text">
   /// The text to work with.
   /// </param>
   /// <param name="startPos">
   /// The position within <paramref name="text"/> at which to start the search.
   /// </param>
   /// <returns>
   /// The position within <paramref name="text"/> of the first whitespace character found. -1 when not found.
   /// </returns>
   public static int IndexOfWhitespace(string text, int startPos)
   {
      if (TextUtils.NoContent(text))
         return -1;

      // A negative start is clamped to 0. A start at or beyond the length skips the loop and
      // returns -1.
      if (startPos < 0)
         startPos = 0;

      int size = text.Length;
      for (int pos = startPos; pos < size; pos++) {
         if (char.IsWhiteSpace(text[pos]))
            return pos;
         }

      // Not found
      return -1;
   }

   /// <summary>
   /// Find the first non-whitespace character in a text.
   /// </summary>
   /// <param name="text">
   /// The text to work with.
   /// </param>
   /// <param name="startPos">
   /// The position within <paramref name="text"/> at which to start the search.
   /// </param>
   /// <returns>
   /// The position within <paramref name="text"/> of the first non-whitespace character found. -1 when not found.
   /// </returns>
   public static int IndexOfNonWhitespace(string text, int startPos)
   {
      if (TextUtils.NoContent(text))
         return -1;

      // A negative start is clamped to 0. A start at or beyond the length skips the loop and
      // returns -1.
      if (startPos < 0)
         startPos = 0;

      int size = text.Length;
      for (int pos = startPos; pos < size; pos++) {
         if (!char.IsWhiteSpace(text[pos]))
            return pos;
         }

      // Not found
      return -1;
   }

   /// <summary>
   /// Find the last whitespace character in a text.
   /// </summary>
   /// <param name="text">
   /// The text to work with.
   /// </param>
   /// <param name="startPos">
   /// The position within <paramref name="text"/> at which to start the search.
   /// </param>
   /// <returns>
   /// The position within <paramref name="text"/> of the last whitespace character found. -1 when not found.
   /// </returns>
   public static int LastIndexOfWhitespace(string text, int startPos)
   {
      if (TextUtils.NoContent(text))
         return -1;

      int size = text.Length;
      // A start beyond the end is clamped to the last character. A negative start skips the loop
      // and returns -1.
      if (startPos >= size)
         startPos = size - 1;

      for (int pos = startPos; pos >= 0; pos--) {
         if (char.IsWhiteSpace(text[pos]))
            return pos;
         }

      // Not found
      return -1;
   }

   //==================================================================================================
   // Methods - Filter out

   /// <summary>
   /// Delete all whitespaces in a text.
   /// </summary>
   /// <param name="text">
   /// The text to work with.
   /// </param>
   public static string DeleteWhitespaces(string text)
   {
      if (TextUtils.NoContent(text))
         return text;

      StringBuilder sb = new StringBuilder();
      for (int i = 0; i < text.Length; i++) {
         char ch = text[i];
         if (!char.IsWhiteSpace(ch))
            sb.Append(ch);
         }

      return sb.ToString();
   }

   /// <summary>
   /// Replace altogether multiple consecutive CR/LF with a single <see cref="Environment.NewLine"/>.
   /// </summary>
   /// <param name="text">
   /// The text to work with.
   /// </param>
   public static string ReduceMultipleConsecutiveLineBreaks(string text)
   {
      if (TextUtils.NoContent(text))
         return text;

      string newline = Environment.NewLine;
      StringBuilder sb = new StringBuilder();
      int size = text.Length;
      bool foundLineBreaks = false;
      for (int i = 0; i < size; i++) {
         char ch = text[i];
         // Any run of CR and LF characters, including "\n\n\r\n", becomes a single
         // Environment.NewLine. A break at the very start or end of the text is kept.
         if (ch == '\r' || ch == '\n') {
            if (!foundLineBreaks) {
               foundLineBreaks = true;

               // Replace multiple consecutive CR and LF with a single platform-specific newline
               sb.Append(newline);
               }
            }
         else {
            foundLineBreaks = false;
            sb.Append(ch);
            }
         }

      return sb.ToString();
   }

   /// <summary>
   /// Get the beginning of a text of at most <paramref name="sizeMax"/> characters.
   /// </summary>
   public static string GetBeginning(string text, int sizeMax)
   {
      // A zero or negative sizeMax returns the whole text, not an empty one.
      if (NoContent(text) || sizeMax <= 0)
         return text;

      if (sizeMax < text.Length)
         return text.Substring(0, sizeMax);

      return text;
   }

   /// <summary>
   /// Get the beginning of text.
   /// </summary>
   /// <param name="text">
   /// The whole text.
   /// </param>
   /// <param name="sizeMax">
   /// The maximum number of characters to keep.
   /// </param>
   /// <param name="reduceMultipleConsecutiveLineBreaks">
   /// For true, replace consecutive line breaks with a single line break.
   /// </param>
   /// <param name="lineCountMax">
   /// The maximum number of lines. -1 for no maximum.
   /// </param>
   /// <param name="textHasMoreContentSuffix">
   /// An optional text appended to the returned text when it is a beginning.
   /// </param>
   /// <returns>
   /// The beginning of <paramref name="text"/>. Default to the whole text.
   /// </returns>
   public static string GetBeginning(string text, int sizeMax, bool reduceMultipleConsecutiveLineBreaks, int lineCountMax, string textHasMoreContentSuffix = null)
   {
      if (NoContent(text) || sizeMax <= 0)
         return text;

      // Get rid of any whitespace before or after
      text = text.Trim();

      int sizeFull = text.Length;

      // sizeMax must exceed the suffix length, so at least one character of text remains ahead of
      // the suffix.
      if (HasContent(textHasMoreContentSuffix))
         ValidationUtils.Integer(sizeMax, textHasMoreContentSuffix.Length + 1, Int32.MaxValue);

      textHasMoreContentSuffix = textHasMoreContentSuffix ?? "";
      // The cut leaves room for the suffix, so the result stays within sizeMax. For example,
      // sizeMax 10 with suffix "..." keeps 7 characters. The length is measured after the leading
      // Trim.
      string beginningText = sizeMax >= sizeFull ? text : text.Substring(0, sizeMax - textHasMoreContentSuffix.Length);
      // This is decided before line breaks are reduced, because the reduction shortens the text
      // even when nothing was cut.
      bool hasMoreContent = beginningText.Length != sizeFull;

      // Replace consecutive line breaks with a single one
      string unconsecutiveText = reduceMultipleConsecutiveLineBreaks ? ReduceMultipleConsecutiveLineBreaks(beginningText) : beginningText;
      int size = unconsecutiveText.Length;

      // Keep only the beginning of the text that comprise the specified lines maximum
      if (lineCountMax > 0) {
         int lineCount = 0;
         for (int i = 0; i < size; i++) {
            if (unconsecutiveText[i] == '\n')
               lineCount++;

            // The cut stops right before the LF that reaches lineCountMax. For example, with
            // lineCountMax 2 the text is cut before the second LF. The suffix is added even if the
            // text fitted within sizeMax.
            if (lineCount >= lineCountMax) {
               return unconsecutiveText.Substring(0, i).Trim() + textHasMoreContentSuffix;
               }
            }
         }

      // Get rid of any whitespace
      return unconsecutiveText.Trim() + (hasMoreContent ? textHasMoreContentSuffix : "");
   }

   /// <summary>
   /// Get the beginning letters and digits of a text.
   /// </summary>
   /// <param name="text">
   /// The text to work with.
   /// </param>
   /// <param name="sizeMax">
   /// The maximum number of characters to get.
   /// </param>
   /// <param name="stopAtWhiteSpaceButGetAtLeast">
   /// Get everything up to but excluding the first whitespace character when the total number of characters got so far is equal or greater than <paramref name="stopAtWhiteSpaceButGetAtLeast"/>.
   /// This causes to return at least <paramref name="stopAtWhiteSpaceButGetAtLeast"/> characters. 
   /// </param>
   public static string GetBeginningLettersAndDigits(string text, int sizeMax, int stopAtWhiteSpaceButGetAtLeast)
   {
      if (TextUtils.NoContent(text))
         return text;

      StringBuilder sb = new StringBuilder();
      foreach (char c in text) {
         // The whitespace stop applies only after the minimum count is reached. Earlier whitespace
         // is skipped like any other non-alphanumeric character.
         if (stopAtWhiteSpaceButGetAtLeast > 0 && sb.Length >= stopAtWhiteSpaceButGetAtLeast && char.IsWhiteSpace(c))
            break;

         if (char.IsLetterOrDigit(c))
            sb.Append(c);

         // If sizeMax is zero or negative, this stops after the first letter or digit is kept.
         if (sb.Length >= sizeMax)
            break;
         }

      return sb.ToString().ToLowerInvariant();
   }

   //==================================================================================================
   // Methods - Modify

   /// <summary>
   /// Add text to a <see cref="StringBuilder"/> with a count of consecutive linebreaks.
   /// </summary>
   /// <param name="sb">
   /// The string builder.
   /// </param>
   /// <param name="lineBreakCount">
   /// The count of desired consecutive linebreaks.
   /// </param>
   /// <param name="text">
   /// The text to add. No text to add when null or empty.
   /// </param>
   public static void AddWithLineBreaks(StringBuilder sb, int lineBreakCount, string text = null)
   {
      ValidationUtils.ObjectHasContent(sb);
      ValidationUtils.Integer(lineBreakCount, 0, Int32.MaxValue);

      // Trailing CR and LF characters are removed first, so the builder ends with exactly
      // lineBreakCount breaks, not with those breaks added to the ones already there.
      var i = sb.Length - 1;
      while (i >= 0) {
         var ch = sb[i];
         if (ch != '\r' && ch != '\n')
            break;

         sb.Length--;
         i--;
         }

      // No breaks are added to an empty builder, so the text does not start with blank lines.
      if (sb.Length > 0) {
         for (i = 0; i < lineBreakCount; i++)
            sb.AppendLine();
         }

      if (HasContent(text))
         sb.Append(text);
   }

   //==================================================================================================
   // Methods - Analyze text

   /// <summary>
   /// Determine whether a text starts with one of a list of text.
   /// </summary>
   /// <param name="text">
   /// The text to analyze.
   /// </param>
   /// <param name="textList">
   /// The list of text that are of special interest, in descending order of importance.
   /// </param>
   public static bool TextStartsWithList(string text, string[] textList)
   {
      ValidationUtils.TextHasContent(text);
      ValidationUtils.ArrayHasContent(textList);

      // The first match in list order wins. A shorter prefix earlier in the list therefore hides a
      // longer one later in the list.
      foreach (string textTest in textList) {
         if (text.StartsWith(textTest, StringComparison.OrdinalIgnoreCase))
            return true;
         }

      return false;
   }

   /// <summary>
   /// Find the pattern within a text.
   /// </summary>
   /// <param name="patternList">
   /// The pattern to find.
   /// </param>
   /// <param name="text">
   /// The text to analyze.
   /// </param>
   public static int FindPatternInText(string[] patternList, string text)
   {
      ValidationUtils.ArrayHasContent(patternList);
      ValidationUtils.TextHasContent(text);
      int size = patternList.Length;
      for (int i = 0; i < size; i++) {
         // This returns the index of the first pattern, in list order, that occurs anywhere in the
         // text, or -1 if none does.
         if (text.IndexOf(patternList[i], StringComparison.OrdinalIgnoreCase) >= 0)
            return i;
         }

      return -1;
   }

   //==================================================================================================
   // Methods - Text and objects

   /// <summary>
   /// Concatenate all elements of a list into one text delimited between each item.
   /// </summary>
   public static string Concatenate(string[] textList, string separator)
   {
      ValidationUtils.ArrayHasContent(textList);

      if (NoContent(separator))
         separator = "; ";

      var sb = new StringBuilder();
      var size = textList.Length;
      for (int i = 0; i < size; i++) {
         sb.Append(textList[i]);

         if (i < size - 1)
            sb.Append(separator);
         }

      return sb.ToString();
   }

   /// <summary>
   /// Convert a number to a mote text.
   /// </summary>
   /// <param name="number">
   /// The number to convert.
   /// </param>
   public static string NumberToMoteText(int number)
   {
      // The invariant format is cloned, because the shared instance is read-only. For example,
      // 1234567 becomes "1'234'567".
      var cln = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
      cln.NumberGroupSeparator = NumberMoteSeparator;
      cln.NumberGroupSizes = new int[] { NumberMoteSize };

      return number.ToString("N0", cln);
      }

   /// <summary>
   /// Convert a number to a mote text.
   /// </summary>
   /// <param name="number">
   /// The number to convert.
   /// </param>
   public static string NumberToMoteText(long number)
   {
      var cln = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
      cln.NumberGroupSeparator = NumberMoteSeparator;
      cln.NumberGroupSizes = new int[] { NumberMoteSize };

      return number.ToString("N0", cln);
      }

   /// <summary>
   /// Break a text down by groups of <see cref="MoteSize"/> characters and separate groups with <see cref="MoteSeparator"/>.
   /// For example, it changes "3141592653" to "314 159 265 3".
   /// </summary>
   /// <param name="text">
   /// The text to mote.
   /// </param>
   /// <param name="moteSize">
   /// The size of a mote in number of characters. Default is <see cref="MoteSize"/>.
   /// </param>
   /// <param name="moteSeparator">
   /// The separator to use between each mote. Default is <see cref="MoteSeparator"/>.
   /// </param>
   public static string Mote(string text, int moteSize = MoteSize, string moteSeparator = MoteSeparator)
   {
      // If the size, separator or text is unusable, the text is returned unchanged instead of
      // throwing.
      if (NoContent(text) || moteSize <= 0 || NoContent(moteSeparator))
         return text;

      var sb = new StringBuilder();
      var size = text.Length;
      for (int i = 0; i < size; i++) {
         if (i > 0 && i % moteSize == 0)
            sb.Append(moteSeparator);

         sb.Append(text[i]);
         }

      return sb.ToString();
      }

   /// <summary>
   /// Convert a buffer to radix 16.
   /// </summary>
   /// <param name="buffer">
   /// The buffer that contains the bytes to convert.
   /// </param>
   /// <param name="prefixHexa">
   /// Enter true to prefix the returned value with 0x.
   /// </param>
   /// <param name="moteSize">
   /// Enter a number greater than zero to alternate the separator every <paramref name="moteSize"/> digits.
   /// </param>
   /// <param name="moteSeparator">
   /// Required when <paramref name="moteSize"/> is greater than zero. This is the separator to use between alternating groups of digits.
   /// </param>
   public static string ArrayToText16(byte[] buffer, bool prefixHexa = false, int moteSize = 0, string moteSeparator = null)
   {
      ValidationUtils.ObjectHasContent(buffer);
      if (moteSize > 0)
         ValidationUtils.TextHasContent(moteSeparator, "moteSeparator");

      int size = buffer.Length;
      // An empty buffer gives "", with no "0x" prefix even when prefixHexa is true.
      if (size <= 0)
         return "";

      StringBuilder sb = new StringBuilder();
      if (prefixHexa)
         sb.Append("0x");

      // Display using big-endian ordering as usual for standard hexadecimal dump
      int n = 0;
      for (int i = 0; i < size; i++) {
         // The high nibble is written first. For example, byte 0xA5 gives "A5".
         char c = TextRadix16Chars[(buffer[i] >> 4) & 0x0F];
         sb.Append((char)c);
         n++;
         // A separator is written after every moteSize digits, but never after the last digit. The
         // count covers digits within a byte too, so an odd moteSize can split a byte.
         if (moteSize > 0 && n % moteSize == 0 && n < 2 * size)
            sb.Append(moteSeparator);

         c = TextRadix16Chars[buffer[i] & 0x0F];
         sb.Append(c);
         n++;
         if (moteSize > 0 && n % moteSize == 0 && n < 2 * size)
            sb.Append(moteSeparator);
         }

      return sb.ToString().ToUpperInvariant();
   }

   /// <summary>
   /// Convert a byte array to text in Base 16 separated in motes. Calls <see cref="ArrayToText16"/>.
   /// </summary>
   /// <param name="buffer">
   /// The buffer to encode in Base 16.
   /// </param>
   /// <param name="moteSize">
   /// Number of digits per mote. Default is <see cref="BufferMoteSize"/>.
   /// </param>
   /// <param name="moteSeparator">
   /// The separator to use between each mote. Default is <see cref="BufferMoteSeparator"/>.
   /// </param>
   public static string ArrayToMoteText16(byte[] buffer, int moteSize = BufferMoteSize, string moteSeparator = BufferMoteSeparator)
   {
      return TextUtils.ArrayToText16(buffer, false, moteSize, moteSeparator);
   }

   /// <summary>
   /// Convert a radix-16 digit to its integer value.
   /// </summary>
   /// <returns>
   /// The integer value of <paramref name="digit"/>.
   /// </returns>
   public static int Digit16ToInt(char digit)
   {
      var value = TextRadix16Chars.IndexOf(digit);
      if (value < 0)
         throw new ValidationException(string.Format("The character \"{0}\" is not a valid radix-16 character.", digit));

      return value;
   }

   /// <summary>
   /// Convert radix 16 digits into a byte array.
   /// </summary>
   /// <param name="text">
   /// The text to parse.
   /// </param>
   public static byte[] Text16ToArray(string text)
   {
      ValidationUtils.ObjectHasContent(text);

      if (text == "")
         return new byte[0];

      if ((text.Length & 1) != 0)
         throw new ValidationException(string.Format("When converting the radix-16 text \"{0}\" to a byte array, the number of radix-16 digits is not even.", text));

      // Input is lowercased, because the digit table holds only lowercase letters. Any other
      // character throws.
      text = text.ToLowerInvariant();
      var size = text.Length / 2;
      var buffer = new byte[size];
      int j = 0, i = 0;
      while (i < size) {
         int v1 = Digit16ToInt(text[j++]);
         int v2 = Digit16ToInt(text[j++]);
         // Both values are at most 15, so this never exceeds 255 and the checked cast cannot
         // throw.
         buffer[i++] = checked((byte)(v2 + (v1 << 4)));
         }

      return buffer;
      }

   /// <summary>
   /// Convert a buffer to radix 32.
   /// </summary>
   /// <param name="buffer">
   /// The buffer that contains the bytes to convert.
   /// </param>
   /// <param name="moteSize">
   /// Enter a number greater than zero to alternate the separator every <paramref name="moteSize"/> characters.
   /// </param>
   /// <param name="moteSeparator">
   /// Required when <paramref name="moteSize"/> is greater than zero. This is the separator to use between alternating groups of characters.
   /// </param>
   /// <remarks>
   /// The text does not contain information about the length of the original byte array buffer.
   /// It may have up to 4 bits of padding in which these bits are ignored.
   /// </remarks>
   public static string ArrayToText32(byte[] buffer, int moteSize = 0, string moteSeparator = null)
   {
      ValidationUtils.ArrayHasContent(buffer);
      if (moteSize > 0)
         ValidationUtils.TextHasContent(moteSeparator, "moteSeparator");

      var text = new StringBuilder();
      int size = buffer.Length;
      // Each digit carries 5 bits, rounded up. For example, 2 bytes (16 bits) align to 20 bits and
      // give 4 digits.
      int textLength = MathUtils.AlignUp(size * ByteSizeInBits, Radix32Exponent) / Radix32Exponent;
      int bitIndex = 0;
      for (int i = 0; i < textLength; i++) {
         int iByte0 = bitIndex >> 3;
         var b0 = buffer[iByte0];

         int iByte1 = iByte0 + 1;
         // Past the end of the buffer, zero bits are used as padding for the final digit.
         int b1 = iByte1 < size ? buffer[iByte1] : 0;

         /*
          * Need to extract 5 bits from 2 bytes of the byte array.
          * Take into consideration:
          * 1. Zero to six bits of the first byte.
          * 2. One to five bits of the second byte.
          */
         int numBitsToKeepInByte0 = bitIndex & 7;
         int numBitsToExtractFromByte0 = Math.Min(ByteSizeInBits - numBitsToKeepInByte0, Radix32Exponent);
         int numBitsToExtractFromByte1 = Radix32Exponent - numBitsToExtractFromByte0;
         // Bits are packed least significant first. The low bits of a digit come from byte0 and
         // the rest from the low bits of byte1.
         var mask1 = (1 << numBitsToExtractFromByte0) - 1;
         var mask2 = (1 << numBitsToExtractFromByte1) - 1;
         var bb0 = ((b0 >> numBitsToKeepInByte0) & mask1);
         var bb1 = (b1 & mask2);
         var v = bb0 | (bb1 << numBitsToExtractFromByte0);
         text.Append(TextRadix32Chars[v]);
         if (moteSize > 0 && (i + 1) % moteSize == 0 && i < textLength - 1)
            text.Append(moteSeparator);

         bitIndex += Radix32Exponent;
         }

      return text.ToString().ToUpperInvariant();
      }

   /// <summary>
   /// Convert a buffer to Radix-32 text separated in motes. Calls <see cref="ArrayToText32"/>.
   /// </summary>
   /// <remarks>
   /// The text does not contain information about the length of the original byte array buffer.
   /// It may have up to 4 bits of padding in which these bits are ignored.
   /// </remarks>
   public static string ArrayToMoteText32(byte[] buffer, int moteSize = BufferMoteSize, string moteSeparator = BufferMoteSeparator)
   {
      return TextUtils.ArrayToText32(buffer, moteSize, moteSeparator);
   }

   /// <summary>
   /// Convert radix-32 text into its original byte array.
   /// </summary>
   /// <remarks>
   /// The original byte array length is inferred by the length of the text
   /// because the text does not contain information about the length of the original byte array buffer.
   /// The text may have up to 4 bits of padding in which these bits are ignored.
   /// If the padding exceeds 4 bits, or the last character uses padding bits, an exception is thrown.
   /// </remarks>
   public static byte[] Text32ToArray(string text)
   {
      ValidationUtils.TextHasContent(text);

      text = text.ToLowerInvariant();
      var textLength = text.Length;

      // The byte count is the total bits divided by 8. For example, 4 digits are 20 bits, which
      // give 2 bytes with 4 bits of padding.
      var bufferLength = textLength * Radix32Exponent;
      var bufferExtraLength = bufferLength / ByteSizeInBits;
      var bufferNeededLength = bufferExtraLength * ByteSizeInBits;
      var padding = bufferLength - bufferNeededLength;
      // A padding of 5 bits or more means the text has a digit that no byte length could produce.
      // For example, 2 digits are 10 bits, which give 1 byte with 2 bits of padding, but 3 digits
      // give 15 bits, which is 1 byte with 7 bits of padding, and that throws.
      if (padding >= Radix32Exponent) {
         throw new ValidationException(string.Format("The padding {0} of the radix-32 text is greater than the maximum padding allowed {1}.", padding, Radix32Exponent - 1));
         }

      var ch = text[textLength - 1];
      var di = TextRadix32Chars.IndexOf(ch);
      var bitCount = Radix32Exponent - padding;
      var ii = ((1 << bitCount) - 1);
      // The last digit may only use bits that map into the buffer. This rejects a text whose
      // padding bits are not zero.
      if (di < 0 || di > ii) {
         throw new ValidationException(string.Format("The last radix-32 character {0} is outside the allowed padding {1}.", ch, ii));
         }

      var buffer = new byte[bufferExtraLength];
      var bitIndex = 0;
      for (int ci = 0; ci < textLength; ci++) {
         ch = text[ci];
         di = TextRadix32Chars.IndexOf(ch);
         if (di < 0) {
            throw new ValidationException(string.Format("The character \"{0}\" is not a valid radix-32 character.", ch));
            }

         var iByte0 = (bitIndex >> 3);
         var iByte1 = iByte0 + 1;
         var numBitsToAddToByteFromByte0 = bitIndex & 7;
         var numBitsToAddToByteFromByte1 = Math.Min(ByteSizeInBits - numBitsToAddToByteFromByte0, Radix32Exponent);
         var numBitsToAddToByteRemaining = Radix32Exponent - numBitsToAddToByteFromByte1;
         var mask1 = (1 << numBitsToAddToByteFromByte1) - 1;
         var mask2 = (1 << numBitsToAddToByteRemaining) - 1;
         // The buffer starts all zero, so OR-ing places each digit's bits without clearing them
         // first.
         buffer[iByte0] |= (byte)((di & mask1) << numBitsToAddToByteFromByte0);
         // The part of the last digit that is padding has no byte to go into and is dropped.
         if (numBitsToAddToByteRemaining > 0 && iByte1 < bufferExtraLength)
            buffer[iByte1] |= (byte)(((di >> numBitsToAddToByteFromByte1) & mask2));

         bitIndex += Radix32Exponent;
         }

      return buffer;
      }

   //==================================================================================================
   // Methods - HTML

   /// <summary>
   /// Converts all characters that are illegal or have special meaning in XML into their respective escape sequence.
   /// Internally calls the .Net function "SecurityElement.Escape()".
   /// </summary>
   /// <param name="text">
   /// The raw text to convert.
   /// </param>
   public static string EscapeXml(this string text)
   {
      if (TextUtils.NoContent(text))
         return text;

      return SecurityElement.Escape(text);
   }

   /// <summary>
   /// Escape an URL string.
   /// </summary>
   /// <param name="url">
   /// The URL to escape.
   /// </param>
   /// <remarks>
   /// This method does not escape characters that are part of the URL's structure. 
   /// For example, it does not escape ":" or "/". This means you can safely call 
   /// this method on a complete URL string.
   /// </remarks>
   public static string EscapeUrl(string url)
   {
      if (TextUtils.NoContent(url))
         return url;

      return System.Uri.EscapeUriString(url);
   }

   /// <summary>
   /// Escape an URL string parameter.
   /// </summary>
   /// <param name="urlParameter">
   /// The URL parameter to escape.
   /// </param>
   public static string EscapeUrlParameter(string urlParameter)
   {
      if (TextUtils.NoContent(urlParameter))
         return urlParameter;

      return System.Uri.EscapeDataString(urlParameter);
   }

   /// <summary>
   /// Extract the URL from text near a specified character position.
   /// </summary>
   public static string ExtractUrl(string text, int position)
   {
      if (TextUtils.NoContent(text))
         return null;

      if (position < 0)
         return null;

      var size = text.Length;

      // Search URL start going back
      var posFinal1 = 0;
      var posFinal2 = size - 1;
      position = Math.Min(position, size - 1);
      for (int i = position - 1; i >= 0; i--) {
         if (char.IsWhiteSpace(text[i])) {
            posFinal1 = i + 1;
            break;
            }
         }

      // Search URL end going forward
      for (int i = position; i <= size - 1; i++) {
         if (char.IsWhiteSpace(text[i])) {
            posFinal2 = i - 1;
            break;
            }
         }

      if (posFinal2 <= posFinal1)
         return null;

      // Extract the URL
      string url = text.Substring(posFinal1, posFinal2 - posFinal1 + 1);
      if (TextUtils.NoContent(url))
         return null;

      if (ValidationUtils.Text(url, -1, -1, TextValidations.Url, null, null, null, false) != null)
         return null;

      return PrefixUrl(url);
   }

   /// <summary>
   /// Extract the word made of letters from text near a specified character position.
   /// </summary>
   public static string ExtractWord(string text, int position)
   {
      if (TextUtils.NoContent(text))
         return null;

      if (position < 0)
         return null;

      var size = text.Length;

      // Search word start going back
      var posFinal1 = 0;
      var posFinal2 = size - 1;

      for (int i = position; i >= 1; i--) {
         if (!char.IsLetter(text[i - 1])) {
            posFinal1 = i;
            break;
            }
         }

      // Search word end going forward
      for (int i = position; i <= size - 2; i++) {
         if (!char.IsLetter(text[i + 1])) {
            posFinal2 = i;
            break;
            }
         }

      if (posFinal2 <= posFinal1)
         return null;

      // Extract the word
      return text.Substring(posFinal1, posFinal2 - posFinal1 + 1);
   }

   //==================================================================================================
   // Methods - Checksum

   /// <summary>
   /// Compute a 16-bit hash code of texts. Not a proper CRC.
   /// </summary>
   /// <returns>
   /// The hash code, within [0, 65535].
   /// </returns>
   public static int ComputeChecksum16(params string[] texts)
   {
      ValidationUtils.ArrayHasContent(texts);
      foreach (string text in texts)
         ValidationUtils.TextHasContent(text);

      TextEncoding charset = KernelUtils.GetDeepTextEncoding();
      var m = 401;
      int crc = 40387;
      foreach (string text in texts) {
         // Checksums are stable only while GetDeepTextEncoding returns the same encoding. A
         // different encoding gives different bytes and a different result.
         byte[] bytes = charset.TextToArray(text, false);
         var size = bytes.Length;
         for (int i = 0; i < size; i++)
            crc = (crc ^ bytes[i]) * m & 0xffff;
         }

      // The final shifts and additions mix high and low bits. Only the last 16 bits are returned.
      crc += (crc << 7);
      crc ^= (crc >> 4);
      crc += (crc << 2);
      crc ^= (crc >> 9);
      crc += (crc << 3);

      return crc & 0xffff;
      }
   }
