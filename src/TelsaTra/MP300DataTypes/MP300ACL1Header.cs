using System;
using System.Text;

namespace TelsaTra.MP300DataTypes {
    /// <summary>
    /// The 128-byte header of an ACL1 capture, with the MPLog header and end block made from it.
    /// The identifier is in bytes 0 to 3, the timebase in 72-73, the trace type in 84-85 and the
    /// event count in 92-95, all little-endian.
    /// </summary>
    public class MP300ACL1Header {
        private const int HeaderSize = 128;
        private const int EndBlockSize = 320;
        private const int EventsNbOffset = 92;

        public string _identifier;
        public int _traceType;
        public ushort _timebase;
        // Size of the MPLog event built by Context_OutEventBytes
        public int _outEventSize = 8;

        public byte[] DataRaw { get; private set; }

        public byte[] DataMplogHdr { get; private set; }

        public byte[] DataMplogHdrEnd { get; private set; }

        /// <summary>
        /// Keeps a copy of the header, since the caller reuses its buffer. The end block carries
        /// no licence, so its licence area stays zero.
        /// </summary>
        public void SetRawData(byte[] data) {
            DataRaw = new byte[HeaderSize];
            Buffer.BlockCopy(data, 0, DataRaw, 0, HeaderSize);
            _timebase = BitConverter.ToUInt16(DataRaw, 72);
            _traceType = BitConverter.ToUInt16(DataRaw, 84);

            DataMplogHdr = (byte[])DataRaw.Clone();
            Encoding.ASCII.GetBytes("MPSP").CopyTo(DataMplogHdr, 0);

            DataMplogHdrEnd = new byte[EndBlockSize];
            Encoding.ASCII.GetBytes("MPSE").CopyTo(DataMplogHdrEnd, 0);
            new byte[] { 0x49, 0x49, 0x01, 0x00 }.CopyTo(DataMplogHdrEnd, 4);
            Buffer.BlockCopy(DataRaw, 8, DataMplogHdrEnd, 8, 64);
        }

        public void UpdateIdentifier() {
            _identifier = Encoding.ASCII.GetString(DataRaw, 0, 4);
        }

        /// <summary>
        /// Writes the count into the MPLog header and tells whether it changed.
        /// </summary>
        public bool UpdateEventsNb(uint eventsNb) {
            bool isUpdated = BitConverter.ToUInt32(DataMplogHdr, EventsNbOffset) != eventsNb;
            BitConverter.GetBytes(eventsNb).CopyTo(DataMplogHdr, EventsNbOffset);
            return isUpdated;
        }
    }
}
