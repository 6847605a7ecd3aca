/*
 * Static checks for text, arrays, lists, integers, reals, times, dates and passwords against
 * bounds and per-kind character rules. Most failures go through one private ThrowException, which
 * raises a ValidationException, or a PresentedValidationException when an error control or
 * presenter is given. Text is the main path: it splits its flags into a content kind and rule or
 * class flags, and resolves negative size bounds to defaults for each kind. It then applies the
 * rule flags, the margin and double-whitespace checks, the format checks for each kind and a pass
 * over each character. When asked not to throw, Text returns the failure reason; a null return
 * means the text passed. The two file character sets are built once in the static constructor and
 * then only read.
 */
namespace              Solrovex.Kernel
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Net;

    //
    // Static class defining throwers, reporters and miscellaneous methods for validation issues.
    //

    public static class ValidationUtils
    {
        /// <summary>
        /// Each template takes the placeholders noted at the end of its line; those marked NO
        /// PARAMETERS are used as they are, without string.Format.
        /// </summary>
        private const string InvalidSizeTextReasonTemplate = "The size of the text must be between {0} and {1} characters, but it's {2}."; // with size min, max, length.
        private const string MarginWhitespaceTextReasonTemplate = "The text is invalid because it contains a whitespace either at the beginning or at the end."; // NO PARAMETERS
        private const string DoubleWhitespaceTextReasonTemplate = "The text is invalid because it contains a double whitespace."; // NO PARAMETERS
        private const string InvalidCharTextReasonTemplate = "The text is invalid because it contains the invalid character \"{0}\".";
        private const string InvalidFirstLetterTextReasonTemplate = "The text must start with a letter, but doesn't."; // NO PARAMETERS
        private const string InvalidFirstCharacterTextReasonTemplate = "The text must start with \"{0}\", not \"{1}\".";
        /// <summary>
        /// Filled with '@' when the address check fails.
        /// </summary>
        private const string InvalidEmailAddressTextReasonTemplate = "An email address must contain the \"{0}\" character but not at the beginning or end.";
        private const string InvalidAlternativePeerAddressTextReasonTemplate = "Invalid alternative peer address."; // NO PARAMETERS
        private const string InvalidIpAddressTextReasonTemplate = "Invalid IP address."; // NO PARAMETERS
        private const string InvalidUrlTextReasonTemplate = "Invalid URL."; // NO PARAMETERS
        private const string InvalidSizeArrayReasonTemplate = "The size of the array must be between {0} and {1} elements, but it's {2}."; // with size min, max, count.
        private const string InvalidSizeListReasonTemplate = "The size of the list must be between {0} and {1} elements, but it's {2}."; // with size min, max, count.

        private static HashSet<char> InvalidFileTitleChars;
        private static HashSet<char> InvalidFileNameChars;

        /// <summary>
        /// The sets are filled once, before first use, so that each character check below is a hash
        /// lookup.
        /// </summary>
        static ValidationUtils()
        {
            // FileTitle rejects every character that is invalid in a file name, which includes the
            // directory separators.
            InvalidFileTitleChars = new HashSet<char>(Path.GetInvalidFileNameChars());
            // FileName rejects only characters that are invalid in a path, so directory separators
            // are allowed there.
            InvalidFileNameChars = new HashSet<char>(Path.GetInvalidPathChars());
        }

        //
        // PRIVATE.
        //

        private static Exception ThrowException(string message, string errorContext, object errorControl, object errorPresenter)
        {
            // The declared Exception return never produces a value. It lets callers write throw
            // ThrowException(...) or return ThrowException(...), so the compiler sees that the
            // path ends.
            Exception exception;
            // The plain exception is used only when both UI targets are null; if either one is
            // given, the presented variant carries both.
            if (errorControl == null && errorPresenter == null)
            {
                exception = new ValidationException(message, null, errorContext);
            } else {
                exception = new PresentedValidationException(message, null, errorContext, errorControl, errorPresenter);
            }
            throw exception;
        }

        /// <summary>
        /// Returns the reason the text breaks one of the rule flags, or null.
        /// </summary>
        private static string GetTextRulesReason(string data, TextValidations rules)
        {
            // With NonWhitespaceOnly, text such as "   " trims to length 0 and is reported.
            if ((rules & TextValidations.NonWhitespaceOnly) != 0 && data.Trim().Length <= 0) { return "The text has only whitespaces."; }
            // Indexing the first and last character is safe here, because Text only calls this
            // with at least one character: empty text has either returned null or failed the size
            // check first.
            if ((rules & TextValidations.NoLeadingWhiteSpace) != 0 && Char.IsWhiteSpace(data[0])
                || (rules & TextValidations.NoTrailingWhiteSpace) != 0 && Char.IsWhiteSpace(data[data.Length - 1])) { return MarginWhitespaceTextReasonTemplate; }
            // Returns on the first character that breaks a rule, and that character is named in
            // the reason. For example, "a b" with NoWhitespace is reported with " ".
            foreach (char c in data)
            {
                if ((rules & TextValidations.NoWhitespace) != 0 && Char.IsWhiteSpace(c)
                    || (rules & TextValidations.NoControlCharacters) != 0 && Char.IsControl(c)) { return string.Format(InvalidCharTextReasonTemplate, c); }
            }
            return null;
        }

        /// <summary>
        /// Whether the character belongs to one of the character class flags, which are allowed beside the kind's own characters.
        /// Punctuation takes in the symbols too (= + &lt; &gt; | ...), which short commands and emoticons use.
        /// </summary>
        private static bool IsInTextClasses(char c, TextValidations rules)
        {
            // Any set class flag admits the character. With Digits and Underscore set, for
            // example, '7' and '_' pass, and Text then skips the kind's own check for them.
            return (rules & TextValidations.Digits) != 0 && Char.IsDigit(c)
                || (rules & TextValidations.Punctuation) != 0 && (Char.IsPunctuation(c) || Char.IsSymbol(c))
                || (rules & TextValidations.Space) != 0 && c == ' '
                || (rules & TextValidations.Underscore) != 0 && c == '_'
                || (rules & TextValidations.BracesAndParenthesis) != 0 && "(){}[]".IndexOf(c) >= 0;
        }

        //
        // PUBLIC.
        //

        public static void ThrowObjectNotInitialized(string errorContext)
        {
            // Throws directly rather than through ThrowException, so this is never the presented
            // variant.
            throw new ObjectNotInitializedException("The object is missing. The instance data is null, but the object doesn't allow null a data.", null, errorContext);
        }

        /// <summary>
        /// sizeMin of -2 or less makes the text optional, so null and empty both pass. A sizeMin of
        /// -1 uses the kind's default minimum, and any negative sizeMax uses the kind's default
        /// maximum. Kinds with no default keep a negative bound, and a negative bound is not
        /// checked. throwOnEmpty governs every failure, not only empty input.
        /// </summary>
        public static string Text
        (
            string data,
            int sizeMin,
            int sizeMax,
            TextValidations contentType,
            string errorContext,
            Object errorControl = null,
            Object errorPresenter = null,
            bool throwOnEmpty = true,
            bool allowNull = false
        )
        {
            // Every failure below follows the same pattern: return the message when this is false,
            // otherwise throw.
            bool throwIfInvalid = throwOnEmpty;
            // contentType holds one kind under KindMask plus rule and class flags. For example,
            // Alias combined with NoWhitespace splits into rules = NoWhitespace and contentType =
            // Alias.
            TextValidations rules = contentType & ~TextValidations.KindMask;
            contentType &= TextValidations.KindMask;
            string message;
            if (data == null)
            {
                // A sizeMin of -1 does not make null acceptable; only -2 or less, or allowNull,
                // does.
                if (sizeMin <= -2 || allowNull)
                {
                    return null; // No problem, the text is optional.
                }
                message = "The text is missing.";
                if (!throwIfInvalid)
                {
                    return message;
                }
                // ThrowException never returns, so control does not reach data.Length with null.
                ThrowException(message, errorContext, errorControl, errorPresenter); // noreturn.
            }

            int size = data.Length;
            // Under -1, the kind's default minimum of at least 1 rejects empty text below. For
            // example, "" as a Password becomes "between 10 and 100 characters, but it's 0".
            if (size <= 0 && (sizeMin == 0 || sizeMin <= -2))
            {
                return null; // the string is empty, and empty is allowed.
            }

            #region Sizes

            // Any negative minimum reaches here, including -2 for text that is not empty, so
            // optional text still gets the kind's minimum once it is present.
            if (sizeMin < 0)
            {
                switch (contentType)
                {
                    case TextValidations.Alias: sizeMin = 4; break;
                    case TextValidations.EmoticonSymbol: sizeMin = 2; break;
                    case TextValidations.EntityName: sizeMin = 2; break;
                    case TextValidations.Password: sizeMin = 10; break;
                    default: sizeMin = 1; break;
                }
            }
            // Kinds not listed, such as Letters or None, keep the negative value, so no upper
            // bound applies to them.
            if (sizeMax < 0)
            {
                switch (contentType)
                {
                    case TextValidations.Alias: sizeMax = 50; break;
                    case TextValidations.AlternativePeerAddress: sizeMax = 253; break;
                    case TextValidations.Code: sizeMax = 50; break;
                    case TextValidations.EmailAddress: sizeMax = 50; break;
                    case TextValidations.EmoticonSymbol: sizeMax = 20; break;
                    case TextValidations.EntityName: sizeMax = 50; break;
                    case TextValidations.FileName: sizeMax = 259; break;
                    case TextValidations.FileTitle: sizeMax = 247; break;
                    case TextValidations.IpAddress: sizeMax = 40; break;
                    case TextValidations.LongNote: sizeMax = 10000; break;
                    case TextValidations.MediumNote: sizeMax = 500; break;
                    case TextValidations.Password: sizeMax = 100; break;
                    case TextValidations.PhoneNumber: sizeMax = 30; break;
                    case TextValidations.ShortCommand: sizeMax = 1000; break;
                    case TextValidations.ShortNote: sizeMax = 100; break;
                    case TextValidations.TinyNote: sizeMax = 30; break;
                    case TextValidations.Upn: sizeMax = 200; break;
                    case TextValidations.Url: sizeMax = 32766; break;
                    default: break;
                }
            }
            // Example: "abc" as an Alias with both bounds at -1 resolves to 4..50, and 3 < 4 gives
            // "between 4 and 50 characters, but it's 3".
            if
            (
                sizeMin >= 0 && size < sizeMin
                || sizeMax >= 0 && size > sizeMax
            )
            {
                message = string.Format(InvalidSizeTextReasonTemplate, sizeMin, sizeMax, size);
                if (!throwIfInvalid)
                {
                    return message;
                }
                ThrowException(message, errorContext, errorControl, errorPresenter);
            }

            #endregion

            // The rule flags run before the kind checks, so they also apply to the note and
            // command kinds, which return just below.
            message = GetTextRulesReason(data, rules);
            if (message != null)
            {
                if (!throwIfInvalid)
                {
                    return message;
                }
                ThrowException(message, errorContext, errorControl, errorPresenter);
            }

            #region Common invariants to all character validations.

            // The following text content types skip the whitespace and character validations.
            switch (contentType)
            {
                // For these kinds, size and the rule flags are the only checks. A ShortNote of "
                // hi  " passes unless NoLeadingWhiteSpace or NoTrailingWhiteSpace is set.
                case TextValidations.None:
                case TextValidations.LongNote:
                case TextValidations.MediumNote:
                case TextValidations.ShortCommand:
                case TextValidations.ShortNote:
                case TextValidations.TinyNote: return null;
            }
            // from here onwards, excluding the note contents and commands that can have any character of any shape, colour, size and typeface...

            // First and last characters cannot be whitespaces.
            if (Char.IsWhiteSpace(data[0]))
            {
                // For every kind past this point, this applies whether or not the rule flags ask
                // for it.
                message = MarginWhitespaceTextReasonTemplate;
                if (!throwIfInvalid)
                {
                    return message;
                }
                ThrowException(message, errorContext, errorControl, errorPresenter);
            }
            if (Char.IsWhiteSpace(data[size - 1]))
            {
                message = MarginWhitespaceTextReasonTemplate;
                if (!throwIfInvalid)
                {
                    return message;
                }
                ThrowException(message, errorContext, errorControl, errorPresenter);
            }

            // No double whitespaces.
            bool previous = false;
            // previous carries the state from one character to the next, so any two adjacent
            // whitespace characters fail, including a space followed by a tab.
            for (int i = 0; i < size; ++i)
            {
                bool current = Char.IsWhiteSpace(data[i]);
                if (previous && current)
                {
                    message = DoubleWhitespaceTextReasonTemplate;
                    if (!throwIfInvalid)
                    {
                        return message;
                    }
                    ThrowException(message, errorContext, errorControl, errorPresenter);
                }
                previous = current;
            }

            #endregion

            switch (contentType)
            {
                case TextValidations.EmailAddress:
                case TextValidations.EntityName:
                    // First character is a letter.
                    UnicodeCategory category = Char.GetUnicodeCategory(data[0]);
                    // Only uppercase and lowercase letters count. Titlecase, modifier and other
                    // letters, such as those in scripts without case, are rejected as the first
                    // character.
                    if (category != UnicodeCategory.LowercaseLetter && category != UnicodeCategory.UppercaseLetter)
                    {
                        message = InvalidFirstLetterTextReasonTemplate;
                        if (!throwIfInvalid)
                        {
                            return message;
                        }
                        ThrowException(message, errorContext, errorControl, errorPresenter);
                    }
                    break;
            }

            // Other character validations.
            switch (contentType)
            {
                // The whole format of a peer address is left to AlternativePeerAddress.HasAddress.
                case TextValidations.AlternativePeerAddress: if (!AlternativePeerAddress.HasAddress(data)) { message = InvalidAlternativePeerAddressTextReasonTemplate; if (!throwIfInvalid) { return message; } ThrowException(message, errorContext, errorControl, errorPresenter); } break;
                case TextValidations.EmailAddress: // x.y@z.w.
                    // Only the first '@' is located. It must have something before it and must not
                    // be the last character, so "a@b" passes while "@b" and "ab@" fail.
                    int atIndex = data.IndexOf('@');
                    if (atIndex <= 0 || atIndex == (data.Length - 1))
                    {
                        message = string.Format(InvalidEmailAddressTextReasonTemplate, '@');
                        if (!throwIfInvalid)
                        {
                            return message;
                        }
                        ThrowException(message, errorContext, errorControl, errorPresenter);
                    }
                    break;
                // IPAddress.TryParse accepts both IPv4 and IPv6 text.
                case TextValidations.IpAddress: if(!IPAddress.TryParse(data, out _)) { message = InvalidIpAddressTextReasonTemplate; if (!throwIfInvalid) { return message; } ThrowException(message, errorContext, errorControl, errorPresenter); } break;
                case TextValidations.Url: // host[:port].
                    // The first '.' must be neither the first nor the last character, and the
                    // string must also be a well-formed absolute or relative URI. "localhost"
                    // fails for lack of a dot, and ".com" fails for a leading dot.
                    int pointIndex = data.IndexOf('.');
                    if (pointIndex <= 0 || pointIndex == (data.Length - 1) || !Uri.IsWellFormedUriString(data, UriKind.RelativeOrAbsolute))
                    {
                        message = InvalidUrlTextReasonTemplate;
                        if (!throwIfInvalid)
                        {
                            return message;
                        }
                        ThrowException(message, errorContext, errorControl, errorPresenter);
                    }
                    break;
                // These kinds go on to the character pass. Any other kind value throws in the
                // default case even when throwOnEmpty is false, because ThrowException ignores
                // that flag.
                case TextValidations
                .Alias:
                case TextValidations.Code:
                case TextValidations.EmoticonSymbol:
                case TextValidations.EntityName:
                case TextValidations.FileName:
                case TextValidations.FileTitle:
                case TextValidations.Letters:
                case TextValidations.Password:
                case TextValidations.PhoneNumber:
                case TextValidations.Upn: break;
                default: ThrowException(string.Format("Invalid text content type \"{0}\" while validating the text \"{1}\".", contentType, data), errorContext, errorControl, errorPresenter); break; // noreturn.
            }

            // For URL and peer addresses this character-by-character validation doesn't apply ('/', '&', ';', etc).
            if (contentType == TextValidations.AlternativePeerAddress || contentType == TextValidations.Url)
            {
                return null;
            }

            // The character pass for the remaining kinds: control characters are rejected first,
            // then the class flags admit characters, then each kind applies its own set.
            for (int i = 0; i < size; ++i)
            {
                char c = data[i];
                UnicodeCategory cat = Char.GetUnicodeCategory(c);
                // No control characters (univerally forbidden).
                if (cat == UnicodeCategory.Control)
                {
                    // This test comes before IsInTextClasses, so no class flag can admit a control
                    // character.
                    message = string.Format(InvalidCharTextReasonTemplate, c);
                    if (!throwIfInvalid)
                    {
                        return message;
                    }
                    ThrowException(message, errorContext, errorControl, errorPresenter);
                }
                // Class flags widen the kind's character set. For example, Code with Underscore
                // accepts "ab_1", where plain Code rejects '_'.
                if (IsInTextClasses(c, rules))
                {
                    continue;
                }
                // From here onwards some characters may or not be unicode-based characters depending on the text content type.
                switch (contentType)
                {
                    case TextValidations.IpAddress: break; // always valid once parsed as an IP address.
                    case TextValidations.Alias:
                        // Accepts letters, decimal digits and the extra characters in
                        // KernelConsts.AliasNanValidCharacters.
                        if (!(cat == UnicodeCategory.LowercaseLetter || cat == UnicodeCategory.UppercaseLetter || cat == UnicodeCategory.DecimalDigitNumber || KernelConsts.AliasNanValidCharacters.Contains(c)))
                        {
                            message = string.Format(InvalidCharTextReasonTemplate, c);
                            if (!throwIfInvalid)
                            {
                                return message;
                            }
                            ThrowException(message, errorContext, errorControl, errorPresenter);
                        }
                        break;
                    case TextValidations.Code:
                        // Only letters and decimal digits; anything more needs a class flag.
                        if (!(cat == UnicodeCategory.LowercaseLetter || cat == UnicodeCategory.UppercaseLetter || cat == UnicodeCategory.DecimalDigitNumber))
                        {
                            message = string.Format(InvalidCharTextReasonTemplate, c);
                            if (!throwIfInvalid)
                            {
                                return message;
                            }
                            ThrowException(message, errorContext, errorControl, errorPresenter);
                        }
                        break;
                    case TextValidations.EmailAddress:
                        if
                        (
                            !(cat == UnicodeCategory.LowercaseLetter || cat == UnicodeCategory.UppercaseLetter || cat == UnicodeCategory.DecimalDigitNumber ||
                             KernelConsts.EmailAddressNanValidCharacters.Contains(c))
                        )
                        {
                            message = string.Format(InvalidCharTextReasonTemplate, c);
                            if (!throwIfInvalid)
                            {
                                return message;
                            }
                            ThrowException(message, errorContext, errorControl, errorPresenter);
                        }
                        break;
                    case TextValidations.EmoticonSymbol:
                        if (!(cat == UnicodeCategory.LowercaseLetter || cat == UnicodeCategory.UppercaseLetter || cat == UnicodeCategory.DecimalDigitNumber ||
                             KernelConsts.EmoticonSymbolNanValidCharacters.Contains(c)))
                        {
                            message = string.Format(InvalidCharTextReasonTemplate, c);
                            if (!throwIfInvalid)
                            {
                                return message;
                            }
                            ThrowException(message, errorContext, errorControl, errorPresenter);
                        }
                        break;
                    case TextValidations.EntityName:
                        // Letters and space separators only, so "R2" fails unless Digits is set.
                        // Together with the double-whitespace check, words are separated by single
                        // spaces.
                        if (!(cat == UnicodeCategory.LowercaseLetter || cat == UnicodeCategory.UppercaseLetter || cat == UnicodeCategory.SpaceSeparator))
                        {
                            message = string.Format(InvalidCharTextReasonTemplate, c);
                            if (!throwIfInvalid)
                            {
                                return message;
                            }
                            ThrowException(message, errorContext, errorControl, errorPresenter);
                        }
                        break;
                    case TextValidations.FileName:
                        // The set comes from the invalid path characters, so separators pass.
                        if (InvalidFileNameChars.Contains(c))
                        {
                            message = string.Format(InvalidCharTextReasonTemplate, c);
                            if (!throwIfInvalid)
                            {
                                return message;
                            }
                            ThrowException(message, errorContext, errorControl, errorPresenter);
                        }
                        break;
                    case TextValidations.FileTitle:
                        // The set comes from the invalid file name characters, so a directory
                        // separator fails.
                        if (InvalidFileTitleChars.Contains(c))
                        {
                            message = string.Format(InvalidCharTextReasonTemplate, c);
                            if (!throwIfInvalid)
                            {
                                return message;
                            }
                            ThrowException(message, errorContext, errorControl, errorPresenter);
                        }
                        break;
                    case TextValidations.Letters:
                        // Titlecase, modifier and other letters are rejected too, as only the two
                        // cased categories are accepted.
                        if (!(cat == UnicodeCategory.LowercaseLetter || cat == UnicodeCategory.UppercaseLetter))
                        {
                            message = string.Format(InvalidCharTextReasonTemplate, c);
                            if (!throwIfInvalid)
                            {
                                return message;
                            }
                            ThrowException(message, errorContext, errorControl, errorPresenter);
                        }
                        break;
                    case TextValidations.Password:
                        if (!(cat == UnicodeCategory.LowercaseLetter || cat == UnicodeCategory.UppercaseLetter || cat == UnicodeCategory.DecimalDigitNumber ||
                             KernelConsts.PasswordNanValidCharacters.Contains(c)))
                        {
                            message = string.Format(InvalidCharTextReasonTemplate, c);
                            if (!throwIfInvalid)
                            {
                                return message;
                            }
                            ThrowException(message, errorContext, errorControl, errorPresenter);
                        }
                        break;
                    case TextValidations.PhoneNumber:
                        // DecimalDigitNumber also covers digits outside ASCII, so those pass as
                        // phone digits.
                        if (!(cat == UnicodeCategory.DecimalDigitNumber || KernelConsts.PhoneNumberNanValidCharacters.Contains(c)))
                        {
                            message = string.Format(InvalidCharTextReasonTemplate, c);
                            if (!throwIfInvalid)
                            {
                                return message;
                            }
                            ThrowException(message, errorContext, errorControl, errorPresenter);
                        }
                        break;
                    case TextValidations.Upn:
                        // Letters, digits and spaces only. '@' and '.' are punctuation, so they
                        // pass only when the Punctuation flag is set.
                        if (!(cat == UnicodeCategory.LowercaseLetter || cat == UnicodeCategory.UppercaseLetter || cat == UnicodeCategory.DecimalDigitNumber || cat == UnicodeCategory.SpaceSeparator))
                        {
                            message = string.Format(InvalidCharTextReasonTemplate, c);
                            if (!throwIfInvalid)
                            {
                                return message;
                            }
                            ThrowException(message, errorContext, errorControl, errorPresenter);
                        }
                        break;
                    default:
                        ThrowException(string.Format("Invalid text content type \"{0}\" while validating the text \"{1}\".", contentType, data), errorContext, errorControl, errorPresenter); // noreturn.
                        break;
                }
            }
            // Null signals success, so callers that do not throw test the result for null.
            return null;
        }

        /// <summary>
        /// Extension form, callable as value.TextHasContent("name"); argumentName becomes the error
        /// context.
        /// </summary>
        public static void TextHasContent(this string text, string argumentName = null, object errorControl = null, object errorPresenter = null)
        {
            if (TextUtils.NoContent(text)) { ThrowException("The text has no content.", argumentName, errorControl, errorPresenter); }
        }

        public static void ObjectHasContent(object obj, string argumentName = null, object errorControl = null, object errorPresenter = null)
        {
            if (obj == null) { ThrowException("The object is missing.", argumentName, errorControl, errorPresenter); }
        }

        public static void ObjectType<TObject>(object obj, string argumentName, object errorControl = null, object errorPresenter = null)
        {
            // ThrowException always throws; the return just makes the null exit explicit.
            // IsInstanceOfType also accepts subclasses and interface implementations, so
            // ObjectType<IList>(new List<int>()) passes.
            if (obj == null) { ThrowException(string.Format("The object whose type must be \"{0}\" is missing.", typeof(TObject).FullName), argumentName, errorControl, errorPresenter); return; }
            if (!typeof(TObject).IsInstanceOfType(obj)) { ThrowException(string.Format("The object of type \"{0}\" must be of type \"{1}\".", obj.GetType().FullName, typeof(TObject).FullName), argumentName, errorControl, errorPresenter); }
        }

        public static void ObjectType<TObject1, TObject2>(object data, string errorContext, object errorControl = null, object errorPresenter = null)
        {
            if (data == null) { ThrowException(string.Format("The object whose type must be \"{0}\" or \"{1}\" is missing.", typeof(TObject1).FullName, typeof(TObject2).FullName), errorContext, errorControl, errorPresenter); return; }
            // Passes when data is an instance of either type.
            if (!typeof(TObject1).IsInstanceOfType(data) && !typeof(TObject2).IsInstanceOfType(data)) { ThrowException(string.Format("The object of type \"{0}\" must be of type \"{1}\" or \"{2}\".", data.GetType().FullName, typeof(TObject1).FullName, typeof(TObject2).FullName), errorContext, errorControl, errorPresenter); }
        }

        public static void StorehouseContains<TObject>(object data, Locator locator, object errorControl = null, object errorPresenter = null)
        {
            // No error context is passed; the locator and type in the message identify the failure
            // instead.
            if (data == null) { ThrowException(string.Format("The storehouse object with the locator \"{0}\" and type \"{1}\" is missing.", locator, typeof(TObject).FullName), null, errorControl, errorPresenter); return; }
            if (!typeof(TObject).IsInstanceOfType(data)) { ThrowException(string.Format("The storehouse object with the locator \"{0}\" must be of type \"{1}\", not \"{2}\".", locator, typeof(TObject).FullName, data.GetType().FullName), null, errorControl, errorPresenter); }
        }

        public static void BufferOrText(object data, string errorContext, object errorControl = null, object errorPresenter = null)
        {
            // This null check gets neither errorControl nor errorPresenter, so null data always
            // raises the plain ValidationException with the context "data".
            ObjectHasContent(data, "data");
            if (!(data is Byte[]) && !(data is String)) { ThrowException(string.Format("The data must be either a buffer or a text, not a \"{0}\".", data.GetType().FullName), errorContext, errorControl, errorPresenter); }
        }

        public static void Array
        (
            System.Array data,
            int sizeMin,
            int sizeMax,
            string errorContext = null,
            object errorControl = null,
            object errorPresenter = null
        )
        {
            // Any negative sizeMin makes null acceptable here, unlike Text, which needs -2 or
            // less.
            if (data == null)
            {
                if (sizeMin < 0) { return; } // optional array.
                ThrowException("The array is missing.", errorContext, errorControl, errorPresenter);
            }

            int count = data.Length;
            // A negative bound turns that side off. For example, sizeMin -1 and sizeMax 3 with 5
            // elements gives "between -1 and 3 elements, but it's 5".
            if
            (
                sizeMin >= 0 && count < sizeMin
                || sizeMax >= 0 && count > sizeMax
            )
            {
                ThrowException(string.Format(InvalidSizeArrayReasonTemplate, sizeMin, sizeMax, count), errorContext, errorControl, errorPresenter);
            }
        }

        public static void ArrayHasContent(System.Array data, string errorContext = null, object errorControl = null, object errorPresenter = null)
        {
            if (ArrayUtils.NoContent(data)) { ThrowException("The array has no content.", errorContext, errorControl, errorPresenter); }
        }

        public static void List
        (
            IKernelObservableList data,
            int sizeMin,
            int sizeMax,
            string errorContext,
            object errorControl = null,
            object errorPresenter = null
        )
        {
            if (data == null)
            {
                // Same rule as for arrays: any negative minimum allows a missing list.
                if (sizeMin < 0) { return; } // optional list.
                ThrowException("The list is missing.", errorContext, errorControl, errorPresenter);
            }

            // Same bound checks as for arrays, with a negative bound turning that side off.
            int count = data.Count;
            if
            (
                sizeMin >= 0 && count < sizeMin
                || sizeMax >= 0 && count > sizeMax
            )
            {
                ThrowException(string.Format(InvalidSizeListReasonTemplate, sizeMin, sizeMax, count), errorContext, errorControl, errorPresenter);
            }
        }

        public static void ListHasContent(IKernelObservableList data, string errorContext = null, object errorControl = null, object errorPresenter = null)
        {
            if (ListUtils.NoContent(data)) { ThrowException("The list has no content.", errorContext, errorControl, errorPresenter); }
        }

        public static void ListHasContent(System.Collections.ICollection data, string errorContext = null, object errorControl = null, object errorPresenter = null)
        {
            if (ListUtils.NoContent(data)) { ThrowException("The list has no content.", errorContext, errorControl, errorPresenter); }
        }

        public static void Integer(int data, int dataMin, int dataMax, string errorContext = null, object errorControl = null, object errorPresenter = null)
        {
            // Both bounds are inclusive, so Integer(10, 1, 10) passes.
            if (data < dataMin || data > dataMax) { ThrowException(string.Format("The integer data {0} is outside the required bounds [{1}...{2}].", data, dataMin, dataMax), errorContext, errorControl, errorPresenter); }
        }

        public static void Integer(long data, long dataMin, long dataMax, string errorContext = null, object errorControl = null, object errorPresenter = null)
        {
            if (data < dataMin || data > dataMax) { ThrowException(string.Format("The integer data {0} is outside the required bounds [{1}...{2}].", data, dataMin, dataMax), errorContext, errorControl, errorPresenter); }
        }

        public static void Integer(UInt64 data, UInt64 dataMin, UInt64 dataMax, string errorContext = null, object errorControl = null, object errorPresenter = null)
        {
            if (data < dataMin || data > dataMax) { ThrowException(string.Format("The integer data {0} is outside the required bounds [{1}...{2}].", data, dataMin, dataMax), errorContext, errorControl, errorPresenter); }
        }

        public static int Integer(string data, int dataMin, int dataMax, string errorContext, object errorControl = null, object errorPresenter = null)
        {
            int value;
            // int.TryParse with the default integer style allows leading and trailing whitespace
            // and a sign, so " -5 " parses to -5.
            bool tried = int.TryParse(data, out value);
            // A parse failure and an out-of-range value give the same message, which shows the raw
            // text.
            if (!tried || value < dataMin || value > dataMax) { ThrowException(string.Format("The integer data {0} is outside the required bounds [{1}...{2}].", data, dataMin, dataMax), errorContext, errorControl, errorPresenter); }
            // Reached only on success, since every failure above throws.
            return value;
        }

        public static void Real(double data, double dataMin, double dataMax, string errorContext, object errorControl = null, object errorPresenter = null)
        {
            if (data < dataMin || data > dataMax) { ThrowException(string.Format("The real data {0} is outside the required bounds [{1}...{2}].", data, dataMin, dataMax), errorContext, errorControl, errorPresenter); }
        }

        public static void Time(DateTime data, DateTime dataMin, DateTime dataMax, string errorContext, object errorControl = null, object errorPresenter = null)
        {
            // DateTime comparison uses ticks and ignores Kind, so local and UTC values compare as
            // if in the same zone.
            if (data < dataMin || data > dataMax) { ThrowException(string.Format("The time {0} is outside the required bounds [{1}...{2}].", data.ToString("yyyy'-'MM'-'dd HH':'mm':'ss"), dataMin.ToString("yyyy'-'MM'-'dd HH':'mm':'ss"), dataMax.ToString("yyyy'-'MM'-'dd HH':'mm':'ss")), errorContext, errorControl, errorPresenter); }
        }

        public static void Date(string data, DateTime dataMin, DateTime dataMax, string errorContext, object errorControl = null, object errorPresenter = null)
        {
            // The ISO-style pattern is tried along with the culture's long and short date
            // patterns; a null provider means the current culture.
            string[] dateFormats = new string[] { "yyyy'-'MM'-'dd", "D", "d" };
            DateTime value = DateTime.MinValue;
            try { value = DateTime.ParseExact(data, dateFormats, null, DateTimeStyles.RoundtripKind); }
            catch (Exception error) { ThrowException(error.Message, errorContext, errorControl, errorPresenter); }
            // Once parsed, the bounds check is shared with Time.
            Time(value, dataMin, dataMax, errorContext, errorControl, errorPresenter);
        }

        public static Exception Unhandled(object data, string errorContext, object errorControl = null, object errorPresenter = null)
        {
            // Always throws. The Exception return lets a caller write throw
            // ValidationUtils.Unhandled(...), for example in a switch default.
            return ThrowException(string.Format("The data \"{0}\" of the \"{1}\" type is invalid.", data, data.GetType().FullName), errorContext, errorControl, errorPresenter);
        }

        //
        // SPECIFIC.
        //

        public static void Password(object password, string errorContext, object errorControl = null, object errorPresenter = null)
        {
            if (TextUtils.NoContent(errorContext)) { errorContext = "Password"; }
            if (password == null) { ThrowException("The password is missing.", errorContext, errorControl, errorPresenter); }
            if (password is Byte[])
            {
                // A buffer password needs at least 32 bytes; a 31-byte buffer fails.
                if (((Byte[])password).Length < 32)
                {
                    ThrowException(string.Format("The buffer password size must be at least {0} bytes.", 32), errorContext, errorControl, errorPresenter);
                }
                return;
            }
            if (password is String)
            {
                // Runs with both bounds at -1, so the Password defaults of 10..100 apply, and
                // throwOnEmpty is true, so any failure throws rather than returning a message.
                Text(password as String, -1, -1, TextValidations.Password, errorContext, errorControl, errorPresenter, true);
                return;
            }
            // Reached only for a non-null value that is neither a buffer nor a text.
            ThrowException(string.Format("The password must be either a buffer or a text, not a \"{0}\".", password.GetType().FullName), errorContext, errorControl, errorPresenter);
        }

        public static bool PasswordConfirm(string password, string confirmationPassword, string errorContext, object errorControl = null, object errorPresenter = null, bool throwIfDifferent = true)
        {
            if (TextUtils.NoContent(errorContext)) { errorContext = "Confirmation password"; }
            if (password == null)
            {
                // Null on both sides counts as confirmed, so calls with neither password set
                // succeed.
                if (confirmationPassword == null) { return true; } // Both are null, so they are confirmed.
                if (!throwIfDifferent) { return false; }
                throw ThrowException("The password is not confirmed.", errorContext, errorControl, errorPresenter);
            }
            if (confirmationPassword == null)
            {
                if (!throwIfDifferent) { return false; }
                throw ThrowException("The password is not confirmed.", errorContext, errorControl, errorPresenter);
            }
            // String == compares ordinally and with case, so "Abc" and "abc" differ.
            if (password == confirmationPassword) { return true; }
            if (!throwIfDifferent) { return false; }
            throw ThrowException("The password is not confirmed.", errorContext, errorControl, errorPresenter);
        }
        public static bool HasPassword(object password, string errorContext)
        {
            // Only presence is checked: an empty buffer or "" gives false, while a text of spaces
            // gives true.
            if (password == null) { return false; } // Missing data.
            if (password is Byte[]) { return ((Byte[])password).Length > 0; }
            if (password is String) { return (String)password != ""; }
            if (TextUtils.NoContent(errorContext)) { errorContext = "Password"; }
            // Thrown directly without control or presenter, so this is always the plain
            // ValidationException; the default context is set only on this path.
            throw new ValidationException(string.Format("The password must be either a buffer or a text, not a \"{0}\".", password.GetType().FullName), null, errorContext); // noreturn.
        }
    }
}
