/*
 * A file stream that also implements IMp007Stream by running a BinaryFormatter over itself.
 * Serialize writes an object graph at the current position, and Deserialize reads one from there.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MPModel.Tools;

namespace TelsaTra.Mp007.Streams
{
    public class Mp007OutputStream : FileStream, IMp007Stream
    {
        private BinaryFormatter _formater;
        private MpLockHelper _lockHelper = new MpLockHelper();

        /// <summary>
        /// FileMode.Create truncates an existing file or creates a new one.
        /// </summary>
        public Mp007OutputStream(string path) : base(path, FileMode.Create)
        {
            _formater = new BinaryFormatter();
        }

        public Mp007OutputStream(string path, FileMode fileMode) : base(path, fileMode)
        {
            _formater = new BinaryFormatter();
        }

        public MpLockHelper LockHelper
        {
            get { return _lockHelper; }
        }

        public void Serialize<T>(T obj)
        {
            _formater.Serialize(this, obj);
        }

        public T Deserialize<T>()
        {
            return (T) _formater.Deserialize(this);
        }

        /// <summary>
        /// Disposes the base stream before the lock helper; both fields are then nulled, so a later
        /// Serialize or Deserialize throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (_lockHelper != null) ((IDisposable) _lockHelper).Dispose();

            _lockHelper = null;
            _formater = null;
        }
    }
}
