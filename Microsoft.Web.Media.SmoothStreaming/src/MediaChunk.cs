/*
 * Holds one downloaded media fragment and drives its parsing through an IChunkParser. The caller
 * supplies RawData and Parser and sets State to Downloaded. ParseHeader then wraps the bytes in a
 * MemoryStream, has the parser read the header, and leaves State at Parsed or Error. GetNextFrame
 * and Seek work only on a Parsed chunk. GetNextFrame pulls frames one at a time and updates the
 * remaining size and duration, while Seek hands positioning to the parser. Reset releases the
 * stream, parser and data so the chunk can be filled again. ParseHeader and Reset lock the
 * instance; the other members do not.
 */
using System;
using System.IO;
using System.Windows.Media;
using Microsoft.Web.Media.Diagnostics;

namespace Microsoft.Web.Media.SmoothStreaming
{
    /// <summary>
    /// This is the base class for data that represents
    /// an actual MediaChunk.
    /// </summary>
    class MediaChunk
    {
        #region Private Members
        private const String className = "MediaChunk";
        #endregion


        #region C'Tor/D'Tor
        public MediaChunk(int chunkId, ulong chunkPresentationTime, ulong chunkDuration, MediaStreamType mediaType)
        {
            // Starts as Initialized, so ParseHeader refuses the chunk until something sets State
            // to Downloaded.
            State = ChunkState.Initialized;
            
            this.Id = chunkId;
            this.StartTime = chunkPresentationTime;
            this.Duration = chunkDuration;
            this.MediaType = mediaType;
            this.RawData = null;
            this.ChunkParserStream = null;
        }
        #endregion


        #region public Enums
        /// <summary>
        /// The usual progression is Initialized, Downloaded, BeginParsing, then Parsed or Error.
        /// </summary>
        public enum ChunkState
        {
            Initialized,
            Downloaded,            
            BeginParsing,
            Parsed,
            Error
        };
        #endregion


        #region public Members
        /// <summary>
        /// Returns next frame, if any. Returns null if there are no more frames in the chunk.
        /// </summary>        
        /// <returns>Frame object for the next frame or null if error or no more frames available.</returns>
        public FrameData GetNextFrame()
        {
            FrameData frameData = null;
            
            // Misuse throws instead of returning null, so a null result always means the parser
            // had no frame to give.
            if (Parser == null || State != ChunkState.Parsed)
            {
                throw new MediaChunkException("GetNextFrame called before chunk was parsed");
            }

            frameData = Parser.GetNextFrame();

            // A null from the parser ends the chunk, and both remaining counters drop to zero.
            if (frameData == null)
            {
                Tracing.Trace(className,
                              "GetNextFrame",
                              TraceArea.Data,
                              TraceLevel.Verbose,
                              "Chunk parser returned a null frame - end of chunk (or chunk error)");
                SizeRemaining = 0;
                DurationRemaining = 0;
            }
            else
            {
                CurrentOffset = frameData.StartOffset;
                // Example: StartTime 10,000,000, Duration 20,000,000 and a frame at 15,000,000
                // leave DurationRemaining at 15,000,000. SizeRemaining depends on Size, which the
                // caller sets.
                DurationRemaining = Duration - (frameData.Timestamp - StartTime);
                SizeRemaining = Size - CurrentOffset;            
            }
            
            return frameData;
        }


        public bool ParseHeader(ref FragmentInfo[] fragmentInfo)
        {
            bool result = false;
            // Cleared first, so the caller gets null on every failure path where the parser has
            // not filled it.
            fragmentInfo = null;
            ulong chunkDuration = 0;
            Tracing.TraceFunctionEntry(className, "ParseHeader", TraceArea.Data);
            // Locks on the instance, the same lock Reset takes.
            lock (this)
            {
                Tracing.Trace(className,
                              "ParseHeader",
                              TraceArea.Data,
                              TraceLevel.Verbose,
                              "Parsing {0} chunk # {1}",
                              MediaType,
                              Id);

                // Any other state, including a chunk that is already Parsed, parses nothing and
                // ends in Error below.
                if (State != ChunkState.Downloaded)
                {
                    Tracing.Trace(className,
                                  "ParseHeader",
                                  TraceArea.Data,
                                  TraceLevel.Error,
                                  "Attempt to parse the header of a chunk whose state is not downloaded.  State = {0}",
                                  State);
                }
                else
                {
                    State = ChunkState.BeginParsing;

                    // Each of these three checks only traces. A missing parser, a stream left from
                    // an earlier parse that Reset has not cleared, or missing RawData all fall
                    // through to Error.
                    if (Parser == null)
                    {
                        Tracing.Trace(className,
                                      "ParseHeader",
                                      TraceArea.Data,
                                      TraceLevel.Error,
                                      "Attempt to parse the header of a chunk with a null parse.");
                    }
                    else if (ChunkParserStream != null)
                    {
                        Tracing.Trace(className,
                                      "ParseHeader",
                                      TraceArea.Data,
                                      TraceLevel.Error,
                                      "Attempt to parse a chunk with an existing stream");
                    }
                    else if (RawData == null)
                    {
                        Tracing.Trace(className,
                                      "ParseHeader",
                                      TraceArea.Data,
                                      TraceLevel.Error,
                                      "Attempt to parse a chunk with no data");
                    }
                    else
                    {
                        try
                        {
                            // This stream stays in ChunkParserStream until Reset closes it.
                            ChunkParserStream = new MemoryStream(RawData);
                            
                            // The parser receives the chunk's start time before it reads the
                            // header.
                            Parser.SetPresentationTime(StartTime);

                            result = Parser.ParseHeader(ChunkParserStream, 
                                                        ref fragmentInfo,
                                                        out chunkDuration);
                            if (!result)
                            {
                                Tracing.Trace(className,
                                              "ParseHeader",
                                              TraceArea.Data,
                                              TraceLevel.Error,
                                              "Chunk parser failed to parse chunk header");
                            }
                            else
                            {
                                // A Duration of zero is replaced by the header's value; a nonzero
                                // Duration is kept even if the header differs.
                                if (Duration == 0)
                                {
                                    Duration = chunkDuration;
                                }

                                State = ChunkState.Parsed;
                            }
                        }
                        catch (ChunkParserException cpe)
                        {
                            Tracing.Trace(className,
                                          "ParseHeader",
                                          TraceArea.Data,
                                          TraceLevel.Error,
                                          "Caught chunk parser exception {0} trying to parse chunk header for chunk {1}",
                                          cpe.Message,
                                          Id);
                        }

                        if (result)
                        {
                            // Frame reading starts with the whole duration remaining.
                            DurationRemaining = this.Duration;
                        }
                    }
                }

                // Every path that reaches this point leaves the chunk either Parsed or Error.
                if (!result)
                {
                    State = ChunkState.Error;
                }
                else
                {
                    State = ChunkState.Parsed;
                }
            }

            Tracing.TraceFunctionExit(className, "ParseHeader", TraceArea.Data);
            return result;
        }


