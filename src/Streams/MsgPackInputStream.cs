/*
 * Memory stream implementing IMp007Stream with MessagePack: Serialize packs a value at the current
 * position and advances it, and Deserialize unpacks the next value from there.
 */
using System.IO;
using MPModel.Tools;
using MsgPack.Serialization;

namespace TelsaTra.Mp007.Streams
{
    public class MsgPackInputStream : MemoryStream, IMp007Stream
    {
        private MpLockHelper _lockHelper = new MpLockHelper();

        public MsgPackInputStream()
        {
        }

        public MsgPackInputStream(byte[] buffer) : base(buffer)
        {
        }

        public MpLockHelper LockHelper
        {
            get { return _lockHelper; }
        }

        public void Serialize<T>(T obj)
        {
            MessagePackSerializer<T> serializer = MessagePackSerializer.Get<T>();
            serializer.Pack(this, obj); // move stream position
        }

        /// <summary>
        /// Reading starts at Position, so after Serialize the caller must rewind before unpacking
        /// what was just written.
        /// </summary>
        public T Deserialize<T>()
        {
            MessagePackSerializer<T> serializer = MessagePackSerializer.Get<T>();
            return serializer.Unpack(this);
        }

        /// <summary>
        /// Nulls the helper after disposing it, so a repeated Dispose skips it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (_lockHelper != null) _lockHelper.Dispose();

            _lockHelper = null;
        }
    }
}
