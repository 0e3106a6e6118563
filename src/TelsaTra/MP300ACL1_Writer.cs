using System.IO;

namespace TelsaTra {
    /// <summary>
    /// Writes the raw copy and the MPLog output of an ACL1 analysis.
    /// </summary>
    public class MP300ACL1_Writer {
        private Stream _outStreamRaw;
        private long _headerPosition;

        public Stream OutStreamMplogData { get; private set; }

        public void SetStreamMpLog(Stream stream) {
            OutStreamMplogData = stream;
        }

        public void SetMplogFileName(string fileName) {
            OutStreamMplogData = new FileStream(fileName, FileMode.Create);
        }

        public void SetRawLogFileName(string fileName) {
            _outStreamRaw = new FileStream(fileName, FileMode.Create);
        }

        public void SetDataRaw(byte[] data, int offset, int count) {
            if (_outStreamRaw != null)
                _outStreamRaw.Write(data, offset, count);
        }

        /// <summary>
        /// Appends the data; for a header, its position is kept for UpdateHeader.
        /// </summary>
        public void SetDataMplog(byte[] data, bool isHeader) {
            if (isHeader)
                _headerPosition = OutStreamMplogData.Position;
            OutStreamMplogData.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Writes over the last header written, then goes back to the end. Every caller passes
        /// false as the flag, and it changes nothing.
        /// </summary>
        public void UpdateHeader(byte[] header, bool isEndHeader) {
            long endPosition = OutStreamMplogData.Position;
            OutStreamMplogData.Position = _headerPosition;
            OutStreamMplogData.Write(header, 0, header.Length);
            OutStreamMplogData.Position = endPosition;
        }

        public void CloseWriter() {
            if (_outStreamRaw != null)
                _outStreamRaw.Close();
            if (OutStreamMplogData != null)
                OutStreamMplogData.Close();
        }
    }
}
