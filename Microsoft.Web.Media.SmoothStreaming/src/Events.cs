using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace Microsoft.Web.Media.SmoothStreaming
{
    /// <summary>
    /// Event args for BitrateChanged event.
    /// </summary>
    public class BitrateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the BitrateChangedEventArgs class.
        /// </summary>
        /// <param name="streamType">Stream type</param>
        /// <param name="bitrate">Bitrate in bits per second</param>
        /// <param name="timestamp">Timestamp when bitrate change took effect</param>
        public BitrateChangedEventArgs(MediaStreamType streamType, ulong bitrate, DateTime timestamp)
        {
            // The constructor only copies its arguments and validates none of them, so any
            // combination of stream type, bitrate and timestamp is accepted as given.
            StreamType = streamType;
            // Bitrate is in bits per second, matching the values the heuristics modules pick from
            // their bitrate selection.
            Bitrate = bitrate;
            Timestamp = timestamp;
        }

        /// <summary>
        /// Gets or sets the bitrate in bits per second.
        /// </summary>
        public ulong Bitrate
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the stream type.
        /// </summary>
        public MediaStreamType StreamType
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the timestamp.
        /// </summary>
        public DateTime Timestamp
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Event args for BufferStatusUpdate Event.
    /// </summary>
    public class BufferStatusUpdateEventArgs: EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the BufferStatusUpdateEventArgs class.
        /// </summary>
        public BufferStatusUpdateEventArgs()
        {
        }

        /// <summary>
        /// Initializes a new instance of the BufferStatusUpdateEventArgs class.
        /// </summary>
        /// <param name="streamType">Stream type</param>
        /// <param name="audioBufferLevelBytes">Audio (QOE) buffer level in bytes</param>
        /// <param name="audioBufferLevelMilliseconds">Audio buffer level in milliseconds</param>
        /// <param name="videoBufferLevelBytes">Video (QOE) buffer level in bytes</param>
        /// <param name="videoBufferLevelMilliseconds">Video buffer level in milliseconds</param>
        /// <param name="bufferingProgress">Buffering progress (percentage complete)</param>
        /// <param name="haveSufficientBufferForPlayback">Flag indicating enough data buffered to play</param>
        public BufferStatusUpdateEventArgs(
            MediaStreamType streamType,
            uint audioBufferLevelBytes,
            uint audioBufferLevelMilliseconds,
            uint videoBufferLevelBytes,
            uint videoBufferLevelMilliseconds,
            double bufferingProgress,
            bool haveSufficientBufferForPlayback)
        {
            // The byte levels arrive as uint but are stored in ulong properties; the widening is
            // implicit and loses nothing.
            AudioBufferLevelBytes = audioBufferLevelBytes;
            // The millisecond levels stay uint in both the parameter and the property, unlike the
            // byte levels.
            AudioBufferLevelMilliseconds = audioBufferLevelMilliseconds;
            VideoBufferLevelBytes = videoBufferLevelBytes;
            VideoBufferLevelMilliseconds = videoBufferLevelMilliseconds;
            // StreamType is a single value even though both audio and video levels are carried, so
            // both levels travel in every update whichever stream raised it.
            StreamType = streamType;
            // BufferingProgress is stored as given; no clamping to a 0 to 100 range happens here.
            BufferingProgress = bufferingProgress;
            HaveSufficientBufferForPlayback = haveSufficientBufferForPlayback;
        }

        /// <summary>
        /// Gets or sets the audio buffer level in bytes.
        /// </summary>
        public ulong AudioBufferLevelBytes
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the audio buffer level in milliseconds.
        /// </summary>
        public uint AudioBufferLevelMilliseconds
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the buffering progress (percentage complete)
        /// </summary>
        public double BufferingProgress
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the flag indicating whether the buffer level is above the value required for playback.
        /// </summary>
        public bool HaveSufficientBufferForPlayback
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the stream type.
        /// </summary>
        public MediaStreamType StreamType
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the video buffer level in bytes.
        /// </summary>
        public ulong VideoBufferLevelBytes
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the video buffer level in milliseconds.
        /// </summary>
        public uint VideoBufferLevelMilliseconds
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Event args for DiagnosticCompleted event.
    /// </summary>
    public class DiagnosticCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the DiagnosticCompletedEventArgs class.
        /// </summary>
        /// <param name="diagnosticKind">Kind of diagnostic</param>
        /// <param name="result">Result of diagnostic</param>
        public DiagnosticCompletedEventArgs(MediaStreamSourceDiagnosticKind diagnosticKind, long result)
        {
            // Result is a long whose meaning depends on DiagnosticKind; this class does not
            // interpret it.
            DiagnosticKind = diagnosticKind;
            Result = result;
        }

        /// <summary>
        /// Gets or sets the diagnostic kind.
        /// </summary>
        public MediaStreamSourceDiagnosticKind DiagnosticKind
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the diagnostic result.
        /// </summary>
        public long Result
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Event args for ErrorOccurred event.
    /// </summary>
    public class ErrorOccurredEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the ErrorOccurredEventArgs class.
        /// </summary>
        /// <param name="errorMessage">Error message</param>
        public ErrorOccurredEventArgs(string errorMessage)
        {
            // A null or empty message is stored unchanged.
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        public string ErrorMessage
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Event args for OpenMediaComplete event.
    /// </summary>
    public class OpenMediaCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the OpenMediaCompletedEventArgs class.
        /// </summary>
        /// <param name="mediaAttributes">Media attributes</param>
        /// <param name="mediaStreamDescriptions">Media stream descriptions</param>
        public OpenMediaCompletedEventArgs(
            IDictionary<MediaSourceAttributesKeys, string> mediaAttributes,
            IEnumerable<MediaStreamDescription> mediaStreamDescriptions)
        {
            // The dictionary and sequence are stored by reference, so later changes by the creator
            // show through these properties.
            MediaAttributes = mediaAttributes;
            MediaStreamDescriptions = mediaStreamDescriptions;
        }

        /// <summary>
        /// Gets or sets the media attributes.
        /// </summary>
        public IDictionary<MediaSourceAttributesKeys, string> MediaAttributes
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the media stream descriptions.
        /// </summary>
        public IEnumerable<MediaStreamDescription> MediaStreamDescriptions
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Event args for SampleCompleted event.
    /// </summary>
    public class SampleCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the SampleCompletedEventArgs class.
        /// </summary>
        /// <param name="mediaStreamSample">Completed media stream sample</param>
        public SampleCompletedEventArgs(MediaStreamSample mediaStreamSample)
        {
            MediaStreamSample = mediaStreamSample;
        }

        /// <summary>
        /// Gets or sets the media stream sample.
        /// </summary>
        public MediaStreamSample MediaStreamSample
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Event args for SampleProgress event.
    /// </summary>
    public class SampleProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the SampleProgressEventArgs class.
        /// </summary>
        /// <param name="percentageComplete">Percentage complete</param>
        public SampleProgressEventArgs(double percentageComplete)
        {
            PercentageComplete = percentageComplete;
        }

        /// <summary>
        /// Gets or sets the percentage complete.
        /// </summary>
        public double PercentageComplete
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Event args for SeekCompleted event.
    /// </summary>
    public class SeekCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the SeekCompletedEventArgs class.
        /// </summary>
        /// <param name="position">Completed seek position</param>
        /// <param name="notify">Indicates if caller should notify underlying MediaStreamSource</param>
        public SeekCompletedEventArgs(long position, bool notify)
        {
            // ActualSeekPosition is the position the seek ended at, which may differ from the
            // position that was requested.
            ActualSeekPosition = position;
            NotifyMediaStreamSource = notify;
        }

        /// <summary>
        /// Gets or sets the actual seek position.
        /// </summary>
        public long ActualSeekPosition
        {
            get;
            set;
        }

        /// <summary>
        /// When true, the handler is expected to report the seek completion to the underlying
        /// MediaStreamSource; when false it should not.
        /// </summary>
        public bool NotifyMediaStreamSource
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Event args for error event.
    /// </summary>
    public class SmoothStreamingErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the SmoothStreamingErrorEventArgs class.
        /// </summary>
        /// <param name="ex">Exception</param>
        /// <param name="errorMessage">Error message for update to user</param>
        /// <param name="errorCode">Error code</param>
        public SmoothStreamingErrorEventArgs(Exception ex, string errorMessage, int errorCode)
        {
            // Any of the three values may be null or zero; nothing here checks them.
            ErrorException = ex;
            ErrorMessage = errorMessage;
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Gets or sets the error code.
        /// </summary>
        public int ErrorCode
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the exception.
        /// </summary>
        public Exception ErrorException
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        public string ErrorMessage
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Event args for SeekToLiveEvent.
    /// </summary>
    public class SmoothStreamingSeekToLiveEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the SmoothStreamingSeekToLiveEventArgs class.
        /// </summary>
        public SmoothStreamingSeekToLiveEventArgs()
        {
        }

        /// <summary>
        /// Initializes a new instance of the SmoothStreamingSeekToLiveEventArgs class.
        /// </summary>
        /// <param name="succeeded">Succeeded</param>
        /// <param name="startTime">Start time</param>
        /// <param name="endTime">End time</param>
        /// <param name="duration">Duration</param>
        /// <param name="suggestedLivePosition">Suggested live position</param>
        public SmoothStreamingSeekToLiveEventArgs(bool succeeded, double startTime, double endTime, double duration, double suggestedLivePosition)
        {
            // The numeric fields are kept as given even when Succeeded is false, so a handler
            // should check Succeeded before trusting them.
            Succeeded = succeeded;
            StartTime = startTime;
            EndTime = endTime;
            Duration = duration;
            // SuggestedLivePosition is not checked against StartTime or EndTime here.
            SuggestedLivePosition = suggestedLivePosition;
        }

        /// <summary>
        /// Gets or sets the duration.
        /// </summary>
        public double Duration
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the end time.
        /// </summary>
        public double EndTime
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the start time.
        /// </summary>
        public double StartTime
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether this operation succeeded.
        /// </summary>
        public bool Succeeded
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the suggested live position.
        /// </summary>
        public double SuggestedLivePosition
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Event args for SwitchMediaStreamCompleted event.
    /// </summary>
    public class SwitchMediaStreamCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the SwitchMediaStreamCompletedEventArgs class.
        /// </summary>
        /// <param name="mediaStreamDescription">Media stream description</param>
        public SwitchMediaStreamCompletedEventArgs(MediaStreamDescription mediaStreamDescription)
        {
            // The description is stored by reference.
            MediaStreamDescription = mediaStreamDescription;
        }

        /// <summary>
        /// Gets or sets the media stream description.
        /// </summary>
        public MediaStreamDescription MediaStreamDescription
        {
            get;
            set;
        }
    }
}
