/*
 * Marks a property as a speckle filter under one required identifier, which Sheaf reads by
 * reflection to list identifiers or to build filters from property values. Only one may be placed
 * on a property.
 */
using System;
using Solrovex.Kernel;

namespace Solrovex.CoreDocuments
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public class SpeckleFilterAttribute: Attribute
    {
		private SpeckleFilterIdentifier _Identifier;
		
		
		
		protected SpeckleFilterAttribute()
		{
		}
		
		
		public SpeckleFilterAttribute(SpeckleFilterIdentifier identifier)
		{
			this.Identifier = identifier;
		}


        public SpeckleFilterAttribute(string compositeIdentifier)
		{
            this.Identifier = new SpeckleFilterIdentifier(compositeIdentifier);
		}
    

		
		public SpeckleFilterIdentifier Identifier
		{
			get { return this._Identifier; }
			protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(Identifier));
				this._Identifier = value;
			}
		}
    }
}
