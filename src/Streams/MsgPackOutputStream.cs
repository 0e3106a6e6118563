/*
 * A file stream that writes and reads values in MessagePack format against itself, getting a
 * serializer for each type from MessagePackSerializer.Get, and carries a lock helper that is
 * released when the stream is disposed.
 */
using System.IO;
using MPModel.Tools;
using MsgPack;
using MsgPack.Serialization;

namespace TelsaTra.Mp007.Streams
{
    public class MsgPackOutputStream : FileStream, IMp007Stream
    {
        /// <summary>
        /// With this constructor the mode is Create, so an existing file at the path is truncated.
        /// </summary>
        public MsgPackOutputStream(string path) : base(path, FileMode.Create)
        {
            
        }

        public MsgPackOutputStream(string path, FileMode fileMode) : base(path, fileMode)
        {

        }
        private MpLockHelper _lockHelper = new MpLockHelper();
        public MpLockHelper LockHelper { get { return _lockHelper; } }

        public void Serialize<T>(T obj)
        {
            var serializer = MessagePackSerializer.Get<T>();
            serializer.Pack(this, obj);
        }

        public T Deserialize<T>()
        {
            var serializer = MessagePackSerializer.Get<T>();
            return serializer.Unpack(this);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            base.Dispose(disposing);
            // The helper is released after the underlying file. The field is then set to null, so
            // a later dispose call skips it.
            if (_lockHelper != null)
            {
                _lockHelper.Dispose();
            }
            _lockHelper = null;
        }
    }
}
