namespace Solrovex.Kernel {
	/// <summary>
	/// Lower layer <see cref="KernelSortedList{TKeyType,TItemType}"/> of byte arrays sorted by the <see cref="byte"/> array bytes themselves.
	/// </summary>
	public class Buffers : KernelSortedList<byte[], byte[]> {
		/// <summary>
		/// Initializes a new instance of the <see cref="Buffers"/> class.
		/// </summary>
		public Buffers() : base(BufferComparer.Instance) {
		}

		/// <summary>
		/// Gets the value of the key associated with <paramref name="item"/>.
		/// </summary>
		public override byte[] GetKey(byte[] item) {
			// Rejects null or empty arrays, since the array itself is the sort key.
			ValidationUtils.ArrayHasContent(item, nameof(item));
			return item;
		}
	}
}
