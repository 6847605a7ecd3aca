/*
 * Class-only, single-use view registration attribute that passes its sort key on to
 * ViewRegistrationAttribute.
 */
using System;

using Solrovex.Controls;
using Solrovex.Kernel;

namespace Solrovex.ImBackend {
	[AttributeUsage( AttributeTargets.Class, AllowMultiple = false )]
	public class FunctionViewRegistrationAttribute : ViewRegistrationAttribute {
		protected FunctionViewRegistrationAttribute() {
		}

		public FunctionViewRegistrationAttribute( string sortKey ) :
			base( sortKey ) {
		}
	}
}
