/*
 * Computes a 32-bit hash of a string or a byte array. It mixes the input into a running value in
 * 4-byte little-endian blocks, then folds in the byte count and applies a final mixing step. The
 * string overload hashes the UTF-8 bytes and treats null as an empty string.
 */
using System;
using System.Linq;
using System.Text;
using UnityEngine;

namespace UnityGameEngine.Utilities
{
    public static class MurMurHash3
    {
        const UInt32 seed = 0x90;

        public static Int32 Hash(string input)
        {
	        return Hash(Encoding.UTF8.GetBytes(input ?? string.Empty));
        }

        public static Int32 Hash(Byte[] bytes)
        {
	        var h1 = seed;
	        UInt32 k1 = 0;

	        UInt32 c1 = 0xcc9e2d51;
	        UInt32 c2 = 0x1b873593;

	        UInt32 length = 0;

	        for (int currentIndex = 0; currentIndex < bytes.Length; currentIndex += 4) // Only read 4 bytes with each iteration.
	        {
		        // Only the last pass can have fewer than 4 bytes. For example, 6 bytes give one
		        // full block and then a 2-byte tail, and the tail is XORed into h1 without the
		        // rotate and multiply-add that a full block gets.
		        var numBytes = Math.Min(4, bytes.Length - currentIndex);

		        length += (uint) numBytes;
		        switch (numBytes)
		        {
			        case 4:
				        k1 = (UInt32) (bytes[currentIndex] |
				                       (UInt32) bytes[currentIndex + 1] << 8 |
				                       (UInt32) bytes[currentIndex + 2] << 16 |
				                       (UInt32) bytes[currentIndex + 3] << 24);

				        k1 *= c1;
				        k1 = rotl32(k1, 15);
				        k1 *= c2;

				        h1 ^= k1;
				        h1 = rotl32(h1, 13);
				        h1 = h1 * 5 + 0xe6546b64;
				        break;
			        case 3:
				        k1 = (UInt32) (bytes[currentIndex] |
				                       (UInt32) bytes[currentIndex + 1] << 8 |
				                       (UInt32) bytes[currentIndex + 2] << 16);

				        k1 *= c1;
				        k1 = rotl32(k1, 15);
				        k1 *= c2;
				        h1 ^= k1;
				        break;
			        case 2:
				        k1 = (UInt32) (bytes[currentIndex] | (UInt32) bytes[currentIndex + 1] << 8);

				        k1 *= c1;
				        k1 = rotl32(k1, 15);
				        k1 *= c2;
				        h1 ^= k1;
				        break;
			        case 1:
				        k1 = bytes[currentIndex];

				        k1 *= c1;
				        k1 = rotl32(k1, 15);
				        k1 *= c2;
				        h1 ^= k1;
				        break;
		        }
	        }

	        // Here length equals bytes.Length. This is what separates inputs such as {1} and {1,
	        // 0}, whose tails give the same k1.
	        h1 ^= length;
	        h1 = fmix(h1);

	        unchecked //ignore overflow
	        {
		        // The cast keeps the bits, so values above Int32.MaxValue come out negative; for
		        // example, 0xFFFFFFFF becomes -1.
		        return (Int32) h1;
	        }
        }

        private static UInt32 rotl32(UInt32 x, byte r)
        {
	        // Rotates left by r bits, where r must be 1 to 31; for example, rotl32(0x80000001, 1)
	        // gives 0x00000003.
	        return (x << r) | (x >> (32 - r));
        }

        private static UInt32 fmix(UInt32 h)
        {
	        h ^= h >> 16;
	        h *= 0x85ebca6b;
	        h ^= h >> 13;
	        h *= 0xc2b2ae35;
	        h ^= h >> 16;

	        return h;
        }
    }
}
