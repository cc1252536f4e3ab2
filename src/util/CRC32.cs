/*
 * Computes the standard reflected CRC-32 of a byte array. The constructor fills a 256-entry lookup
 * table once. Each checksum then walks the bytes from an offset to the end with one table lookup
 * per byte, starting from all ones and inverting the result.
 */
using System;

namespace corelib.util
{
    public class CRC32
    {
        private UInt32[] table;

        /// <summary>
        /// An offset at or past the end gives 0, since ~0xffffffff is 0.
        /// </summary>
        public UInt32 ComputeChecksum(byte[] bytes, int offset = 0)
        {
            UInt32 crc = 0xffffffff;
            for (int i = offset; i < bytes.Length; ++i)
            {
                byte index = (byte)(((crc) & 0xff) ^ bytes[i]);
                crc = (crc >> 8) ^ table[index];
            }
            return ~crc;
        }

        public byte[] ComputeChecksumBytes(byte[] bytes, int offset)
        {
            // BitConverter gives the four bytes in the machine's byte order.
            return BitConverter.GetBytes(ComputeChecksum(bytes, offset));
        }

        public CRC32()
        {
            // This is the official polynomial used by CRC32 in PKZip.
            // Often the polynomial is shown reversed as 0x04C11DB7.
            UInt32 polynomial = 0xEDB88320;

            table = new UInt32[256];
            UInt32 temp = 0;
            // Each entry is the result of eight shift-and-xor steps on its byte value, so entry 0
            // stays 0.
            for (UInt32 i = 0; i < table.Length; ++i)
            {
                temp = i;
                for (int j = 8; j > 0; --j)
                {
                    if ((temp & 1) == 1)
                    {
                        temp = (temp >> 1) ^ polynomial;
                    }
                    else
                    {
                        temp >>= 1;
                    }
                }
                table[i] = temp;
            }
        }
    }
}
