using System;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor
{
    /// <summary>
    /// Represents a configuration for an <see cref="ActionRequest"/> recipient that are stored in the local storehouse
    /// (mutable), and are injected into an <see cref="IActionClient"/> implementation.
    /// </summary>
    public class RecipientAccessStatesManagerConfiguration : IDocument {
        /// <summary>
        /// The backing field for the <see cref="ActionClientRetryScheduleAlg"/> property.
        /// </summary>
        IActionClientRetryScheduleAlg _ActionClientRetryScheduleAlg;

        /// <summary>
        /// The backing field for the <see cref="RecordsCountMax"/> property.
        /// </summary>
        int _RecordsCountMax = 10000;

        /// <summary>
        /// Only to be used by code deserialization and similar frameworks.
        /// </summary>
        protected RecipientAccessStatesManagerConfiguration() { }

        /// <summary>
        /// Constructs a valid instance of this type.
        /// </summary>
        ///
        /// <param name="actionClientRetryScheduleAlg">
        /// An instance that implements <see cref="IActionClientRetryScheduleAlg"/>, used as a value for the
        /// <see cref="ActionClientRetryScheduleAlg"/> property.
        /// </param>
        public RecipientAccessStatesManagerConfiguration(IActionClientRetryScheduleAlg actionClientRetryScheduleAlg) {
            // Goes through the validating setter, so a null algorithm throws.
            ActionClientRetryScheduleAlg = actionClientRetryScheduleAlg;
        }

        /// <summary>
        /// An instance that implements <see cref="IActionClientRetryScheduleAlg"/>. Used as a value for the
        /// <see cref="RecipientAccessStatesManager.RetryScheduleAlg"/> property.
        /// </summary>
        [Serialize (MustBeDeserialized = false)]
        public IActionClientRetryScheduleAlg ActionClientRetryScheduleAlg {
            get => _ActionClientRetryScheduleAlg;
            protected set {
                // Rejects null on explicit assignment; the deserialization callback fills a
                // default instead.
                ValidationUtils.ObjectHasContent(value, nameof(ActionClientRetryScheduleAlg));
                _ActionClientRetryScheduleAlg = value;
            }
        }

        /// <summary>
        /// An integer that represents the maximum number if records is considered fully compacted. Used as a value
        /// for the <see cref="RecipientAccessStatesManager.RecordsCountMax"/> property.
        /// </summary>
        public int RecordsCountMax {
            get => _RecordsCountMax;
            // Public and not serialized, so a changed value is not kept in storage and falls back
            // to 10000.
            set {
                // Must be at least 1.
                ValidationUtils.Integer(value, 1, Int32.MaxValue, nameof(RecordsCountMax));
                _RecordsCountMax = value;
            }
        }

        /// <summary>
        /// Overridable. A callback for after all members are deserialized.
        /// </summary>
        protected virtual void Deserialized() {
            // The algorithm is marked optional for deserialization, so a stored document without
            // it gets the default algorithm here.
            if (ActionClientRetryScheduleAlg == null) {
                ActionClientRetryScheduleAlg = new ActionClientRetryScheduleAlg();
            }
        }
    }
}
