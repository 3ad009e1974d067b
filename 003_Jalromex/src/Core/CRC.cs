namespace Jalromex.Core
{
	/// <summary>
	/// CRC-32 (the IEEE polynomial, reflected, as zip uses) of a string's characters, for cache
	/// keys and ids.
	/// </summary>
	public static class CRC
	{
		private static uint[] mTable = MakeTable();

		private static uint[] MakeTable()
		{
			uint[] table = new uint[256];
			for (uint n = 0; n < 256; n++)
			{
				uint c = n;
				for (int k = 0; k < 8; k++)
					c = ((c & 1) != 0) ? 0xEDB88320 ^ (c >> 1) : c >> 1;
				table[n] = c;
			}
			return table;
		}

		/// <summary>
		/// Each character contributes its low byte, so ASCII text gives the usual CRC-32.
		/// </summary>
		public static long GetCrc32(string text)
		{
			uint crc = 0xFFFFFFFF;
			foreach (char ch in text)
				crc = mTable[(crc ^ (byte)ch) & 0xFF] ^ (crc >> 8);
			return crc ^ 0xFFFFFFFF;
		}
	}
}
