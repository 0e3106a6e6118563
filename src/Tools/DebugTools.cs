/*
 * Appends debug text to a file, either stamped with the time or raw, but only when bit 4 is set in
 * the Mp007DebugMode value of the MPManagerLiteIniFile singleton. The static WriteLine and Write
 * go through one lazily built instance. Its constructor reads the setting and the path once and
 * creates the target directory. Each write reopens the file in append mode under a shared static
 * lock, so concurrent callers write one at a time.
 */
using System;
using System.IO;
using MPModel.Tools.Ini;

namespace TelsaTra.Mp007.Tools
{
    class DebugTools
    {
        private static readonly Lazy<DebugTools> Lazy = new Lazy<DebugTools>();
        private static readonly object Locker = new object();
        private readonly bool _debugEnabled;


        private static string _fileName;

        private static DebugTools Instance
        {
            get { return Lazy.Value; }
        }

        public DebugTools()
        {
            // Example: a mode of 5 has bit 4 set and turns logging on. A mode of 3 does not, so
            // _debugEnabled stays false and _fileName stays unset.
            if ((MPManagerLiteIniFile.Instance.Mp007DebugMode & 4) != 4)
                return;

            _debugEnabled = true;
            _fileName = MPManagerLiteIniFile.Instance.AnalyzerDebugPath;

            if (string.IsNullOrWhiteSpace(_fileName))
                return;

            var dir = Path.GetDirectoryName(_fileName);

            // A bare file name has no directory part, so no directory is created and the file is
            // resolved against the current working directory.
            if (string.IsNullOrEmpty(dir))
                return;
            
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }

        private void PrivateWriteLn(object line)
        {
            if (string.IsNullOrWhiteSpace(_fileName))
                return;

            lock (Locker)
            {
                using (var sw = new StreamWriter(_fileName, true))
                {
                    sw.WriteLine("[" + DateTime.Now.ToLongTimeString() + "]" + line);
                    sw.Flush();
                }
            }
        }

        private void PrivateWrite(object line)
        {
            if (string.IsNullOrWhiteSpace(_fileName))
                return;

            lock (Locker)
            {
                using (var sw = new StreamWriter(_fileName, true))
                {
                    sw.Write(line);
                    sw.Flush();
                }
            }
        }

        public static void WriteLine(object line)
        {
            // Reading Instance here builds the single instance on first use, which runs the
            // constructor's settings check.
            if (Instance._debugEnabled)
            {
                Instance.PrivateWriteLn(line);
            }
        }

        public static void Write(object line)
        {
            if (Instance._debugEnabled)
                Instance.PrivateWrite(line);
        }


    }
}
