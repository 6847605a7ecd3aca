namespace Solrovex.Kernel {
	using System.Collections.Generic;
	using Solrovex.Kernel.Serialization;

	/// <summary>
	/// Root type of lower layer implementations of <see cref="Dictionary{TKey,TValue}"/> which are otherwise not implementing <see cref="Dictionary{TKey,TValue}"/>.
	/// </summary>
	public abstract class KernelDictionary<TKey, TItem> : KernelKeyedList<TKey, TItem>, IUnsignable where TItem : class {
		#region Constructors
		protected KernelDictionary() {
		}

		protected KernelDictionary(IEqualityComparer<TKey> comparer) : base(comparer) {
			// Items use the supplied key comparer, so key equality follows it rather than the
			// default.
			Items = new Dictionary<TKey, TItem>(comparer);
		}
		#endregion Constructors
	}
}
