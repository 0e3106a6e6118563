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

        public void Serialize<T>(T obj)
        {
            _formater.Enqueue(obj);
        }

        public T Deserialize<T>()
        {
            return (T) _formater.Dequeue();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (_lockHelper != null) ((IDisposable) _lockHelper).Dispose();

            _lockHelper = null;
            _formater = null;
        }

        public override long Length
        {
            get { return _formater.Count; }
        }
    }
}
