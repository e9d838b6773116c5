/*
 * Signals misuse of a media chunk, such as reading frames before its header is parsed.
 */
using System;

namespace Microsoft.Web.Media.SmoothStreaming
{
    class MediaChunkException : SmoothStreamingException
    {
        #region C'Tor/D'Tor
        public MediaChunkException(String errorMessage)
            : base(errorMessage)
        {
        }
        #endregion
    }
}
