using Solrovex.Cloning;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor
{
    /// <summary>
    /// An action client manager has no callbacks or affects in terms of add or stop actions.
    /// </summary>
    public class DummyActionClientManager : IActionClientManager, Kernel.Cloning.IUnclonable, IUnserializable
    {
        /// <summary>
        /// A non-null <see cref="DummyRecipientAccessStatesManager"/> to be returned by
        /// the <see cref="RecipientAccessStatesManager"/> property.
        /// </summary>
        IRecipientAccessStatesManager _RecipientAccessStatesManager = new DummyRecipientAccessStatesManager();

        /// <summary>
        /// No callback with no action taken.
        /// </summary>
        public DummyActionClientManager() { /* Left empty. */ }

        /// <summary>
        /// An instance of <see cref="DummyRecipientAccessStatesManager"/>, used as a value for the
        /// <see cref="RecipientAccessStatesManager"/> property.
        /// </summary>
        public IRecipientAccessStatesManager RecipientAccessStatesManager =>
            _RecipientAccessStatesManager;

        /// <summary>
        /// No action taken.
        /// </summary>
        public void Add(Locator requestLocator, bool ignoreScheduler) { }

        /// <summary>
        /// No action taken.
        /// </summary>
        public void Add(Locators requestLocators, bool ignoreScheduler) { }

        /// <summary>
        /// No action taken.
        /// </summary>
        public void Stop() { }

        /// <summary>
        /// No action taken.
        /// </summary>
        public void StopRequests(Locators requestLocators) { }
    }
}
