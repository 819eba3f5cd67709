/*
 * Hashes a byte prefix to 32 bits: whole four-byte words are mixed in one by one, the one to three
 * leftover bytes are folded in, and a final shift-multiply step spreads the bits.
 */
namespace Dratavo.MurmurHash
{
    /// <summary>
    /// Standard 32-bit MurmurHash2 (m = 0x5bd1e995, r = 24, little-endian).
    /// </summary>
    public static class MurmurHash2
    {
        /// <summary>
        /// Hashes the first length bytes of data; the array is not changed.
        /// </summary>
        public static uint GetHashCode(ref byte[] data, int length, uint seed)
        {
            const uint m = 0x5bd1e995;
            const int r = 24;
            // unchecked lets the multiplications wrap modulo 2^32 instead of throwing in a checked
            // build.
            unchecked
            {
                // Mixing in the length means equal leading bytes with different lengths start from
                // different states.
                uint h = seed ^ (uint)length;
                int i = 0;
                for (; length - i >= 4; i += 4)
                {
                    // Each block is read little-endian, so bytes 01 02 03 04 give 0x04030201.
                    uint k = (uint)(data[i] | data[i + 1] << 8 | data[i + 2] << 16 | data[i + 3] << 24);
                    k *= m;
                    k ^= k >> r;
                    k *= m;
                    h *= m;
                    h ^= k;
                }
                // Leftover bytes fall through: 3 left folds in bytes i+2, i+1 and i; no leftover
                // skips the multiply.
                switch (length - i)
                {
                    case 3:
                        h ^= (uint)data[i + 2] << 16;
                        goto case 2;
                    case 2:
                        h ^= (uint)data[i + 1] << 8;
                        goto case 1;
                    case 1:
                        h ^= data[i];
                        h *= m;
                        break;
                }
                h ^= h >> 13;
                h *= m;
                h ^= h >> 15;
                return h;
            }
        }
    }
}
