// Stand-in for the maker's ContactCenter socket library: the CRC-32 (IEEE 802.3) of data sent to and from the CCA server.
namespace ContactCenter
{
    public class Crc32
    {
        private static readonly uint[] Table = BuildTable();

        public uint CrcValue { get; private set; }

        public uint ComputeHash(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            if (data != null)
                foreach (byte b in data)
                    crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            CrcValue = ~crc;
            return CrcValue;
        }

        private static uint[] BuildTable()
        {
            uint[] table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[i] = c;
            }
            return table;
        }
    }
}
