using System;

namespace PC81
{
    /// <summary>
    /// CRC-32 (IEEE 802.3). The last 4 bytes of the buffer are left out: they hold the CRC itself,
    /// so the writer (still zero there) and the reader (CRC there) get the same value.
    /// </summary>
    public class crc32
    {
        private static readonly uint[] table = makeTable();

        private static uint[] makeTable()
        {
            uint[] t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                {
                    c = ((c & 1) != 0) ? (0xEDB88320 ^ (c >> 1)) : (c >> 1);
                }
                t[i] = c;
            }
            return t;
        }

        public uint ComputeChecksum(byte[] bytes)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < bytes.Length - 4; i++)
            {
                crc = table[(crc ^ bytes[i]) & 0xFF] ^ (crc >> 8);
            }
            return ~crc;
        }

        // Та же сумма, 4 байта, младший первым
        public byte[] ComputeChecksumBytes(byte[] bytes)
        {
            return BitConverter.GetBytes(ComputeChecksum(bytes));
        }
    }
}
