using System;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.PeerDocuments
{
    /// <summary>
    /// Short alias for an account, stored lower-case and without whitespace.
    /// </summary>
    public class AccountAlias : IDocument, ITextualFormContainer
    {

        #region Constants

        /// <summary>
        /// At most 6 letters or digits of the remote name go into a composed alias.
        /// </summary>
        public const int ComposedAliasRemoteEntityNameSizeMax = 6;

        /// <summary>
        /// Minimum size of the remote entity name before the whitespace in the textual form of the
        /// alias.
        /// </summary>
        /// <remarks>
        /// It is assumed that the name of the local entity has a size of 0, so this size is the
        /// minimum size that the name of the remote entity must have.
        /// </remarks>
        public static readonly int ComposedAliasRemoteEntityNameSizeMinBeforeWhitespace = 4 - ComposedAliasTextualFormPrefix.Length;


        /// <summary>
        /// With the 4-character minimum this gives 3, the shortest remote abbreviation before
        /// whitespace.
        /// </summary>
        public const string ComposedAliasTextualFormPrefix = "@";

        public const string ComposedAliasTextualFormTemplate = "@{0}{1}";

        #endregion


        #region Properties

        [Serialize]
        public string TextualForm
        {
            get { return _TextualForm; }
            set
            {
                // The value is validated before lower-casing, then stored lower-case, so aliases
                // compare equal regardless of the case they were given in.
                ValidationUtils.Text(value, -2, -1, TextValidations.NoWhitespace, "TextualForm");
                _TextualForm = value?.ToLowerInvariant();
            }
        }
        private string _TextualForm;

        #endregion


        #region Methods

        public static bool HasContent(AccountAlias accountAlias)
        {
            return accountAlias != null && TextUtils.HasContent(accountAlias.TextualForm);
        }


        public static bool NoContent(AccountAlias accountAlias)
        {
            return accountAlias == null || TextUtils.NoContent(accountAlias.TextualForm);
        }


        /// <summary>
        /// Two empty or null aliases are never equal, so a missing alias never matches another
        /// missing one.
        /// </summary>
        public static bool Equals(AccountAlias accountAlias1, AccountAlias accountAlias2)
        {
            if (NoContent(accountAlias1) || NoContent(accountAlias2)) return false;

            return TextUtils.Equals(accountAlias1.TextualForm, accountAlias2.TextualForm);
        }


        public static bool Equals(string accountAlias1, string accountAlias2)
        {
            if (TextUtils.NoContent(accountAlias1) || TextUtils.NoContent(accountAlias2)) return false;

            return TextUtils.Equals(accountAlias1, accountAlias2);
        }
        #endregion


        #region Public constructors

        public AccountAlias() { }


        public AccountAlias(string textualForm)
        {
            TextualForm = textualForm;
        }


        /// <summary>
        /// Takes the first word as the alias only when the message starts with it and whitespace
        /// follows; a message with no whitespace or a first word under 4 characters yields null and
        /// index 0.
        /// </summary>
        public static string GetTextualFormFromPostMessage(string message, out int indexOfMessageWithoutAlias)
        {
            indexOfMessageWithoutAlias = 0;

            // Get the non-whitespace characters at the beginning of the message text.
            if (TextUtils.NoContent(message)) return null;

            int indexOfWhitespace = TextUtils.IndexOfWhitespace(message, 0);
            if (indexOfWhitespace <= 0) return null;
            if (indexOfWhitespace < 4) return null;

            string textualForm = message.Substring(0, indexOfWhitespace);

            // Verify that the potential alias is valid.
            if (TextUtils.HasContent(ValidationUtils.Text(textualForm, -2, -1, TextValidations.NoWhitespace, null, null, null, false))) return null; // Invalid alias

            // Index of the first character after the alias and the following whitespace, where the
            // rest of the message begins.
            indexOfMessageWithoutAlias = TextUtils.IndexOfNonWhitespace(message, indexOfWhitespace);

            return textualForm;
        }


        public static AccountAlias FromPostMessage(string message)
        {
            int indexOfMessageWithoutAlias;
            string textualForm = GetTextualFormFromPostMessage(message, out indexOfMessageWithoutAlias);

            if (TextUtils.NoContent(textualForm)) return null;

            return new AccountAlias(textualForm);
        }


        /// <summary>
        /// Without an alias the message is returned unchanged; otherwise the rest after the alias
        /// is trimmed.
        /// </summary>
        public static AccountAlias FromPostMessage(string message, out string messageWithoutAlias)
        {
            int indexOfMessageWithoutAlias;
            string textualForm = GetTextualFormFromPostMessage(message, out indexOfMessageWithoutAlias);

            if (TextUtils.NoContent(textualForm))
            {
                messageWithoutAlias = message;
                return null;
            }

            messageWithoutAlias = indexOfMessageWithoutAlias >= 0 ? message.Substring(indexOfMessageWithoutAlias).Trim() : null;

            return new AccountAlias(textualForm);
        }


        public static AccountAlias FromLocalAndRemoteEntityNames(string localEntityName, string remoteEntityName)
        {
            ValidationUtils.TextHasContent(localEntityName, "localEntityName");
            ValidationUtils.TextHasContent(remoteEntityName, "remoteEntityName");

            // Purposefully ignore the name of the local entity in order to protect the local entity from being
            // to be identified by alias deterministic hashing attacks.
            string remoteEntityNameAbbrev = TextUtils.GetBeginningLettersAndDigits(remoteEntityName, ComposedAliasRemoteEntityNameSizeMax, ComposedAliasRemoteEntityNameSizeMinBeforeWhitespace);

            string textualForm = String.Format(ComposedAliasTextualFormTemplate, "", remoteEntityNameAbbrev);

            // A remote abbreviation under 3 characters gives an empty alias instead of throwing.
            if (textualForm.Length < 4) return new AccountAlias(); // 4 is the minimum size of the textual form of an alias (assuming that the local entity name is this empty string).

            return new AccountAlias(textualForm);
        }

        #endregion
    }
}
