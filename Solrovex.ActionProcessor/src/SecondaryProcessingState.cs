using System.Text;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor {
    /// <summary>
    /// Contextual information about secondary processing for use in action requests, responses, and progresses.
    /// </summary>
    public class SecondaryProcessingState : IDocument {

        /// <summary>
        /// The backing field for the <see cref="AnErrorHasOccurred"/> property.
        /// </summary>
        bool _AnErrorHasOccurred;

        /// <summary>
        /// The backing field for the <see cref="Subject"/> property.
        /// </summary>
        string _Subject;

        /// <summary>
        /// The backing field for the <see cref="State"/> property.
        /// </summary>
        string _State;

        /// <summary>
        /// The backing field for the <see cref="Message"/> property.
        /// </summary>
        string _Message;

        /// <summary>
        /// Only to be used by code deserialization and similar frameworks.
        /// </summary>
        protected SecondaryProcessingState() { }

        /// <summary>
        /// Constructs a valid instance of this type.
        /// </summary>
        ///
        /// <param name="anErrorHasOccurred">
        /// A boolean that represents whether an error has occured, used as a value for the
        /// <see cref="AnErrorHasOccurred"/> property.
        /// </param>
        ///
        /// <param name="subject">
        /// A string that represents the principle data utilized in the secondary processing, used as a value for
        /// the <see cref="Subject"/> property.
        /// </param>
        ///
        /// <param name="state">
        /// A string that represents the secondary processsing state of the subject, used as a value for the
        /// <see cref="State"/> property.
        /// </param>
        ///
        /// <param name="message">
        /// A string that represents a message that conveys more information about the subject or the state of
        /// secondary processing, used as a value for the <see cref="Message"/> property.
        /// </param>
        ///
        /// <param name="cutTextsToSizeMax">
        /// A boolean that determines whether the passed textual parameters must be cut so as to not exceed their
        /// size limitations..
        /// </param>
        public SecondaryProcessingState(bool anErrorHasOccurred, string subject, string state, string message, bool cutTextsToSizeMax) {
            // The flag is stored as given and never cut, so merged states keep the error even when
            // texts are shortened.
            AnErrorHasOccurred = anErrorHasOccurred;
            if (cutTextsToSizeMax) {
                // Subject and state are capped at 30 characters and message at 500; the last
                // argument differs between them, so copy the values as they stand when adding a
                // field.
                Subject = TextUtils.GetBeginning(subject, 30, false, 1);
                State = TextUtils.GetBeginning(state, 30, false, 1);
                Message = TextUtils.GetBeginning(message, 500, false, 0);
            }
            else {
                // Uncut texts still pass through the property validators, so an oversized or
                // multi-line subject can throw here.
                Subject = subject;
                State = state;
                Message = message;
            }
        }

        /// <summary>
        /// A boolean that represents whether an error has occurred in remote or local secondary preocessing.
        /// </summary>
        [Serialize]
        public bool AnErrorHasOccurred {
            get => _AnErrorHasOccurred;
            protected set => _AnErrorHasOccurred = value;
        }

        /// <summary>
        /// Represents the principle data utilized in the secondary processing. 30 characters or smaller. An example
        /// would be the type name of the action client or service provider.
        /// </summary>
        [Serialize (MustBeDeserialized = false)]
        public string Subject {
            get => _Subject;
            protected set {
                // The limits passed match those for State and Message, so an absent subject is
                // accepted like theirs.
                ValidationUtils.Text(value, -2, -1, TextValidations.SingleLine, nameof(Subject));
                _Subject = value;
            }
        }

        /// <summary>
        /// Represents a small message that indicates the status of secondary processing. An example would be,
        /// "Pending", "Success", "Failure", etc.
        /// </summary>
        [Serialize (MustBeDeserialized = false)]
        public string State {
            get => _State;
            protected set {
                ValidationUtils.Text(value, -2, -1, TextValidations.SingleLine, nameof(State));
                _State = value;
            }
        }

        /// <summary>
        /// Represents a longer message that conveys more information about the subject or the state of secondary processing.
        /// 500 characters are supported.
        /// </summary>
        [Serialize(MustBeDeserialized = false)]
        public string Message {
            get => _Message;
            protected set {
                // Only Message accepts multi-line text; merged output relies on this because it
                // joins entries with line breaks.
                ValidationUtils.Text(value, -2, -1, TextValidations.MultiLine, nameof(Message));
                _Message = value;
            }
        }

        /// <summary>
        /// Merges an array of <see cref="SecondaryProcessingState"/> instances into a single one, cutting texts to
        /// 500 characters.
        /// </summary>
        ///
        /// <param name="secondaryProcessingStates">
        /// An array of <see cref="SecondaryProcessingState"/>.
        /// </param>
        ///
        /// <returns>
        /// A <see cref="SecondaryProcessingState"/> that combines texts and indicates whether an error has
        /// occurred.
        /// </returns>
        public static SecondaryProcessingState Merge(params SecondaryProcessingState[] secondaryProcessingStates) {
            // A null or empty array yields null rather than an empty state, so callers must handle
            // null.
            if (ListUtils.NoContent(secondaryProcessingStates)) {
                return null;
            }

            // Stays true when every entry is null, which also makes the result null.
            bool hasNoContent = true;
            var contentStringBuilder = new StringBuilder();
            bool anErrorHasOccured = false;
            string subject = null;
            string state = null;
            foreach (var secondaryProcessingState in secondaryProcessingStates) {
                if (secondaryProcessingState is null) {
                    continue;
                }
                hasNoContent = false;
                // The latest erroring entry wins subject and state, overriding any earlier
                // non-error choice.
                if (secondaryProcessingState.AnErrorHasOccurred) {
                    anErrorHasOccured = true;
                    subject = secondaryProcessingState.Subject;
                    state = secondaryProcessingState.State;
                }
                else if (TextUtils.NoContent(subject) && !anErrorHasOccured) {
                    subject = secondaryProcessingState.Subject;
                    state = secondaryProcessingState.State;
                }
                // Checked before appending, so the builder can pass 500 characters by one entry;
                // the cut at the end trims it back.
                if (contentStringBuilder.Length < 500) {
                    contentStringBuilder.Append(secondaryProcessingState.Subject);
                    if (TextUtils.HasContent(secondaryProcessingState.State)) {
                        contentStringBuilder.AppendFormat(" {0}", secondaryProcessingState.State);
                    }
                    if (TextUtils.HasContent(secondaryProcessingState.Message)) {
                        contentStringBuilder.AppendFormat(": {0}", secondaryProcessingState.Message);
                    }
                    // AppendLine adds its own newline after the given one, so each entry ends with
                    // a blank line.
                    contentStringBuilder.AppendLine("\n");
                }
            }

            if (hasNoContent) {
                return null;
            }

            // Final cut to the 500-character limit the message supports.
            var mergedMessage = TextUtils.GetBeginning(contentStringBuilder.ToString(), 500, false, 0);
            // Passes true so the chosen subject and state are cut to 30 characters instead of
            // failing validation.
            return new SecondaryProcessingState(anErrorHasOccured, subject, state, mergedMessage, true);
        }
    }
}
