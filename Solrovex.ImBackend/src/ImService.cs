/*
 * Empty action service type; StorehouseModel registers its full type name as the only allowed
 * service.
 */
using Solrovex.ActionProcessor;
using Solrovex.ActionService;
using Solrovex.Kernel;

namespace Solrovex.ImBackend {
	public class ImService : StarkActionService {

		//Constructors...

		protected ImService() { }
	}
}
