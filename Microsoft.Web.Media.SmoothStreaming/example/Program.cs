// The library's example: one pass of the caller's part. Downloads each fragment URL, parses it,
// prints its frames, and prints the bitrate the heuristics suggest for the next chunk.
//   dotnet run --project Microsoft.Web.Media.SmoothStreaming/example -- 300000,1000000 http://127.0.0.1:8000/frag1 ...
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.Media.SmoothStreaming;

namespace SmoothStreamingExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Needs a bitrate list and at least one URL.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SmoothStreamingExample BITRATE[,BITRATE...] URL [URL...]");
                // Exit code 2 for a usage error.
                return 2;
            }

            // Comma-separated bits-per-second values, e.g. "300000,1000000" gives two entries; a
            // value that is not a number makes ulong.Parse throw.
            ManifestBitrateInfo[] bitrates = args[0].Split(',').Select(b => new ManifestBitrateInfo(ulong.Parse(b))).ToArray();
            ApplicationStateInfo state = new ApplicationStateInfo(new MediaElement());
            // On-demand presentation with end time 0 and a single video stream offered at the
            // given bitrates.
            state.ManifestInfo = new ManifestInfo(false, 0, new StreamInfo(MediaStreamType.Video, bitrates));
            ulong[] bitrateSelection = state.ManifestVideoBitrateInfo.Select(b => b.Bitrate).ToArray();
            CombinedNetworkBufferHeuristicsModule heuristics = new CombinedNetworkBufferHeuristicsModule(state);

            // Take blocks here until the handler adds a download that has ended.
            BlockingCollection<DownloadStateInfo> ended = new BlockingCollection<DownloadStateInfo>();
            using (DownloadManager downloadManager = new DownloadManager())
            {
                downloadManager.DownloadStateChange += (sender, info) =>
                {
                    // Only complete and failed downloads are queued; other stages are ignored.
                    if (info.DownloadStage == DownloadStage.Complete || info.DownloadStage == DownloadStage.Error)
                    {
                        ended.Add(info);
                    }
                };

                ulong startTime = 0;
                // Starts at 0, so the first chunk is reported with bitrate 0.
                ulong bitrate = 0;
                for (int i = 1; i < args.Length; i++)
                {
                    DownloadStateInfo scheduled = downloadManager.ScheduleDownload(args[i], null);
                    DownloadStateInfo info;
                    // Matches by reference: the loop waits for the very object ScheduleDownload
                    // returned.
                    do
                    {
                        // An end stage can be reported more than once: wait for this download's.
                        info = ended.Take();
                    }
                    while (info != scheduled);

                    Console.WriteLine("{0}: {1}, {2} bytes", info.Url, info.DownloadStage, info.BytesReceived);
                    if (info.DownloadStage != DownloadStage.Complete)
                    {
                        // A failed download does not advance startTime, so the next chunk starts
                        // at the same time.
                        continue;
                    }

                    // Ids start at 0 for the first URL, args[1].
                    MediaChunk chunk = new MediaChunk(i - 1, startTime, 0, MediaStreamType.Video);
                    chunk.RawData = info.RawData;
                    chunk.Size = (ulong)info.BytesReceived;
                    chunk.Bitrate = bitrate;
                    chunk.Parser = new FragmentChunkParser();
                    chunk.State = MediaChunk.ChunkState.Downloaded;

                    // Stays null when the chunk announces no following fragments, hence the
                    // empty-array fallback below.
                    FragmentInfo[] fragmentInfo = null;
                    chunk.ParseHeader(ref fragmentInfo);
                    Console.WriteLine("  chunk {0}: {1}, start {2}, duration {3}", chunk.Id, chunk.State, chunk.StartTime, chunk.Duration);
                    if (chunk.State != MediaChunk.ChunkState.Parsed)
                    {
                        continue;
                    }

                    for (FrameData frame = chunk.GetNextFrame(); frame != null; frame = chunk.GetNextFrame())
                    {
                        Console.WriteLine("  frame at {0}: offset {1}, size {2}", frame.Timestamp, frame.StartOffset, frame.FrameSize);
                    }
                    foreach (FragmentInfo fragment in fragmentInfo ?? new FragmentInfo[0])
                    {
                        Console.WriteLine("  next fragment at {0}, duration {1}", fragment.StartTime, fragment.Duration);
                    }

                    // The download is reported first so that the suggestion can use its measured
                    // rate. The suggestion then becomes the Bitrate of the next chunk.
                    heuristics.ReportDownloadComplete(chunk, info.DownloadStartTime, info.DownloadEndTime);
                    bitrate = heuristics.SuggestBitrateForChunk(chunk, bitrate, bitrateSelection);
                    heuristics.ReportChosenBitrate(bitrate);
                    Console.WriteLine("  suggested bitrate for the next chunk: {0}", bitrate);
                    // Each parsed chunk starts where the previous one ended.
                    startTime += chunk.Duration;
                }
            }

            // Runs after the using block has disposed the download manager.
            state.Dispose();
            return 0;
        }
    }
}
