using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MPModel.Tools;

namespace TelsaTra.Mp007.Streams
{
    /// <summary>
    /// Objects passed to Serialize are held in a queue rather than written as bytes; Deserialize
    /// returns them first in, first out.
    /// </summary>
    public class Mp007InputStream : MemoryStream, IMp007Stream
    {
        private Queue<object> _formater;
        private MpLockHelper _lockHelper = new MpLockHelper();

        public Mp007InputStream()
        {
            _formater = new Queue<object>();
        }

        public Mp007InputStream(byte[] buffer) : base(buffer)
        {
            _formater = new Queue<object>();
        }

        public MpLockHelper LockHelper
        {
            get { return _lockHelper; }
        }

        /// <summary>
        /// Writes no bytes, so Position and the byte length stay the same.
        /// </summary>
        public void Serialize<T>(T obj)
        {
            _formater.Enqueue(obj);
        }

        /// <summary>
        /// Queued objects come first; then the bytes the stream was built over are read as
        /// Mp007OutputStream writes them.
        /// </summary>
        public T Deserialize<T>()
        {
            // With the queue empty, BinaryFormatter reads from the current Position.
            if (_formater.Count == 0)
                return (T) new BinaryFormatter().Deserialize(this);
            return (T) _formater.Dequeue();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (_lockHelper != null) ((IDisposable) _lockHelper).Dispose();

            _lockHelper = null;
            _formater = null;
        }

        /// <summary>
        /// The count of queued objects while there are any, else the length of the bytes.
        /// </summary>
        public override long Length
        {
            get { return _formater.Count > 0 ? _formater.Count : base.Length; }
        }
    }
}
