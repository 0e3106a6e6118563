/*
 * Tests the ACL1 analyser end to end. Acl1File builds a record stream of header, event and
 * end-of-file records. Analyse sends it through a DeviceStream that gives at most three bytes per
 * read, waits for Evt_AnalyzeEnded and returns the MPLog and raw files. Events decodes the 8-byte
 * MPLog events that follow the 128-byte header. The tests check the raw copy, the patched header
 * and event counts, the 320-byte end block, type A characters assembled from bits, data-rate
 * events, headers passed through, truncated input, and how the reader handles timeouts and a
 * disposed stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TelsaTra.Mp300Enum;
using Xunit;

namespace TelsaTra.Tests
{
    public class MP300ACL1Tests
    {
        /// <summary>
        /// Event codes given to Bits as its one and zero codes, and once each as lone events in the
        /// bit tests.
        /// </summary>
        private const int Z = 0x09, X = 0x0A, Y2 = 0x0B, Y1 = 0x0C, D = 0x0E, E = 0x13, F = 0x14;

        /// <summary>
        /// Builds an ACL1 record stream: a 5-byte record head (type, 32-bit little-endian length),
        /// then the payload.
        /// </summary>
        private class Acl1File
        {
            /// <summary>
            /// The full stream including record heads, while Payloads collects only the payloads,
            /// which is what the raw file is expected to hold.
            /// </summary>
            public readonly List<byte> Bytes = new List<byte>();
            public readonly List<byte> Payloads = new List<byte>();

            public Acl1File Record(ERecordType type, byte[] payload)
            {
                Bytes.Add((byte)type);
                // BitConverter writes the int in machine byte order, which is little-endian on the
                // usual platforms.
                Bytes.AddRange(BitConverter.GetBytes(payload.Length));
                Bytes.AddRange(payload);
                Payloads.AddRange(payload);
                return this;
            }

            /// <summary>
            /// Uses the same offsets as MP300ACL1Header: identifier at 0, timebase 10 at 72 and
            /// trace type at 84. Identifiers other than MPCR are covered by
            /// OtherHeadersAreCopiedThrough.
            /// </summary>
            public Acl1File Header(string identifier = "MPCR")
            {
                var header = new byte[128];
                Encoding.ASCII.GetBytes(identifier).CopyTo(header, 0);
                Encoding.ASCII.GetBytes("MP300 TCL1").CopyTo(header, 8);
                BitConverter.GetBytes((ushort)10).CopyTo(header, 72);
                BitConverter.GetBytes((ushort)EHdrTraceType.SpyEvents).CopyTo(header, 84);
                return Record(ERecordType.Header, header);
            }

            public Acl1File Events(params (int Code, int Date, int Data)[] events)
            {
                // Each event becomes one 32-bit word, with the date in bits 16 to 31, the code in
                // bits 10 to 15 and the data in bits 0 to 9. For example, (0x07, 100, 0) gives
                // 0x640000 | 0x1C00 = 0x641C00.
                return Record(ERecordType.Event,
                    events.SelectMany(e => BitConverter.GetBytes((uint)((e.Date << 16) | (e.Code << 10) | e.Data))).ToArray());
            }

            public byte[] End()
            {
                // The end-of-file record has a length of 0 and no payload.
                Record(ERecordType.EndOfFile, new byte[0]);
                return Bytes.ToArray();
            }
        }

        /// <summary>
        /// A device's stream: it hands over at most 3 bytes a read, after as many timeouts as set.
        /// </summary>
        private class DeviceStream : MemoryStream
        {
            /// <summary>
            /// The count drops on every read, including the reads that throw.
            /// </summary>
            public int Timeouts;

            public DeviceStream(byte[] buffer) : base(buffer)
            {
            }

            public override bool CanTimeout => true;

            /// <summary>
            /// Overridden so that the reader can set a timeout; on a plain MemoryStream this
            /// property throws.
            /// </summary>
            public override int ReadTimeout { get; set; }

            public override int Read(byte[] buffer, int offset, int count)
            {
                if (Timeouts-- > 0)
                    throw new TimeoutException();
                // The three-byte cap makes record heads and payloads arrive split across reads.
                return base.Read(buffer, offset, Math.Min(count, 3));
            }
        }

        /// <summary>
        /// Bits of a type A character, LSB first then the parity bit, at dates from the first one.
        /// </summary>
        private static IEnumerable<(int, int, int)> Bits(int one, int zero, int value, int count, int parity, int date, int data = 0)
        {
            // Bits are taken LSB first, and a parity of -1 adds no parity bit. Bits(X, Z, 0x93, 8,
            // 1, 110) gives 1,1,0,0,1,0,0,1 and then the parity 1, which become X,X,Z,Z,X,Z,Z,X,X
            // at dates 110 to 190.
            var bits = Enumerable.Range(0, count).Select(i => (value >> i) & 1).ToList();
            if (parity >= 0)
                bits.Add(parity);
            return bits.Select((bit, i) => (bit == 1 ? one : zero, date + 10 * i, data));
        }

        private static (MP300ACL1_Analyser Analyser, byte[] Mplog, byte[] Raw) Analyse(byte[] input)
        {
            var mplogFileName = Path.GetTempFileName();
            var rawFileName = Path.GetTempFileName();
            var analyser = new MP300ACL1_Analyser(new DeviceStream(input), mplogFileName, rawFileName);
            var ended = new ManualResetEventSlim();
            analyser.Evt_AnalyzeEnded += (sender, e) => ended.Set();
            analyser.StartAnalyzeSync();
            // The 10-second bound makes a hung analyser fail the test instead of blocking it.
            Assert.True(ended.Wait(10000));
            // Both files are read only after the end event and are then deleted.
            var result = (analyser, File.ReadAllBytes(mplogFileName), File.ReadAllBytes(rawFileName));
            File.Delete(mplogFileName);
            File.Delete(rawFileName);
            return result;
        }

        /// <summary>
        /// The MPLog events after the header as (type, field, date).
        /// </summary>
        private static List<(int, int, long)> Events(byte[] mplog, int count)
        {
            return Enumerable.Range(0, count)
                .Select(i => mplog.Skip(128 + 8 * i).Take(8).ToArray())
                .Select(e => (e[1] >> 4, e[0] | ((e[1] & 0x0F) << 8), BitConverter.ToInt64(e.Skip(2).Concat(new byte[2]).ToArray(), 0)))
                .ToList();
        }

        [Fact]
        public void Acl1StreamBecomesRawAndMpLogFiles()
        {
            var file = new Acl1File().Header();
            var input = file.Events((0x07, 100, 0), (0x15, 110, 0), (0x21, 120, 1), (0x20, 130, (1 << 8) | (0x2A << 1)),
                (0x05, 135, 0), (0x06, 138, 0), (0x3B, 140, 0), (0x00, 0, 0), (0x08, 50, 0)).End();

            var (analyser, mplog, raw) = Analyse(input);

            Assert.Equal(file.Payloads, raw);
            // Nine events go in and ten come out: the two starting events, two for code 0x21, and
            // none for 0x3B or 0x00.
            Assert.Equal(9u, analyser.EventsInNo);
            Assert.Equal(new[] { 0x3B }, analyser.UnknownCodes);
            Assert.Equal(128 + 10 * 8 + 320, mplog.Length);
            Assert.Equal("MPSP", Encoding.ASCII.GetString(mplog, 0, 4));
            Assert.Equal(raw.Skip(4).Take(88), mplog.Skip(4).Take(88));
            Assert.Equal(10, BitConverter.ToInt32(mplog, 92));
            // The last date, 50, comes after 138, so the expected value is 65586 = 65536 + 50.
            Assert.Equal(new List<(int, int, long)>
            {
                (1, 0x000, 0), (1, 0x008, 0), // the context's starting events
                (1, 0x001, 100), (1, 0x009, 110), (12, 0x001, 120), (6, 0x001, 120), (7, 0x1AA, 130),
                (10, 0x001, 135), (10, 0x000, 138), (1, 0x000, 65586)
            }, Events(mplog, 10));
            var end = mplog.Skip(128 + 80).ToArray();
            // The end block starts with MPSE, 0x49, 0x49, 1, 0, copies header bytes 8 to 71, and
            // has zero bytes after that.
            Assert.Equal("MPSEII\u0001\0", Encoding.ASCII.GetString(end, 0, 8));
            Assert.Equal(raw.Skip(8).Take(64), end.Skip(8).Take(64));
            Assert.All(end.Skip(72), b => Assert.Equal(0, b));
        }

        [Fact]
        public void TypeACharactersAreAssembledFromTheirBits()
        {
            var events = new List<(int, int, int)> { (Z, 100, 0) };
            events.AddRange(Bits(X, Z, 0x93, 8, 1, 110));  // odd parity
            events.AddRange(Bits(X, Y2, 0x20, 8, 1, 200)); // even parity: an error
            events.AddRange(Bits(X, Z, 0x05, 4, -1, 300)); // 3 bits of a split byte, then the end's logic 0
            events.Add((Y1, 350, 0));
            events.Add((D, 400, 0));
            events.AddRange(Bits(D, E, 0x13, 5, 0, 410)); // the PICC's bits 3 to 7 of the split byte
            events.AddRange(Bits(D, E, 0x03, 2, -1, 470));
            events.Add((F, 500, 0));
            events.Add((D, 600, 0));
            events.Add((F, 610, 0));

            var (_, mplog, _) = Analyse(new Acl1File().Header().Events(events.ToArray()).End());

            // A character takes the date of its last bit, as 0x93 takes 190, the date of its
            // parity bit. A parity error adds a type 8 event at the same date, here 280.
            var characters = Events(mplog, BitConverter.ToInt32(mplog, 92)).Where(e => e.Item1 == 7 || e.Item1 == 8).ToList();
            Assert.Equal(new List<(int, int, long)>
            {
                (7, 0x093, 190), (8, 0x000, 280), (7, 0x020, 280), (7, 0x005, 320),
                (7, 0x198, 460), (7, 0x003, 500)
            }, characters);
        }

        [Fact]
        public void DataRateEventsComeOnlyOnChange()
        {
            var events = new List<(int, int, int)> { (Z, 100, 0) };
            events.AddRange(Bits(X, Z, 0x26, 7, -1, 110));
            events.Add((Y1, 200, 0));
            events.Add((Z, 300, 1));
            events.AddRange(Bits(X, Z, 0x26, 7, -1, 310, 1));
            events.Add((Y1, 400, 1));

            var (_, mplog, _) = Analyse(new Acl1File().Header().Events(events.ToArray()).End());

            var rates = Events(mplog, BitConverter.ToInt32(mplog, 92)).Where(e => e.Item1 == 12).ToList();
            // Only two rate events appear, at 100 and at 300, where the data changes from 0 to 1;
            // that 1 is expected as field 1 << 3 = 8.
            Assert.Equal(new List<(int, int, long)> { (12, 0, 100), (12, 1 << 3, 300) }, rates);
        }

        [Fact]
        public void OtherHeadersAreCopiedThrough()
        {
            var file = new Acl1File().Header("MPXX");
            var input = file.Events((0x07, 100, 0), (0x07, 200, 0), (0x08, 300, 0), (0x08, 400, 0), (0x3B, 1, 2)).End();

            var (analyser, mplog, raw) = Analyse(input);

            Assert.Equal(file.Payloads, raw);
            // With the identifier MPXX, the five 4-byte records are copied byte for byte, so 20
            // bytes follow the header instead of 8-byte events.
            Assert.Equal(raw.Skip(128), mplog.Skip(128).Take(20));
            Assert.Equal(2, BitConverter.ToInt32(mplog, 92));
            Assert.Equal(2u, analyser.EventsOutNo);
            Assert.Equal(128 + 20 + 320, mplog.Length);
        }

        [Fact]
        public void EachHeaderGetsTheCountOfItsSection()
        {
            var input = new Acl1File()
                .Header().Events((0x07, 100, 0))
                .Header().Events((0x07, 200, 0), (0x08, 300, 0))
                .End();

            var (_, mplog, _) = Analyse(input);

            // The second header starts at 128 + 3 * 8 = 152. The counts 3 and 4 match one and two
            // events plus the two starting events of each section.
            Assert.Equal(128 + 3 * 8 + 128 + 4 * 8 + 320, mplog.Length);
            Assert.Equal(3, BitConverter.ToInt32(mplog, 92));
            Assert.Equal("MPSP", Encoding.ASCII.GetString(mplog, 152, 4));
            Assert.Equal(4, BitConverter.ToInt32(mplog, 152 + 92));
        }

        [Fact]
        public void InputThatEndsEarlyEndsAsAtAnEndOfFileRecord()
        {
            var file = new Acl1File().Header().Events((0x07, 100, 0), (0x08, 200, 0));
            var whole = file.Bytes.Count;
            file.Header();
            // None of these inputs has an end-of-file record. Whole minus 2 cuts the last event,
            // whole plus 3 cuts the second header's record head, and whole plus 65 cuts its
            // payload; the cut header adds nothing.
            foreach (var length in new[] { whole - 2, whole + 3, whole + 5 + 60 })
            {
                var (_, mplog, _) = Analyse(file.Bytes.Take(length).ToArray());

                var events = length == whole - 2 ? 3 : 4; // a cut event is dropped
                Assert.Equal(128 + events * 8 + 320, mplog.Length);
                Assert.Equal(events, BitConverter.ToInt32(mplog, 92));
                Assert.Equal("MPSE", Encoding.ASCII.GetString(mplog, 128 + events * 8, 4));
            }
        }

        /// <summary>
        /// Polls up to 100 times at 20 ms, two seconds in all, for the reader to stop.
        /// </summary>
        private static void ReadUntilTheReaderStops(Stream input)
        {
            var reader = new MP300ACL1_Reader { Input = input };
            reader.StartRead();
            for (var i = 0; i < 100 && reader.IsReading; i++)
                Thread.Sleep(20);
            Assert.False(reader.IsReading);
        }

        private static void ReadToTheEnd(Stream input)
        {
            ReadUntilTheReaderStops(input);
            Assert.Equal(input.Length, input.Position);
        }

        [Fact]
        public void ReaderReadsToTheEndThroughTimeoutsAndStopsOnAnUnreadableStream()
        {
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, new byte[10000]);
            using (var file = File.OpenRead(path))
                ReadToTheEnd(file);
            File.Delete(path);
            // The first two reads time out, and after that the stream gives three bytes a read.
            ReadToTheEnd(new DeviceStream(new byte[10000]) { Timeouts = 2 });

            var closed = new DeviceStream(new byte[10]);
            closed.Dispose();
            // A disposed MemoryStream throws on Read and on Length, so this case only checks that
            // the reader stops.
            ReadUntilTheReaderStops(closed);
        }
    }
}
