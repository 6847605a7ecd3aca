/*
 * Adapts BufferUtils into a content-based comparer for byte arrays, shared through one static
 * instance. Hashes come from ComputeChecksum32, so buffers that Equals treats as equal by content
 * always hash alike.
 */
namespace Solrovex.Kernel
{
    public class BufferComparer : IItemEqualityComparer<byte[]>
    {
        public static BufferComparer Instance
        {
            get
            {
                return _Instance;
            }
        }
      
        private static readonly BufferComparer _Instance = new BufferComparer();

        public int GetHashCode(byte[] buffer)
        {
            return BufferUtils.ComputeChecksum32(buffer);
        }

        public bool Equals(byte[] buffer1, byte[] buffer2)
        {
            return BufferUtils.Equals(buffer1, buffer2);
        }

        public int Compare(byte[] buffer1, byte[] buffer2)
        {
            // Passes on BufferUtils.Compare's raw byte or length difference, not just -1, 0 or 1.
            return BufferUtils.Compare(buffer1, buffer2);
        }
    }
}
