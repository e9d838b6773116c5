// Stand-in for the browser plug-in: starts playerss.App with the page's init params, as in
//   dotnet run --project stubs/SilverlightHost -- "videoUrl=http://127.0.0.1:8000/clip.ism,autoPlay=true,themeColorOne=#336699"
// and prints what a person would see, since nothing is drawn here.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using SLMedia.Video;

namespace SilverlightHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Dictionary<string, string> initParams = new Dictionary<string, string>();
            foreach (string pair in (args.Length > 0 ? args[0] : string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split('=', 2);
                initParams[parts[0].Trim()] = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            }

            playerss.App app = new playerss.App();
            app.RaiseStartup(initParams);
            Deployment.Current.Dispatcher.WaitIdle();

            Console.WriteLine("ThemeColorOne: {0}", app.Resources["ThemeColorOne"]);
            Console.WriteLine("ThemeColorTwo: {0}", app.Resources["ThemeColorTwo"]);
            Console.WriteLine("RootVisual: {0}", app.RootVisual == null ? "(none)" : app.RootVisual.GetType().FullName);

            UserControl page = app.RootVisual as UserControl;
            VideoController controller = page == null ? null : (VideoController)((FrameworkElement)page.Content).DataContext;
            if (controller != null)
            {
                Console.WriteLine("Item: {0}", controller.CurrentItem == null ? "(none)" : controller.CurrentItem.GetType().FullName + " " + controller.CurrentItem.Source);
                Console.WriteLine("AutoPlay: {0}", controller.AutoPlay);
                Console.WriteLine("Playing: {0}, Position: {1}", controller.VideoAdapter.IsPlaying, controller.Position);
            }
            if (controller != null && controller.CurrentItem != null)
            {
                Console.WriteLine("Playback reached the end at 00:00:30");
                // The end of playback is reported by a direct call here, where in the plug-in a
                // playing MediaElement would raise it.
                controller.VideoAdapter.ReportMediaEnded(TimeSpan.FromSeconds(30));
                Deployment.Current.Dispatcher.WaitIdle();
                Console.WriteLine("Playing: {0}, Position: {1}", controller.VideoAdapter.IsPlaying, controller.Position);
            }

            app.RaiseExit();
        }
    }
}
