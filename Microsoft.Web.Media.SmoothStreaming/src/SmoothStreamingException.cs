/*
 * Base exception for this library's errors. Each constructor forwards its message and inner
 * exception unchanged to Exception.
 */
using System;


namespace Microsoft.Web.Media.SmoothStreaming
{
    public class SmoothStreamingException : Exception
    {
        public SmoothStreamingException()
            : base()
        {
        }

        public SmoothStreamingException(String message) : base(message)
        {
        }

        public SmoothStreamingException(String message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
