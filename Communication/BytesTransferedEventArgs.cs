/*
 * Immutable event data for transfer progress: a remote file name, the bytes transferred so far and
 * the total file size, all set once in the constructor.
 */
using System;

namespace Communication
{
    public class BytesTransferedEventArgs : EventArgs
    {
        private long _bytesTransfered;
        private long _fileSize;
        private string _remoteFile;

        /// <summary>
        /// The parameter order (name, transferred, size) differs from the field order, and nothing
        /// checks that bytesTransfered stays within filesize.
        /// </summary>
        public BytesTransferedEventArgs(string remoteFile, long bytesTransfered, long filesize)
        {
            _bytesTransfered = bytesTransfered;
            _remoteFile = remoteFile;
            _fileSize = filesize;
        }

        public long BytesTransfered
        {
            get { return _bytesTransfered; }
        }

        public long FileSize
        {
            get { return _fileSize; }
        }

        public string RemoteFile
        {
            get { return _remoteFile; }
        }
    }
}
