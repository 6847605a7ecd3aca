/*
 * Base for MAC algorithms built on a required hash algorithm, whose bit and byte sizes come from
 * that hash, while subclasses supply the keyed stream worker. Compute encodes each data item,
 * feeds all of them through one worker and returns that worker's final tag.
 */
using System;
using Solrovex.Crypto.Hash;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Crypto.Mac {
	public abstract class MacAlg: IImmutableAlgorithm, IDocument, IPortableType {
		private HashAlg _HashAlg;

		public abstract DateTime ExpirationTime { get; }

		protected MacAlg () { }

		protected MacAlg (HashAlg hashAlg) {
			this.HashAlg = hashAlg;
		}

		public int AlgSizeBits => this.HashAlg.AlgSizeBits;

		public int AlgSizeBytes => this.HashAlg.AlgSizeBytes;

		[Serialize]
		public HashAlg HashAlg {
			get => this._HashAlg;
			protected set {
				ValidationUtils.ObjectHasContent (value, "HashAlg");
				this._HashAlg = value;
			}
		}

		/// <summary>
		/// Each item is encoded with the given text encoding, or the deep default when it is null.
		/// With includeDataSize, each item is preceded by its byte length as an 8-byte long in
		/// BitConverter's machine byte order, so splitting the same bytes differently between items
		/// changes the MAC input.
		/// </summary>
		public byte[] Compute (byte[] key, TextEncoding textEncoding, bool includeDataSize, params object[] datas) {
			ValidationUtils.ArrayHasContent (datas, "datas");
			if (textEncoding == null) {
				textEncoding = KernelUtils.GetDeepTextEncoding ();
			}
			MacAlgStreamWorker streamWorker = this.CreateStreamWorker (key);
			int dataLength = datas.Length;
			for (int a = 0; a < dataLength; a++) {
				object data = datas[ a ];
				ValidationUtils.ObjectHasContent (data, $"datas[ {a} ]");
				byte[] dataBuffer = ScalarEncoder.ValueToBuffer (data, textEncoding, true);
				if (includeDataSize) {
					byte[] sizeBuffer = BitConverter.GetBytes ( (long)dataBuffer.Length );
					streamWorker.Process (sizeBuffer);
				}
				streamWorker.Process (dataBuffer);
			}
			return streamWorker.ProcessFinal ();
		}

		public abstract MacAlgStreamWorker CreateStreamWorker (byte[] key);

	}
}
