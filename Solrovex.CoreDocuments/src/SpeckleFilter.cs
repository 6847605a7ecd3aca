/*
 * Pairs a required filter identifier with a value that must be null or a scalar, as judged by
 * ScalarEncoder.IsScalar. Both are serialized. The string constructor builds the identifier from
 * the composite string through SpeckleFilterIdentifier.
 */
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.CoreDocuments
{
	public class SpeckleFilter
	{
		private SpeckleFilterIdentifier _Identifier;
		private object _Value;
		
		
		
		protected SpeckleFilter()
        {
        }
		
		
		/// <summary>
		/// Leaves Value null, which the setter would also accept.
		/// </summary>
		public SpeckleFilter(SpeckleFilterIdentifier identifier)
        {
            this.Identifier = identifier;
        }


        public SpeckleFilter(SpeckleFilterIdentifier identifier, object value)
        {
            this.Identifier = identifier;
            this.Value = value;
        }


		public SpeckleFilter(string compositeIdentifier, object value)
        {
            this.Identifier = new SpeckleFilterIdentifier(compositeIdentifier);
            this.Value = value;
        }
    

		
		[Serialize]
        public SpeckleFilterIdentifier Identifier
        {
            get { return this._Identifier; }
			protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(Identifier));
                this._Identifier = value;
			}
		}
		
		[Serialize]
        public object Value
        {
            get { return this._Value; }
            protected set
            {
                // Null passes, which lets CollectSpeckleFilters record a property whose value is
                // unset. Any other non-scalar type is rejected, with its full type name in the
                // message.
                if ((value != null) && (!ScalarEncoder.IsScalar(value)))
                    throw new ValidationException(string.Format("The type \"{0}\" is not allowed for speckle filters values.", value.GetType().FullName));
				this._Value = value;
			}
		}
	}
}
