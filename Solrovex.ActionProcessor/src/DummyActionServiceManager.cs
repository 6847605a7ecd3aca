/*
 * Inactive manager implementation. It reports the peer offline, no UPN resolvers and a
 * not-registered state, and its stop methods return at once.
 */
using Solrovex.Kernel;
using Solrovex.Kernel.Cloning;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor;

public class DummyActionServiceManager : IActionServiceManager, IUnclonable, IUnserializable
{
    public bool PeerIsOnline => false;
    public bool UseUpnResolvers => false;



    public ActionServiceManagerStates AreAllRegisteredAndListening() => ActionServiceManagerStates.OneNotRegisteredOrListening;
    public void Stop() { }
    public void StopRequests(Locators requestLocators) { }
}
