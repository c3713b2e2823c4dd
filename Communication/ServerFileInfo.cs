/*
 * Pairs a server FileInfo with a CRC checksum supplied by the caller; the transfer helpers compare
 * checksum and file length against device records, and ToString yields the full path.
 */
using System.IO;

namespace Communication
{
    internal class ServerFileInfo
    {
        private FileInfo _fileInfo;
        private long _crcChecksum;

        internal ServerFileInfo(FileInfo file, long crcCheckSum)
        {
            _fileInfo = file;
            _crcChecksum = crcCheckSum;
        }

        internal FileInfo FileInfo
        {
            get { return _fileInfo; }
        }

        internal long CrcChecksum
        {
            get { return _crcChecksum; }
        }

        public override string ToString()
        {
            return _fileInfo.FullName;
        }
    }
}
