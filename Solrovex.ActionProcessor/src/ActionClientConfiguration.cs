namespace Solrovex.ActionProcessor
{
    /// <summary>
    /// Represents a configuration for an action client that are stored in the local storehouse (mutable), and 
    /// are injected into an action client (see <see cref="IActionProcessor{TResultValue, TPrimaryValue}"/>).
    /// </summary>
    public class ActionClientConfiguration : Kernel.Serialization.IDocument
    {
        /// <summary>
        /// The backing field for the <see cref="RecipientAccessStatesManager"/> property.
        /// </summary>
        RecipientAccessStatesManagerConfiguration _RecipientAccessStatesManager;

        /// <summary>
        /// Only to be used by code deserialization and similar frameworks.
        /// </summary>
        protected ActionClientConfiguration() { }

        /// <summary>
        /// Constructs a valid instance of this type.
        /// </summary>
        ///
        /// <param name="recipientAccessStatesManager">
        /// An instance of <see cref="RecipientAccessStatesManagerConfiguration"/> used as a value for the 
        /// <see cref="RecipientAccessStatesManager"/> property.
        /// </param>
        public ActionClientConfiguration(RecipientAccessStatesManagerConfiguration recipientAccessStatesManager)
        {
            // The setter validates content, so construction fails here if the configuration is
            // missing rather than later when a client reads it.
            RecipientAccessStatesManager = recipientAccessStatesManager;
        }

        /// <summary>
        /// An instance of <see cref="RecipientAccessStatesManagerConfiguration"/> used as a value for the 
        /// <see cref="IActionClient.RecipientAccessStatesManager"/> property.
        /// </summary>
        [Kernel.Serialization.Serialize]
        public RecipientAccessStatesManagerConfiguration RecipientAccessStatesManager
        {
            // Deserialization goes through the protected setter, so a stored document without this
            // member cannot produce an instance with a null value.
            get => _RecipientAccessStatesManager;
            protected set
            {
                // Runs before the field is written, so a rejected value leaves the previous one in
                // place.
                Kernel.ValidationUtils.ObjectHasContent(value, nameof(RecipientAccessStatesManager));
                _RecipientAccessStatesManager = value;
            }
        }
    }
}
