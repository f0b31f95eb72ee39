/*
 * Computes a reflected CRC-32 checksum of a stream using a 256-entry lookup table that is built
 * once and shared by all instances.
 */
using System.IO;

namespace com.entree.utility
{
	public class CRC32
	{
		private const int BUFFER_SIZE = 1024;
		private static object synclock = new object();
		private static uint[] crc32Table = null;

		public CRC32()
		{
			lock(synclock)
			{
				if (crc32Table == null)
				{
					const uint poly  = 0xEDB88320;
					crc32Table = new uint[256];
					for(uint i = 0; i < 256; i++)
					{
						uint crc = i;
						for (uint j = 8; j > 0; j--)
						{
							if ((crc & 1) == 1) 
							{
								crc = (crc >> 1) ^ poly;
							}
							else 
							{
								crc >>= 1;
							}
						}
						crc32Table[i] = crc;
					}
				}
			}
		}

		/// <summary>
		/// Reads from the stream's current position to its end in 1024-byte chunks, starting the
		/// register at all ones and returning its complement.
		/// </summary>
		public uint getCrc32(Stream stream)
		{
			uint crc32Result = uint.MaxValue;
			byte[] buffer = new byte[BUFFER_SIZE];
			int readSize = stream.Read(buffer, 0, BUFFER_SIZE);
			while (readSize > 0)
			{
				for(int i = 0; i < readSize; i ++)
				{
					crc32Result = ((crc32Result) >> 8) ^ crc32Table[(buffer[i]) ^ ((crc32Result) & 0x000000FF)];
				}
				readSize = stream.Read(buffer, 0, BUFFER_SIZE);
			}
			return ~crc32Result;
		}
	}
}
