/*
 * Parses one fragment into a list of frames (timestamp, data offset, size), the fragment's
 * duration, and any following fragments that a live stream announces. ParseHeader copies the
 * stream into a byte array and walks it through the Boxes iterator: top-level moof boxes, each
 * moof's traf boxes, then each traf's tfhd, trun and uuid boxes, with every field read by the
 * bounds-checked Read. Frame timestamps start at the value SetPresentationTime stored, so that
 * call must come first. GetNextFrame, Rewind and Seek move one cursor over the frames the last
 * ParseHeader built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Web.Media.Diagnostics;

namespace Microsoft.Web.Media.SmoothStreaming
{
    /// <summary>
    /// Parses a smooth streaming fragment: ISO base media file format boxes, a moof followed by an
    /// mdat. Clear content only, so no frame carries a DRM sample identifier.
    /// </summary>
    internal class FragmentChunkParser : IChunkParser
    {
        #region Private Members
        private const String className = "FragmentChunkParser";
        // The uuid box types of the fragment's absolute time and duration (tfxd) and of the
        // fragments that follow it in a live stream (tfrf).
        private static readonly byte[] tfxdUuid = { 0x6D, 0x1D, 0x9B, 0x05, 0x42, 0xD5, 0x44, 0xE6, 0x80, 0xE2, 0x14, 0x1D, 0xAF, 0xF7, 0x57, 0xB2 };
        private static readonly byte[] tfrfUuid = { 0xD4, 0x80, 0x7E, 0xF2, 0xCA, 0x39, 0x46, 0x95, 0x8E, 0x54, 0x26, 0xCB, 0x9E, 0x46, 0xA7, 0x9F };

        /// <summary>
        /// The whole chunk. Frame offsets index into it, and every Box offset points into it.
        /// </summary>
        private byte[] data;
        private List<FrameData> frames = new List<FrameData>();
        /// <summary>
        /// Cursor into frames, shared by GetNextFrame, Rewind and Seek.
        /// </summary>
        private int nextFrame;
        private ulong presentationTime;
        #endregion


        #region public Members
        public void SetPresentationTime(ulong presentationTime)
        {
            this.presentationTime = presentationTime;
        }


        /// <summary>
        /// Returns true or throws ChunkParserException; it never returns false.
        /// </summary>
        public bool ParseHeader(Stream stream, ref FragmentInfo[] fragmentInfo, out ulong duration)
        {
            MemoryStream buffer = new MemoryStream();
            stream.CopyTo(buffer);
            data = buffer.ToArray();
            frames.Clear();
            nextFrame = 0;
            // Stays null unless a tfrf box assigns it.
            fragmentInfo = null;

            bool foundMoof = false;
            bool foundTrun = false;
            ulong sampleDurations = 0;
            // Stays null unless a tfxd box is found, so the sum of sample durations is the
            // fallback.
            ulong? fragmentDuration = null;
            foreach (Box moof in Boxes(0, data.Length))
            {
                if (moof.Type != "moof")
                {
                    continue;
                }
                foundMoof = true;

                foreach (Box traf in Boxes(moof.Payload, moof.End))
                {
                    if (traf.Type == "traf")
                    {
                        // The base data offset defaults to the moof's first byte. The |= keeps the
                        // result true once any traf held a trun.
                        foundTrun |= ParseTraf(traf, (ulong)moof.Start, ref fragmentInfo, ref sampleDurations, ref fragmentDuration);
                    }
                }
            }

            if (!foundMoof || !foundTrun)
            {
                throw new ChunkParserException(foundMoof ? "The moof box holds no trun box" : "The chunk holds no moof box");
            }

            // Example: with a tfxd duration of 20000000, that value wins; without one, three
            // samples of 3333333 give 9999999.
            duration = fragmentDuration ?? sampleDurations;
            Tracing.Trace(className, "ParseHeader", TraceArea.Data, TraceLevel.Verbose, "Parsed {0} frames, duration {1}", frames.Count, duration);
            return true;
        }


        public FrameData GetNextFrame()
        {
            // Past the last frame it keeps returning null without moving the cursor.
            return nextFrame < frames.Count ? frames[nextFrame++] : null;
        }


        public void Rewind()
        {
            nextFrame = 0;
        }


        public ulong Seek(ulong position)
        {
            // FindLastIndex gives -1 when every frame is later than position or there are none, so
            // the cursor clamps to 0. With frames at 0, 400 and 800, Seek(500) picks index 1 and
            // returns 400.
            nextFrame = Math.Max(0, frames.FindLastIndex(frame => frame.Timestamp <= position));
            // Reached only when there are no frames.
            return nextFrame < frames.Count ? frames[nextFrame].Timestamp : presentationTime;
        }
        #endregion


        #region Private Members
        /// <summary>
        /// Start is the size field's offset, Payload is the first byte after the header, and End is
        /// exclusive.
        /// </summary>
        private struct Box
        {
            public string Type;
            public int Start;
            public int Payload;
            public int End;
        }


        /// <summary>
        /// The boxes between start and end, each checked to end inside them.
        /// </summary>
        private IEnumerable<Box> Boxes(int start, int end)
        {
            // Boxes is lazy, so a bad box throws only when enumeration reaches it, after the
            // earlier boxes were handled.
            int offset = start;
            while (offset < end)
            {
                int position = offset;
                ulong size = Read(ref position, 4, end);
                // A type cut short by the container end still yields a string. Every path below
                // then throws, because the header already runs past end.
                string type = Encoding.ASCII.GetString(data, position, Math.Min(4, end - position));
                position += 4;
                // A size of 1 means a 64-bit size follows the type.
                if (size == 1)
                {
                    size = Read(ref position, 8, end);
                }
                else if (size == 0)
                {
                    // A size of zero means the box runs to the end of its container.
                    size = (ulong)(end - offset);
                }

                // The size must cover at least the 8-byte header, which guarantees the loop
                // advances, and must end inside the container, which makes the int casts below
                // fit.
                if (size < (ulong)(position - offset) || size > (ulong)(end - offset))
                {
                    throw new ChunkParserException(String.Format("Box '{0}' at {1} runs past its container", type, offset));
                }

                yield return new Box { Type = type, Start = offset, Payload = position, End = offset + (int)size };
                offset += (int)size;
            }
        }


        /// <summary>
        /// Adds the traf's frames; returns whether it held a trun.
        /// </summary>
        private bool ParseTraf(Box traf, ulong baseDataOffset, ref FragmentInfo[] fragmentInfo, ref ulong sampleDurations, ref ulong? fragmentDuration)
        {
            // Zero when the tfhd does not carry them.
            uint defaultSampleDuration = 0;
            uint defaultSampleSize = 0;
            bool foundTrun = false;
            ulong? nextDataOffset = null;

            foreach (Box box in Boxes(traf.Payload, traf.End))
            {
                int position = box.Payload;
                if (box.Type == "tfhd")
                {
                    // The mask drops the version byte and keeps the 24 flag bits.
                    uint flags = (uint)Read(ref position, 4, box.End) & 0xFFFFFF;
                    position += 4; // track ID
                    if ((flags & 0x1) != 0)
                    {
                        // An explicit 64-bit base replaces the moof start, for this traf only,
                        // since the parameter is a copy.
                        baseDataOffset = Read(ref position, 8, box.End);
                    }
                    // Skips the sample description index.
                    if ((flags & 0x2) != 0)
                    {
                        position += 4;
                    }
                    if ((flags & 0x8) != 0)
                    {
                        defaultSampleDuration = (uint)Read(ref position, 4, box.End);
                    }
                    if ((flags & 0x10) != 0)
                    {
                        defaultSampleSize = (uint)Read(ref position, 4, box.End);
                    }
                }
                else if (box.Type == "trun")
                {
                    foundTrun = true;
                    uint flags = (uint)Read(ref position, 4, box.End) & 0xFFFFFF;
                    ulong sampleCount = Read(ref position, 4, box.End);
                    // A data offset counts from the base; a run without one continues where the
                    // previous run's data ends.
                    ulong dataOffset = (flags & 0x1) != 0 ? baseDataOffset + (ulong)(int)Read(ref position, 4, box.End) : nextDataOffset ?? baseDataOffset;
                    // Skips the first-sample flags.
                    if ((flags & 0x4) != 0)
                    {
                        position += 4;
                    }

                    // Timestamps continue from the durations of all earlier samples, across every
                    // trun and traf.
                    ulong timestamp = presentationTime + sampleDurations;
                    for (ulong i = 0; i < sampleCount; i++)
                    {
                        uint sampleDuration = (flags & 0x100) != 0 ? (uint)Read(ref position, 4, box.End) : defaultSampleDuration;
                        uint sampleSize = (flags & 0x200) != 0 ? (uint)Read(ref position, 4, box.End) : defaultSampleSize;
                        // Skips per-sample flags and composition time offsets.
                        position += ((flags & 0x400) != 0 ? 4 : 0) + ((flags & 0x800) != 0 ? 4 : 0);

                        // Example: at 1112 with sizes 500 and 300, the frames start at 1112 and
                        // 1612, and the next run continues at 1912.
                        frames.Add(new FrameData(timestamp, (uint)dataOffset, sampleSize, null));
                        timestamp += sampleDuration;
                        sampleDurations += sampleDuration;
                        dataOffset += sampleSize;
                    }
                    nextDataOffset = dataOffset;
                }
                else if (box.Type == "uuid" && IsUuid(box, tfxdUuid))
                {
                    position += 16;
                    // The top byte is the box version; version 1 widens the time fields to 8
                    // bytes.
                    int fieldSize = Read(ref position, 4, box.End) >> 24 == 1 ? 8 : 4;
                    Read(ref position, fieldSize, box.End); // absolute time
                    // A later tfxd overwrites an earlier one.
                    fragmentDuration = Read(ref position, fieldSize, box.End);
                }
                else if (box.Type == "uuid" && IsUuid(box, tfrfUuid))
                {
                    position += 16;
                    int fieldSize = Read(ref position, 4, box.End) >> 24 == 1 ? 8 : 4;
                    // The count is one byte, so at most 255 entries. A later tfrf replaces the
                    // array.
                    fragmentInfo = new FragmentInfo[Read(ref position, 1, box.End)];
                    for (int i = 0; i < fragmentInfo.Length; i++)
                    {
                        fragmentInfo[i].StartTime = Read(ref position, fieldSize, box.End);
                        fragmentInfo[i].Duration = Read(ref position, fieldSize, box.End);
                    }
                }
            }

            return foundTrun;
        }


        private bool IsUuid(Box box, byte[] uuid)
        {
            // The payload must hold 16 bytes before the comparison.
            return box.End - box.Payload >= 16 && data.AsSpan(box.Payload, 16).SequenceEqual(uuid);
        }


        /// <summary>
        /// Reads a big-endian number of length bytes at position, which must end by end, and moves
        /// position past it.
        /// </summary>
        private ulong Read(ref int position, int length, int end)
        {
            // Catches a field that would run past end, so no read leaves its box.
            if (position < 0 || position + length > end)
            {
                throw new ChunkParserException(String.Format("A box ends before its field at {0}", position));
            }

            ulong value = 0;
            for (int i = 0; i < length; i++)
            {
                // Big-endian: bytes 00 00 01 00 give 256.
                value = (value << 8) | data[position + i];
            }
            position += length;
            return value;
        }
        #endregion
    }
}
