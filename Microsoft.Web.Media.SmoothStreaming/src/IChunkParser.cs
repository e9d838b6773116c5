using System;
using System.IO;

namespace Microsoft.Web.Media.SmoothStreaming
{
    /// <summary>
    /// Reads the frames of one downloaded chunk for MediaChunk.
    /// </summary>
    internal interface IChunkParser
    {
        /// <summary>
        /// Sets the timestamp of the chunk's first frame; called before ParseHeader.
        /// </summary>
        void SetPresentationTime(ulong presentationTime);

        /// <summary>
        /// Reads the chunk's header; fragmentInfo gets the fragments it announces (null when none) and
        /// duration the chunk's duration. Throws ChunkParserException for data that is not a chunk.
        /// </summary>
        bool ParseHeader(Stream stream, ref FragmentInfo[] fragmentInfo, out ulong duration);

        /// <summary>
        /// Returns the next frame, or null after the last.
        /// </summary>
        FrameData GetNextFrame();

        void Rewind();

        /// <summary>
        /// Moves to the last frame at or before position and returns its timestamp.
        /// </summary>
        ulong Seek(ulong position);
    }
}