        public void Reset()
        {
            lock (this)
            {
                // Closing and clearing the stream lets a later ParseHeader pass its
                // existing-stream check.
                if (ChunkParserStream != null)
                {
                    ChunkParserStream.Close();
                    ChunkParserStream = null;
                }

                // State, Id, StartTime and Duration are left unchanged. Before parsing again, the
                // caller must supply RawData and Parser and set State to Downloaded.
                Parser = null;
                CurrentOffset = 0;
                DurationRemaining = 0;
                RawData = null;
                Size = 0;
                SizeRemaining = 0;
            }
            
            Tracing.Trace(className,
                          "Reset",
                          TraceArea.Data,
                          TraceLevel.Verbose,
                          "Resetting {0} chunk # {1}",
                          MediaType.ToString(),
                          Id);
        }


        public bool Seek(ulong desiredPosition, ref ulong seekedPosition)
        {
            bool result = false;
            Tracing.TraceFunctionEntry(className, "Seek", TraceArea.Data);

            // Zeroed up front, so every failure reports position 0.
            seekedPosition = 0;

            if (Parser == null || State != ChunkState.Parsed)
            {
                Tracing.Trace(className,
                              "Seek",
                              TraceArea.Data,
                              TraceLevel.Error,
                              "Trying to seek to position {0} on a chunk that has not been parsed",
                              desiredPosition);
            }
            // Make sure the seek position is valid
            else if (desiredPosition != 0 &&
                     (desiredPosition < StartTime || 
                      desiredPosition > (StartTime + Duration)))
            {
                // Bounds are inclusive. With StartTime 10,000,000 and Duration 20,000,000,
                // positions from 10,000,000 to 30,000,000 pass and 35,000,000 fails.
                Tracing.Trace(className,
                              "Seek",
                              TraceArea.Data,
                              TraceLevel.Error,
                              "Desired seek position {0} is outside the bounds of this chunk: {1} - {2}",
                              desiredPosition,
                              StartTime,
                              StartTime + Duration);
            }
            else if (desiredPosition == 0)
            {
                // A position of 0 means the chunk's start, so it reports StartTime rather than 0.
                Parser.Rewind();
                seekedPosition = StartTime;
                result = true;
            }
            else
            {
                // The parser returns the position it actually reached, which may differ from the
                // one requested.
                seekedPosition = Parser.Seek(desiredPosition);
                Tracing.Trace(className,
                              "Seek",
                              TraceArea.Data,
                              TraceLevel.Info,
                              "Successfully seeked to position {0}.  Requested seek position was {1}.",
                              seekedPosition,
                              desiredPosition);
                result = true;
            }

            Tracing.TraceFunctionExit(className, "Seek", TraceArea.Data);
            return result;
        }
        #endregion


        #region public Properties
        public ulong Bitrate { get; set; }
        public Stream ChunkParserStream { get; private set; }
        public ulong CurrentOffset { get; private set; }
        public UInt32 DownloadSessionId { get; set; }
        public ulong Duration { get; set; }
        public ulong DurationRemaining { get; set; }
        public ulong EstimatedDuration { get; set; } // this parameter is used to calculate downloads when we are measuring speed.        
        public int Id { get; set; }
        public MediaStreamType MediaType { get; set; }
        public IChunkParser Parser { get; set; }
        public byte[] RawData { get; set; }
        public ulong Size { get; set; }
        public ulong SizeRemaining { get; set; }
        public ulong StartTime { get; set; }

        
        /// <summary>
        /// The setter is public because callers move the chunk to Downloaded themselves.
        /// </summary>
        public ChunkState State { get; set; }
        public String Url { get; set; }
        #endregion
    }
}
