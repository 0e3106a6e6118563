/*
 * Runs one of two conversions chosen by the first argument and returns 0 when it finishes, or 2
 * with a usage text for any other argument list. For mp007 it cuts a capture file into 16-byte
 * datagrams and publishes them through MpEventAggregator to an analyzer started beforehand. It
 * then waits until the end-of-file flag is set or two seconds pass with no block written, reports
 * a lost link if needed, stops the analyzer and prints the event count from the log header. For
 * mp300 it runs the ACL1 analyser on an input file, waits for its end event and prints its
 * counters.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MPSDK4.DataObjects;
using MPSDK4.Enums;
using MPSDK4.Tools;
using TelsaTra;
using TelsaTra.Mp007;
using TelsaTra.Mp007.Args;

namespace Example
{
    /// <summary>
    /// Does the host's part: feeds a capture file to the library and reports what it wrote.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The last datagram may be shorter: a 40-byte file gives 16, 16 and 8 bytes.
        /// </summary>
        private const int DatagramSize = 16;
        /// <summary>
        /// Each signal of a written block restarts this count, so the wait only ends after two
        /// seconds with no block written.
        /// </summary>
        private const int QuietMilliseconds = 2000;

        public static int Main(string[] args)
        {
            // Arguments after the output path are licences, and there may be none.
            if (args.Length >= 3 && args[0] == "mp007")
                return RunMp007(args[1], args[2], args.Skip(3).ToList());
            if (args.Length == 4 && args[0] == "mp300")
                return RunMp300(args[1], args[2], args[3]);

            Console.Error.WriteLine("usage: mp007 <spy-bytes-file> <out.mplog> [licence ...]");
            Console.Error.WriteLine("       mp300 <acl1-file> <out.mplog> <out.raw>");
            return 2;
        }

        /// <summary>
        /// The licences list is handed to the analyzer as it is.
        /// </summary>
        private static int RunMp007(string spyFile, string mplogFile, System.Collections.Generic.List<string> licences)
        {
            var fileArgs = new Mp007FileArgs
            {
                FileVersion = 1,
                MpLogFileName = mplogFile,
                Licenses = licences,
                // A device reports its serial number as the fifth word of its identifier.
                MachineIdentifier = "MP007 Spy Analyzer SN 07.12.34",
                BoardIdentifier = "B0A1C2D3E4F5",
                ModuleIdentifier = "MP007 Spy Module"
            };
            var analyzer = new Mp007Analyzer(fileArgs);
            var blockWritten = new AutoResetEvent(false);
            // Started before the publish loop because MpEventAggregator.Publish returns without
            // delivering anything when no subscriber of that message type exists at the time of
            // the call.
            analyzer.StartAnalyze(blockWritten);

            var bytes = File.ReadAllBytes(spyFile);
            for (var i = 0; i < bytes.Length; i += DatagramSize)
            {
                var datagram = bytes.Skip(i).Take(DatagramSize).ToArray();
                // Publish runs each subscriber on this thread before it returns.
                MpEventAggregator.Publish(new MpSpyData { Sender = EmpDevice.EmpMp007, Data = datagram });
            }

            var quiet = Stopwatch.StartNew();
            // WaitOne with 100 ms makes the loop recheck the static end-of-file flag at least that
            // often.
            while (!Mp007Analyzer.StopSpyFound && quiet.ElapsedMilliseconds < QuietMilliseconds)
            {
                if (blockWritten.WaitOne(100))
                    quiet.Restart();
            }
            // With no end-of-file seen, the lost link is reported, and the program gives the
            // analyzer up to two more seconds to signal a block before it stops it.
            if (!Mp007Analyzer.StopSpyFound)
            {
                Console.WriteLine("No end of file in the stream: communication lost.");
                analyzer.Cmd_CommunicationLost();
                blockWritten.WaitOne(QuietMilliseconds);
            }
            analyzer.Cmd_StopRead();

            // The log starts with a 128-byte header that holds the event count as a 32-bit integer
            // at offset 92; ReadExactly throws if the file is shorter.
            var header = new byte[128];
            using (var mplog = File.OpenRead(mplogFile))
                mplog.ReadExactly(header);
            Console.WriteLine("Events: " + BitConverter.ToInt32(header, 92));
            return 0;
        }

        private static int RunMp300(string acl1File, string mplogFile, string rawFile)
        {
            using (var input = File.OpenRead(acl1File))
            {
                var analyser = new MP300ACL1_Analyser(input, mplogFile, rawFile);
                var ended = new ManualResetEventSlim();
                // The handler is attached before the start call, so an end raised during that call
                // is still seen; the wait below has no timeout.
                analyser.Evt_AnalyzeEnded += (sender, e) => ended.Set();
                analyser.StartAnalyzeSync();
                ended.Wait();

                Console.WriteLine("Events in: " + analyser.EventsInNo);
                Console.WriteLine("Events out: " + analyser.EventsOutNo);
                Console.WriteLine("Unknown codes: " + string.Join(", ", analyser.UnknownCodes));
            }
            return 0;
        }
    }
}
