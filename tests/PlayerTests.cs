/*
 * Tests that start the player app with init parameters given as key and value pairs, then check
 * the page, the theme resources, the chosen video item, autoplay, the end-of-media behaviour, the
 * error written for an unhandled failure, and the string-to-colour converter. Each app test goes
 * through Start, which builds the parameters, raises startup, waits for the dispatcher and reads
 * the controller from the page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lorbevia.Converters;
using SLMedia.SmoothStreaming;
using SLMedia.Video;
using Xunit;

namespace Tests
{
    public class PlayerTests
    {
        /// <summary>
        /// The expected ThemeColorOne resource when the parameter is missing or empty.
        /// </summary>
        private static readonly Color AppThemeColorOne = Color.FromArgb(0xFF, 0x1E, 0x5A, 0x8C);

        // Starts the app as the plug-in does, and returns its player.
        private static VideoController Start(out playerss.App app, params string[] initParams)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            // Arguments are read as key then value, so an odd count throws at i + 1, and a
            // repeated key keeps its last value.
            for (int i = 0; i < initParams.Length; i += 2)
            {
                parameters[initParams[i]] = initParams[i + 1];
            }

            app = new playerss.App();
            app.RaiseStartup(parameters);
            // Lets work queued during startup finish before RootVisual and the controller are
            // read.
            Deployment.Current.Dispatcher.WaitIdle();
            UserControl page = app.RootVisual as UserControl;
            // Gives null when the root visual is not a UserControl; a DataContext that is not a
            // VideoController throws on the cast.
            return page == null ? null : (VideoController)((FrameworkElement)page.Content).DataContext;
        }

        [Fact]
        public void StartupWithoutInitParamsShowsThePageAndPlaysNothing()
        {
            playerss.App app;
            VideoController player = Start(out app);

            Assert.IsType<playerss.MainPage>(app.RootVisual);
            Assert.Null(player.CurrentItem);
            Assert.False(player.AutoPlay);
            Assert.Equal(AppThemeColorOne, app.Resources["ThemeColorOne"]);
        }

        [Fact]
        public void ThemeColoursReplaceTheResourcesOnlyWhenGiven()
        {
            playerss.App app;
            // An empty value leaves the default resource, while the three-digit "F00" doubles each
            // digit into opaque red (255, 0, 0).
            Start(out app, "themeColorOne", "", "themeColorTwo", "F00");
            Assert.Equal(AppThemeColorOne, app.Resources["ThemeColorOne"]);
            Assert.Equal(Color.FromArgb(255, 255, 0, 0), app.Resources["ThemeColorTwo"]);

            Start(out app, "themeColorOne", "#336699");
            Assert.Equal("#FF336699", app.Resources["ThemeColorOne"].ToString());
        }

        [Fact]
        public void VideoUrlPicksTheItemByItsExtension()
        {
            playerss.App app;
            // The extension picks the item: ".ism" gives a smooth item with "/manifest" appended,
            // ".mp4" a plain item with the URL unchanged, and ".avi" no item.
            VideoItem smooth = Start(out app, "videoUrl", "http://127.0.0.1:8000/clip.ism").CurrentItem;
            Assert.IsType<SmoothVideoItem>(smooth);
            Assert.Equal("http://127.0.0.1:8000/clip.ism/manifest", smooth.Source);

            VideoItem progressive = Start(out app, "videoUrl", "http://127.0.0.1:8000/clip.mp4").CurrentItem;
            Assert.IsType<VideoItem>(progressive);
            Assert.Equal("http://127.0.0.1:8000/clip.mp4", progressive.Source);

            Assert.Null(Start(out app, "videoUrl", "http://127.0.0.1:8000/clip.avi").CurrentItem);
        }

        [Fact]
        public void AutoPlayTrueInAnyCasePlaysAtOnce()
        {
            playerss.App app;
            // "TRUE" plays at once but "yes" does not, so only the word true in any letter case
            // counts.
            Assert.True(Start(out app, "videoUrl", "http://127.0.0.1:8000/clip.ism", "autoPlay", "TRUE").VideoAdapter.IsPlaying);
            Assert.False(Start(out app, "videoUrl", "http://127.0.0.1:8000/clip.ism", "autoPlay", "yes").VideoAdapter.IsPlaying);
        }

        [Fact]
        public void MediaEndStopsThePlayerAtTheStart()
        {
            playerss.App app;
            VideoController player = Start(out app, "videoUrl", "http://127.0.0.1:8000/clip.wmv", "autoPlay", "true");

            // After media ends at 30 seconds, the player must be stopped and back at its Start
            // position.
            player.VideoAdapter.ReportMediaEnded(TimeSpan.FromSeconds(30));

            Assert.False(player.VideoAdapter.IsPlaying);
            Assert.Equal(player.Start, player.Position);
        }

        [Fact]
        public void UnhandledErrorIsThrownInThePage()
        {
            TextWriter standardError = Console.Error;
            StringWriter page = new StringWriter();
            // Console.Error is captured here and restored in finally, so later output reaches the
            // real stream even if Start throws.
            Console.SetError(page);
            try
            {
                playerss.App app;
                Start(out app, "videoUrl", "http://127.0.0.1:99999/clip.mp4");
            }
            finally
            {
                Console.SetError(standardError);
            }
            // Port 99999 is above 65535 and makes the URI invalid, and the error must come as one
            // script line.
            Assert.StartsWith("throw new Error(\"Unhandled Error in Silverlight Application Invalid URI", page.ToString());
            Assert.Single(page.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void String2ColorGivesAnOpaqueBrushOrBlack()
        {
            String2Color converter = new String2Color();
            // The cast assumes every input yields a SolidColorBrush, including rejected ones.
            Func<string, string> convert = text => ((SolidColorBrush)converter.Convert(text, null, null, null)).Color.ToString();

            Assert.Equal("#FFAABBCC", convert("abc"));
            Assert.Equal("#FFAABBCC", convert("#ABC"));
            Assert.Equal("#FF336699", convert("336699"));
            Assert.Equal("#FF336699", convert("#336699"));
            // Eight digits lose their alpha: 80 becomes FF, so the brush is always opaque.
            Assert.Equal("#FF336699", convert("80336699"));
            Assert.Equal("#FF336699", convert("#00336699"));
            // Wrong lengths and non-hex characters fall back to opaque black.
            foreach (string rejected in new[] { "", "#12", "12345", "GGG", ":;<", "#?@=>:;" })
            {
                Assert.Equal("#FF000000", convert(rejected));
            }
            Assert.Throws<NotSupportedException>(() => converter.ConvertBack(null, null, null, null));
        }
    }
}
