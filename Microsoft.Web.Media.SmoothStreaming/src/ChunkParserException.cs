using System;

namespace Microsoft.Web.Media.SmoothStreaming
{
    /// <summary>
    /// Thrown by a chunk parser for data that is not a chunk it can parse.
    /// </summary>
    class ChunkParserException : SmoothStreamingException
    {
        #region C'Tor/D'Tor
        public ChunkParserException(String errorMessage)
            : base(errorMessage)
        {
        }
        #endregion
    }
}
