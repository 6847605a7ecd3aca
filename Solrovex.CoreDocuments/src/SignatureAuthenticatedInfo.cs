using System;

using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.CoreDocuments
{
	/// <summary>
	/// Signed metadata stored next to a signature; its serialized form is covered by the signature
	/// MAC.
	/// </summary>
	public class SignatureAuthenticatedInfo: IExpirableAlgorithm
	{
		#region Fields

		/// <summary>
		/// Set to the UTC time at construction; a deserialized instance gets the stored time
		/// through the protected setter.
		/// </summary>
		private DateTime _CreationTime = DateTime.UtcNow;

		#endregion

		#region Construction

		public SignatureAuthenticatedInfo()
		{
		}

		#endregion

		#region Properties

		public virtual DateTime ExpirationTime
		{
			// Never expires by itself, so a signature's expiry comes from its algorithms.
			get { return DateTime.MaxValue; }
		}

		/// <summary>
		/// Get the time that this document instance was created from a UTC perspective.
		/// </summary> 
		[Serialize]
		public DateTime CreationTime
		{
			get { return _CreationTime; }
			protected set { _CreationTime = value; }
		}

		#endregion
	}
}
