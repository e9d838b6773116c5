/*
 * Starts the player from host page parameters and reports crashes back to that page. Startup reads
 * four optional InitParams. When a theme color value is given, it replaces that theme color
 * resource with a Color produced by String2Color. It then sets a configured MainPage as the root
 * visual. Unhandled exceptions outside a debugger are marked handled and raised again as a
 * JavaScript Error in the browser.
 */
namespace playerss {
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Browser;
    using System.Windows.Media;
    using Lorbevia.Converters;
    
    public partial class App:Application {
        public App() {
            this.Startup += this.Application_Startup;
            this.Exit += this.Application_Exit;
            this.UnhandledException += this.Application_UnhandledException;
            this.InitializeComponent();
        }

        private void Application_Startup(object sender, StartupEventArgs e) {
            var converter=new String2Color();
            // An absent key becomes an empty string, so the code below never sees null from these
            // lookups.
            var videoUrl = e.InitParams.ContainsKey("videoUrl") ? e.InitParams["videoUrl"] : string.Empty;
            var autoPlay = e.InitParams.ContainsKey("autoPlay") ? e.InitParams["autoPlay"] : string.Empty;
            var themeColorOne = e.InitParams.ContainsKey("themeColorOne") ? e.InitParams["themeColorOne"] : string.Empty;
            var themeColorTwo = e.InitParams.ContainsKey("themeColorTwo") ? e.InitParams["themeColorTwo"] : string.Empty;
            if(themeColorOne!=string.Empty) {
                // Remove comes first because ResourceDictionary.Add throws on a key that already
                // exists. An unparseable color still replaces the resource, with black.
                Resources.Remove("ThemeColorOne");
                Resources.Add("ThemeColorOne", ((SolidColorBrush) converter.Convert(themeColorOne, null, null, null)).Color);
            }
            if(themeColorTwo!=string.Empty) {
                Resources.Remove("ThemeColorTwo");
                Resources.Add("ThemeColorTwo", ((SolidColorBrush) converter.Convert(themeColorTwo, null, null, null)).Color);
            }
            // Setting VideoUrl starts playback, so AutoPlay is assigned first for the item to play
            // at once.
            this.RootVisual = new MainPage {AutoPlay = autoPlay, VideoUrl = videoUrl};
        }

        private void Application_Exit(object sender, EventArgs e) {}

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e) {
            // With a debugger attached the exception is left unhandled so it surfaces there.
            if(!Debugger.IsAttached) {
                e.Handled = true;
                // The report runs later from the dispatcher queue, after this handler has
                // returned.
                Deployment.Current.Dispatcher.BeginInvoke(delegate {
                    this.ReportErrorToDOM(e);
                });
            }
        }

        private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e) {
            // Any failure while building or evaluating the script is swallowed, so reporting never
            // raises a second exception from here.
            try {
                var errorMsg = e.ExceptionObject.Message+e.ExceptionObject.StackTrace;
                // Double quotes and CRLF or LF line breaks would break the JavaScript string literal
                // built below, so they are escaped or replaced.
                errorMsg=errorMsg.Replace('"', '\'').Replace("\r\n", "\\n").Replace("\n", "\\n");
                HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight Application "+errorMsg+"\");");
            } catch(Exception) {}
        }
    }
}
