/*
 * Round-trips the same three values through each IMp007Stream kind: a file header built from
 * Mp007FileArgs, a crop header and an int. They are written in that order and read back in the
 * same order with checks. File-based streams are created on a temporary path, disposed, and
 * reopened with FileMode.Open for reading. In-memory streams are written and read in place, and
 * one is also built over the bytes a file stream wrote.
 */
using System;
using System.IO;
using TelsaTra.Mp007;
using TelsaTra.Mp007.Args;
using TelsaTra.Mp007.Headers;
using TelsaTra.Mp007.Streams;
using Xunit;

namespace TelsaTra.Tests
{
    public class StreamTests
    {
        private static void Write(IMp007Stream stream)
        {
            stream.Serialize(new Mp007FileHeader(new Mp007FileArgs
            {
                FileVersion = 3,
                MachineIdentifier = "M0707.12.34",
                CreationDate = "2026-12-13",
                Md5 = "0123456789abcdef0123456789abcdef",
                Licenses = new[] { "LICENCE1", "LICENCE2" }
            }));
            stream.Serialize(new MpLogCropHeader { FileVersion = 7 });
            stream.Serialize(42);
        }

        private static void ReadBack(IMp007Stream stream)
        {
            // Reads must follow the write order, since each Deserialize takes the next value. The
            // MachineIdentifier given when writing comes back as SerialNumber.
            var header = stream.Deserialize<Mp007FileHeader>();
            Assert.Equal(3, header.FileVersion);
            Assert.Equal("M0707.12.34", header.SerialNumber);
            Assert.Equal("2026-12-13", header.CreationDate);
            Assert.Equal("0123456789abcdef0123456789abcdef", header.Md5);
            Assert.Equal(new[] { "LICENCE1", "LICENCE2" }, header.Licenses);
            Assert.Equal(7, stream.Deserialize<MpLogCropHeader>().FileVersion);
            Assert.Equal(42, stream.Deserialize<int>());
        }

        private static void RoundTripThroughFile(Func<string, IMp007Stream> create, Func<string, IMp007Stream> open)
        {
            var path = Path.GetTempFileName();
            // The writer is disposed before the same path is opened for reading. The cast to
            // Stream gives the using block its Dispose and requires the returned object to be a
            // Stream.
            using (var stream = (Stream)create(path))
                Write((IMp007Stream)stream);
            using (var stream = (Stream)open(path))
                ReadBack((IMp007Stream)stream);
            File.Delete(path);
        }

        [Fact]
        public void Mp007OutputStreamRoundTrip()
        {
            RoundTripThroughFile(path => new Mp007OutputStream(path), path => new Mp007OutputStream(path, FileMode.Open));
        }

        [Fact]
        public void MsgPackOutputStreamRoundTrip()
        {
            RoundTripThroughFile(path => new MsgPackOutputStream(path), path => new MsgPackOutputStream(path, FileMode.Open));
        }

        [Fact]
        public void Mp007InputStreamRoundTrip()
        {
            using (var stream = new Mp007InputStream())
            {
                Write(stream);
                // After three Serialize calls the length is 3, and reading starts without moving
                // Position.
                Assert.Equal(3, stream.Length);
                ReadBack(stream);
            }

            // Over the bytes that Mp007OutputStream wrote, it reads them back.
            var path = Path.GetTempFileName();
            using (var output = new Mp007OutputStream(path))
                Write(output);
            var bytes = File.ReadAllBytes(path);
            File.Delete(path);
            using (var stream = new Mp007InputStream(bytes))
            {
                // Over raw bytes, Length counts bytes, and after all three values are read,
                // Position reaches the end.
                Assert.Equal(bytes.Length, stream.Length);
                ReadBack(stream);
                Assert.Equal(stream.Length, stream.Position);
            }
        }

        [Fact]
        public void MsgPackInputStreamRoundTrip()
        {
            using (var stream = new MsgPackInputStream())
            {
                Write(stream);
                // Unlike the in-memory Mp007InputStream case, this stream is rewound to 0 before
                // reading.
                stream.Position = 0;
                ReadBack(stream);
            }
        }
    }
}
