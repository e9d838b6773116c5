/*
 * Builds fragmented MP4 data in memory, a moof holding mfhd and traf followed by an mdat, and
 * checks that MediaChunk.ParseHeader with a FragmentChunkParser yields each sample's timestamp,
 * byte offset and size, the chunk's duration from tfxd or from the samples, and tfrf entries as
 * FragmentInfo; that Seek lands on the right frame; and that data which is not such a fragment
 * leaves the chunk in Error. All integers are written big-endian and times are in 100 ns ticks.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Media;
using Microsoft.Web.Media.SmoothStreaming;
using Xunit;

namespace Tests
{
    public class MediaChunkTests
    {
        /// <summary>
        /// ToByteArray(true) gives the big-endian byte order carried in a uuid box, not the mixed
        /// order of the default overload.
        /// </summary>
        private static readonly byte[] TfxdUuid = Guid.Parse("6D1D9B05-42D5-44E6-80E2-141DAFF757B2").ToByteArray(true);
        private static readonly byte[] TfrfUuid = Guid.Parse("D4807EF2-CA39-4695-8E54-26CB9E46A79F").ToByteArray(true);

        private static byte[] U32(uint value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        private static byte[] U64(ulong value)
        {
            return U32((uint)(value >> 32)).Concat(U32((uint)value)).ToArray();
        }

        /// <summary>
        /// A box is a 32-bit size counting its own 8-byte header, a four-character type, then the
        /// body; an empty body gives size 8.
        /// </summary>
        private static byte[] Box(string type, params byte[][] parts)
        {
            byte[] body = parts.SelectMany(part => part).ToArray();
            return U32((uint)body.Length + 8).Concat(Encoding.ASCII.GetBytes(type)).Concat(body).ToArray();
        }

        // A moof whose traf gets the trun's data offset (from the moof's first byte to the samples), then an mdat.
        private static byte[] Fragment(Func<uint, byte[]> traf, int sampleBytes)
        {
            // The moof is first built with offset 0 only to learn its length; the offset is a
            // fixed-width field, so the real build is just as long, and the added 8 skips the mdat
            // header to reach the samples.
            int moofLength = Box("moof", Box("mfhd", U32(0), U32(1)), traf(0)).Length;
            byte[] moof = Box("moof", Box("mfhd", U32(0), U32(1)), traf((uint)moofLength + 8));
            return moof.Concat(Box("mdat", new byte[sampleBytes])).ToArray();
        }

        // Three samples of 100, 200 and 300 bytes, 2 s each; tfxd gives 6 s.
        private static readonly byte[] ThreeSamples = Fragment(offset => Box("traf",
            Box("tfhd", U32(0), U32(1)),
            Box("trun", U32(0x301), U32(3), U32(offset), U32(20000000), U32(100), U32(20000000), U32(200), U32(20000000), U32(300)),
            Box("uuid", TfxdUuid, U32(0x01000000), U64(10000000), U64(60000000))), 600);

        private static MediaChunk Parsed(byte[] data, out FragmentInfo[] fragmentInfo)
        {
            // Data, size, parser and the Downloaded state are set before ParseHeader, which works
            // from them.
            MediaChunk chunk = new MediaChunk(7, 10000000, 0, MediaStreamType.Video);
            chunk.RawData = data;
            chunk.Size = (ulong)data.Length;
            chunk.Parser = new FragmentChunkParser();
            chunk.State = MediaChunk.ChunkState.Downloaded;
            // Starts as a one-element array; ParseHeader is expected to replace it with null when
            // there is no tfrf box, or with the tfrf entries.
            fragmentInfo = new FragmentInfo[1];
            chunk.ParseHeader(ref fragmentInfo);
            return chunk;
        }

        private static void AssertFrame(MediaChunk chunk, ulong timestamp, uint offset, uint size)
        {
            FrameData frame = chunk.GetNextFrame();
            Assert.Equal((timestamp, offset, size), (frame.Timestamp, frame.StartOffset, frame.FrameSize));
        }

        [Fact]
        public void DownloadedChunkParsesIntoItsFrames()
        {
            FragmentInfo[] fragmentInfo;
            MediaChunk chunk = Parsed(ThreeSamples, out fragmentInfo);

            Assert.Equal(MediaChunk.ChunkState.Parsed, chunk.State);
            // The tfxd box has version 1, so its times are 64-bit: 10,000,000 is the fragment's
            // start and 60,000,000 the duration taken here.
            Assert.Equal(60000000UL, chunk.Duration);
            Assert.Null(fragmentInfo);
            // mdat is the last box, so the samples begin 600 bytes before the end, right after its
            // 8-byte header.
            uint samples = (uint)ThreeSamples.Length - 600;
            AssertFrame(chunk, 10000000, samples, 100);
            AssertFrame(chunk, 30000000, samples + 100, 200);
            Assert.Equal(40000000UL, chunk.DurationRemaining);
            AssertFrame(chunk, 50000000, samples + 300, 300);
            Assert.Null(chunk.GetNextFrame());
            Assert.Equal(0UL, chunk.SizeRemaining);
        }

        [Fact]
        public void SeekLandsOnTheLastFrameAtOrBeforeThePositionInsideTheChunk()
        {
            FragmentInfo[] fragmentInfo;
            MediaChunk chunk = Parsed(ThreeSamples, out fragmentInfo);
            ulong seekedPosition = 1;

            // 49,999,999 lies in the second frame (3 s up to just under 5 s), so Seek reports
            // 30,000,000 and that frame is read next.
            Assert.True(chunk.Seek(49999999, ref seekedPosition));
            Assert.Equal(30000000UL, seekedPosition);
            Assert.Equal(30000000UL, chunk.GetNextFrame().Timestamp);

            // 70,000,001 is past the chunk's end at 1 s plus 6 s, so Seek fails and sets
            // seekedPosition to 0; 9,999,999 is before the chunk's start.
            Assert.False(chunk.Seek(70000001, ref seekedPosition));
            Assert.Equal(0UL, seekedPosition);
            Assert.False(chunk.Seek(9999999, ref seekedPosition));

            // Position zero rewinds to the chunk's start.
            Assert.True(chunk.Seek(0, ref seekedPosition));
            Assert.Equal(10000000UL, seekedPosition);
            Assert.Equal(10000000UL, chunk.GetNextFrame().Timestamp);
        }

        [Fact]
        public void TfrfEntriesAndTfhdDefaultsAreRead()
        {
            // No tfxd: the duration is the sum of the samples' default durations.
            byte[] data = Fragment(offset => Box("traf",
                Box("tfhd", U32(0x18), U32(1), U32(1000), U32(10)),
                Box("trun", U32(0x1), U32(2), U32(offset)),
                Box("uuid", TfrfUuid, U32(0), new byte[] { 2 }, U32(12000), U32(2000), U32(14000), U32(2500))), 20);
            // tfhd flags 0x18 give a default sample duration of 1000 and size of 10, used by a
            // trun whose flags 0x1 carry only the data offset; the version-0 tfrf lists 2 entries
            // of 32-bit time and duration.
            FragmentInfo[] fragmentInfo;
            MediaChunk chunk = Parsed(data, out fragmentInfo);

            // Two samples of 1,000 ticks make 2,000.
            Assert.Equal(2000UL, chunk.Duration);
            // Without tfxd the first frame takes the chunk's own start, 10,000,000, and the second
            // follows 1,000 ticks later.
            AssertFrame(chunk, 10000000, (uint)data.Length - 20, 10);
            AssertFrame(chunk, 10001000, (uint)data.Length - 10, 10);
            Assert.Equal(new[] { (12000UL, 2000UL), (14000UL, 2500UL) }, fragmentInfo.Select(f => (f.StartTime, f.Duration)));
        }

        [Fact]
        public void EachRunsDataOffsetCountsFromTheMoof()
        {
            byte[] data = Fragment(offset => Box("traf",
                Box("tfhd", U32(0x18), U32(1), U32(1000), U32(10)),
                Box("trun", U32(0x1), U32(1), U32(offset + 10)),
                Box("trun", U32(0x1), U32(1), U32(offset))), 20);
            FragmentInfo[] fragmentInfo;
            MediaChunk chunk = Parsed(data, out fragmentInfo);

            // The first run points 10 bytes into the samples and the second at their start, so
            // frames come back in run order at Length-10 then Length-20: each offset counts from
            // the moof, not from where the previous run ended.
            AssertFrame(chunk, 10000000, (uint)data.Length - 10, 10);
            AssertFrame(chunk, 10001000, (uint)data.Length - 20, 10);
        }

        [Fact]
        public void DataThatIsNotAFragmentEndsInError()
        {
            // An mdat with no moof, a valid fragment one byte short, and a moof whose traf has no
            // trun.
            byte[][] notFragments =
            {
                Box("mdat", new byte[16]),
                ThreeSamples.Take(ThreeSamples.Length - 1).ToArray(),
                Box("moof", Box("mfhd", U32(0), U32(1)), Box("traf", Box("tfhd", U32(0), U32(1)))),
            };
            foreach (byte[] data in notFragments)
            {
                FragmentInfo[] fragmentInfo;
                MediaChunk chunk = Parsed(data, out fragmentInfo);
                Assert.Equal(MediaChunk.ChunkState.Error, chunk.State);
                // After a failed parse, reading a frame throws instead of returning null.
                Assert.Throws<MediaChunkException>(() => chunk.GetNextFrame());
            }
        }
    }
}
