namespace Solrovex.Kernel {
	/// <summary>
	/// Lower layer <see cref="KernelSortedList{TKeyType,TItemType}"/> of strings sorted using a case-insensitive comparison of the given strings.
	/// </summary>
	public class Strings : KernelSortedList<string, string> {
		/// <summary>
		/// Initializes a new instance of the <see cref="Strings"/> class.
		/// </summary>
		public Strings() : base(StringInsensitiveComparer.Instance) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Strings"/> class with the specified strings.
		/// </summary>
		public Strings(string[] texts) : this() {
			// A null array throws; each element still goes through the validation on add.
			ValidationUtils.ObjectHasContent(texts, nameof(texts));
			foreach (var text in texts)
				Add(text);
		}
		protected override void ValidateAddOrUpdate(string item) {
			// Null or empty strings cannot be added.
			ValidationUtils.TextHasContent(item, nameof(item));
		}

		/// <summary>
		/// Gets the value of the key associated with <paramref name="item"/>.
		/// </summary>
		public override string GetKey(string item) {
			// The string itself is the key, compared without regard to case.
			ValidationUtils.TextHasContent(item, nameof(item));
			return item;
		}

		/// <summary>
		///  Copies the elements from this list to a new array.
		/// </summary>
		public string[] ToArray() {
			var result = new string[Count];
			int index = 0;
			foreach (var text in this) {
				result[index] = text;
				// The index cannot exceed Count, so checked only guards against the list changing
				// during enumeration.
				checked { ++index; }
			}
			return result;
		}
	}
}
