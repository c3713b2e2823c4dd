namespace Galsavio.Communication.Center.Utility
{
    /// <summary>
    /// CRC-32 (polynomial 0xEDB88320, as in zip)
    /// </summary>
    public class CRCGenerator : IChecksum
    {
        private static readonly uint[] _table = CreateTable();
        private uint _crc;

        private static uint[] CreateTable()
        {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        public long Value
        {
            get { return _crc; }
        }

        public void Reset()
        {
            _crc = 0;
        }

        public void Update(int bval)
        {
            Update(new byte[] { (byte)bval }, 0, 1);
        }

        public void Update(byte[] buffer)
        {
            Update(buffer, 0, buffer.Length);
        }

        public void Update(byte[] buf, int off, int len)
        {
            _crc = ~_crc;
            for (int i = off; i < off + len; i++)
                _crc = _table[(_crc ^ buf[i]) & 0xFF] ^ (_crc >> 8);
            _crc = ~_crc;
        }
    }
}
