// Stand-in for the SLMedia player library's SLMedia.SmoothStreaming: an item played through its manifest.
namespace SLMedia.SmoothStreaming
{
    public class SmoothVideoItem : SLMedia.Video.VideoItem
    {
    }
}
