/*
 * Computes a CRC-32 checksum of a byte array using a 256-entry lookup table built once, so each
 * byte costs one lookup, a shift and an XOR.
 */
namespace MelnoTec.Common
{
	/// <summary>
	/// Standard IEEE CRC-32 (reflected polynomial 0xEDB88320).
	/// </summary>
	public static class CRC32
	{
		private static readonly uint[] table = CreateTable();

		public static uint Compute(byte[] data)
		{
			// Starting from all ones and inverting at the end makes an empty array give 0.
			uint crc = 0xFFFFFFFF;
			foreach (byte b in data)
			{
				crc = table[(crc ^ b) & 0xFF] ^ (crc >> 8);
			}
			return ~crc;
		}

		private static uint[] CreateTable()
		{
			uint[] result = new uint[256];
			for (uint n = 0; n < 256; n++)
			{
				uint c = n;
				for (int k = 0; k < 8; k++)
				{
					c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
				}
				result[n] = c;
			}
			return result;
		}
	}
}
