/*
 * Tests Mp007Analyzer the way a host drives it. Run creates the analyzer over a temporary file
 * filled with 2048 zero bytes, starts it with an AutoResetEvent, runs a device action that
 * publishes SpyStream bytes in 3-byte datagrams, stops the analyzer and returns the file. The
 * checks cover the header, the 8-byte records and a 320-byte footer whose licence area
 * KeepTheNewFooter rebuilds from the records. Other tests cover a lost link, a capture that stops,
 * and a restart after a lost link. StopSpyFound is static, so its value is shared between runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using GalaSoft.MvvmLight.Messaging;
using MPModel.Messages.Scope;
using MPSDK4.DataObjects;
using MPSDK4.Enums;
using MPSDK4.Tools;
using TelsaTra.Mp007;
using TelsaTra.Mp007.Args;
using TelsaTra.Mp007.Enums;
using TelsaTra.Mp007.Tools;
using Xunit;
using static TelsaTra.Tests.SpyStream;

namespace TelsaTra.Tests
{
    public class Mp007AnalyzerTests
    {
        private static readonly string[] Licences = { "LICENCE1", "LICENCE2" };

        private static SpyStream TypeAFrame()
        {
            return new SpyStream()
                .Transition(EMp007TransitionName.FcDetectOn, 1000)
                .Transition(EMp007TransitionName.StartFrame, 1500)
                .Character(0x26).Character(0x52)
                .Transition(EMp007TransitionName.StartEndFrame, 3100)
                .EndFrame(EMp007StartEndFrameType.FrameTypeAndBitRate, (int)EMp007FrameType.AType)
                .EndFrame(EMp007StartEndFrameType.FirstCharDate, 86000)
                .EndFrame(EMp007StartEndFrameType.LastCharDate, 3040)
                .EndFrame(EMp007StartEndFrameType.EndEndFrame);
        }

        private static SpyStream IsoFrameAndEndOfFile(SpyStream stream)
        {
            return stream
                .IsoTransition(EMp007IsoTransitionName.StartChar, 5000)
                .IsoCharacter(0x3B, 900)
                .EndOfFile();
        }

        /// <summary>
        /// These are the eight records, 64 bytes in all, that TypeAFrame followed by the ISO frame
        /// is expected to give, in this order.
        /// </summary>
        private static readonly byte[] TypeAAndIsoRecords = Records(
            Record(2, 16, 5), Record(3, 16, 1000),
            Record(0, 96, 1040), Record(0x26, 112, 2040), Record(0, 96, 2040), Record(0x52, 112, 3040),
            Record(10, 96, 5000), Record(0x3B, 122, 5900));

        /// <summary>
        /// Sends the stream as the device does, in small datagrams.
        /// </summary>
        private static void Send(SpyStream stream)
        {
            var bytes = stream.ToBytes();
            // Three-byte datagrams split events across several datagrams.
            for (var i = 0; i < bytes.Count; i += 3)
                MpEventAggregator.Publish(new MpSpyData { Sender = EmpDevice.EmpMp007, Data = bytes.Skip(i).Take(3).ToArray() });
        }

        private static void WaitForEndOfFile()
        {
            // Polls the static flag for up to five seconds.
            for (var i = 0; i < 100 && !Mp007Analyzer.StopSpyFound; i++)
                Thread.Sleep(50);
            Assert.True(Mp007Analyzer.StopSpyFound);
        }

        /// <summary>
        /// Waits for a block, then for quiet, as a host waits before it gives up, and reports the lost link.
        /// </summary>
        private static void LoseLink(Mp007Analyzer analyzer, AutoResetEvent blockWritten)
        {
            // Waits for a first block, then one second of quiet, and checks that no end-of-file
            // was seen. The flag is expected to be set as soon as Cmd_CommunicationLost returns.
            Assert.True(blockWritten.WaitOne(5000));
            Thread.Sleep(1000);
            Assert.False(Mp007Analyzer.StopSpyFound);
            analyzer.Cmd_CommunicationLost();
            Assert.True(Mp007Analyzer.StopSpyFound);
        }

        /// <summary>
        /// Does what a host does: starts the analyzer, lets the device's part run, and stops.
        /// Returns the written file.
        /// </summary>
        private static byte[] Run(Action<Mp007Analyzer, AutoResetEvent> device, out bool terminated)
        {
            var fileName = Path.GetTempFileName();
            // The expected lengths, such as 512 bytes, are shorter than this, so the checks also
            // show that none of the old bytes remain.
            File.WriteAllBytes(fileName, new byte[2048]); // left from an earlier run, longer than this one
            var analyzer = new Mp007Analyzer(new Mp007FileArgs
            {
                FileVersion = 1,
                MpLogFileName = fileName,
                Licenses = Licences,
                MachineIdentifier = "MP007 Spy Analyzer SN 07.12.34",
                BoardIdentifier = "B0A1C2D3E4F5",
                ModuleIdentifier = "MP007 Spy Module"
            });
            var ended = false;
            analyzer.AnalyseTerminated += (sender, e) => ended = true;
            var blockWritten = new AutoResetEvent(false);
            analyzer.StartAnalyze(blockWritten);

            device(analyzer, blockWritten);
            analyzer.Cmd_StopRead();
            // This is read after Cmd_StopRead, so AnalyseTerminated must have been raised by the
            // time that call returns.
            terminated = ended;

            var file = File.ReadAllBytes(fileName);
            File.Delete(fileName);
            return file;
        }

        [Fact]
        public void SpyStreamBecomesMpLogFile()
        {
            var file = Run((analyzer, blockWritten) =>
            {
                Send(IsoFrameAndEndOfFile(TypeAFrame()));
                WaitForEndOfFile();
            }, out var terminated);

            Assert.True(terminated);
            Assert.Equal(128 + 8 * 8 + 320, file.Length);
            Assert.Equal("MPSP", Encoding.ASCII.GetString(file, 0, 4));
            Assert.Equal("MP007 Spy Analyzer SN 07.12.34", Encoding.ASCII.GetString(file, 8, 32).TrimEnd('\0'));
            Assert.Equal("MP007 Spy Module", Encoding.ASCII.GetString(file, 40, 32).TrimEnd('\0'));
            Assert.Equal(8, BitConverter.ToInt32(file, 92));

            var records = file.Skip(128).Take(64).ToArray();
            Assert.Equal(TypeAAndIsoRecords, records);

            var footer = file.Skip(192).ToArray();
            Assert.Equal(new byte[] { 0x4D, 0x50, 0x53, 0x45, 0x49, 0x49, 0x01, 0x00 }, footer.Take(8));
            Assert.Equal("M0707.12.34", Encoding.ASCII.GetString(footer, 8, 32).TrimEnd('\0'));
            Assert.Equal("B0A1C2D3E4F5", Encoding.ASCII.GetString(footer, 40, 32).TrimEnd('\0'));
            // Footer bytes 128 to 191 are expected to be non-zero and are compared below as two
            // 32-byte halves.
            Assert.All(footer.Skip(128).Take(64), b => Assert.NotEqual(0, b));
            Assert.All(footer.Skip(192), b => Assert.Equal(0, b));

            // The footer is rebuilt from the records, and other records give other licence codes.
            Assert.Equal(footer, KeepTheNewFooter.Instance.CreateNewFooter(records));
            // Dropping the last record keeps the first 128 footer bytes and changes both halves.
            var otherFooter = KeepTheNewFooter.Instance.CreateNewFooter(records.Take(56).ToArray());
            Assert.Equal(footer.Take(128), otherFooter.Take(128));
            Assert.NotEqual(footer.Skip(128).Take(32), otherFooter.Skip(128).Take(32));
            Assert.NotEqual(footer.Skip(160).Take(32), otherFooter.Skip(160).Take(32));
        }

        [Fact]
        public void LostLinkEndsTheFileWithTheBlocksAlreadyWritten()
        {
            var file = Run((analyzer, blockWritten) =>
            {
                Send(TypeAFrame().Transition(EMp007TransitionName.FcDetectOff, 9000));
                LoseLink(analyzer, blockWritten);
            }, out var terminated);

            Assert.True(terminated);
            // Six records are written; the last is the 0x52 character at 3040, and the FcDetectOff
            // at 9000 adds none.
            Assert.Equal(128 + 6 * 8 + 320, file.Length);
            Assert.Equal(6, BitConverter.ToInt32(file, 92));
            Assert.Equal(Record(0x52, 112, 3040), file.Skip(128 + 40).Take(8));
        }

        [Fact]
        public void AnalysisGoesOnAfterTheCaptureStopsAndAfterAStartOnALostLink()
        {
            var file = Run((analyzer, blockWritten) =>
            {
                Send(TypeAFrame());
                Assert.True(blockWritten.WaitOne(5000));
                // A capture Stopped message in the middle of the run must not end the analysis, so
                // all eight records still appear.
                Messenger.Default.Send(new StreamingCaptureMessage { CaptureState = EStreamingCaptureState.Stopped });
                Send(IsoFrameAndEndOfFile(new SpyStream()));
                WaitForEndOfFile();
            }, out _);
            Assert.Equal(TypeAAndIsoRecords, file.Skip(128).Take(file.Length - 128 - 320));

            file = Run((analyzer, blockWritten) =>
            {
                Send(TypeAFrame().Transition(EMp007TransitionName.FcDetectOff, 9000));
                LoseLink(analyzer, blockWritten);
                // Restarts on the same analyzer and event. The loop drains block signals until a
                // full second passes with none, and the count of 8 shows the file was continued
                // rather than started again.
                analyzer.StartAnalyze(blockWritten);
                Send(IsoFrameAndEndOfFile(new SpyStream()));
                while (blockWritten.WaitOne(1000))
                {
                }
            }, out _);
            Assert.Equal(TypeAAndIsoRecords, file.Skip(128).Take(file.Length - 128 - 320));
            Assert.Equal(8, BitConverter.ToInt32(file, 92));
        }
    }
}
