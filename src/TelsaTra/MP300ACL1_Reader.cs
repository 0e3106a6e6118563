/*
 * Runs a background loop that keeps reading an input stream until told to stop, the stream ends,
 * or an I/O error occurs. StartRead raises the IsReading flag and runs ReadInputData on a
 * long-running task. Cmd_StopRead clears the flag, which the loop checks before each read, and the
 * loop also clears it itself when it ends.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TelsaTra
{
    /// <summary>
    /// Read Stream
    /// </summary>
    public class MP300ACL1_Reader
    {
        private MP300ACL1_Analyser _analyser;

        public MP300ACL1_Analyser Analyser
        {
            get { return _analyser; }
            set { _analyser = value; }
        }

        private Stream _input;

        public Stream Input
        {
            get { return _input; }
            set { _input = value; }
        }

        private bool _isReading;

        public bool IsReading
        {
            get { return _isReading; }
            set { _isReading = value; }
        }

        public void StartRead()
        {
            this.IsReading = true;
            Task t = new Task(() => ReadInputData(), TaskCreationOptions.LongRunning);
            t.Start();
        }

        public void Cmd_StopRead()
        {
            // This takes effect only once the current Read returns, so on a stream with the 500 ms
            // timeout a stop can lag by about half a second.
            this.IsReading = false;
        }

        // Read data continually
        // Don't stop if timeout
        private void ReadInputData()
        {
            // Error detected
            if (Input == null || Input.CanRead == false)
            {
                // Clearing the flag shows callers that reading never began.
                this.IsReading = false;
                return;
            }

            // Timeout 0.5s, on a stream that has one
            if (Input.CanTimeout)
                Input.ReadTimeout = 500;

            // One 4096-byte buffer is reused for every read.
            byte[] tempData = new byte[1024 * 4];

            while (this.IsReading)
            {
                try
                {
                    // The end of the stream ends the loop.
                    if (Input.Read(tempData, 0, tempData.Length) == 0)
                        IsReading = false;
                }
                catch (TimeoutException)
                {
                    // No data within the timeout: keep reading.
                }
                catch (IOException)
                {
                    IsReading = false;
                }
            }

            return;
        }
    }
}
