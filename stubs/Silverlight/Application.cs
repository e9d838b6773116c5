// Stand-in for Silverlight's Application and what the browser plug-in does with it. The plug-in's
// part is RaiseStartup and RaiseExit, which the host calls: nothing of the application's own is
// created here.
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace System.Windows
{
    public class Application
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }

        public ResourceDictionary Resources { get; } = new ResourceDictionary();
        public UIElement RootVisual { get; set; }

        public event EventHandler<StartupEventArgs> Startup;
        public event EventHandler Exit;
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        /// <summary>
        /// Loads the XAML embedded as resourceLocator ("/assembly;component/file.xaml") into component.
        /// </summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            string[] parts = resourceLocator.OriginalString.TrimStart('/').Split(new[] { ";component/" }, StringSplitOptions.None);
            using (Stream stream = Assembly.Load(new AssemblyName(parts[0])).GetManifestResourceStream(parts[1]))
            {
                FrameworkElement element = component as FrameworkElement;
                XamlLoader.Fill(component, XDocument.Load(stream).Root, element != null ? element.names : new Dictionary<string, object>());
            }
        }

        /// <summary>
        /// Raises Startup with the page's init params. An exception the application throws there goes
        /// to UnhandledException; one that stays unhandled is thrown on to the host.
        /// </summary>
        public void RaiseStartup(IDictionary<string, string> initParams)
        {
            try
            {
                if (Startup != null)
                {
                    Startup(this, new StartupEventArgs { InitParams = initParams });
                }
            }
            catch (Exception e) when (RaiseUnhandledException(e))
            {
            }
        }

        public void RaiseExit()
        {
            if (Exit != null)
            {
                Exit(this, EventArgs.Empty);
            }
        }

        // Returns whether a handler marked the exception handled.
        internal bool RaiseUnhandledException(Exception exception)
        {
            ApplicationUnhandledExceptionEventArgs args = new ApplicationUnhandledExceptionEventArgs { ExceptionObject = exception };
            if (UnhandledException != null)
            {
                UnhandledException(this, args);
            }
            return args.Handled;
        }
    }

    public class StartupEventArgs : EventArgs
    {
        public IDictionary<string, string> InitParams { get; internal set; }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public Exception ExceptionObject { get; internal set; }
        public bool Handled { get; set; }
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
    }

    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();

        public Threading.Dispatcher Dispatcher { get; } = new Threading.Dispatcher();
    }
}

namespace System.Windows.Threading
{
    using System.Threading;

    /// <summary>
    /// The UI thread's queue: runs the queued actions one at a time, in order, on one background
    /// thread of its own. An exception an action throws goes to Application.UnhandledException; one
    /// that stays unhandled ends the process.
    /// </summary>
    public class Dispatcher
    {
        private readonly Queue<Action> queue = new Queue<Action>();
        private int pending;

        internal Dispatcher()
        {
            new Thread(Run) { IsBackground = true, Name = "UI" }.Start();
        }

        public void BeginInvoke(Action action)
        {
            lock (queue)
            {
                queue.Enqueue(action);
                pending++;
                Monitor.PulseAll(queue);
            }
        }

        /// <summary>
        /// Waits until every queued action, and any that those queue, has run.
        /// </summary>
        public void WaitIdle()
        {
            lock (queue)
            {
                while (pending > 0)
                {
                    Monitor.Wait(queue);
                }
            }
        }

        private void Run()
        {
            while (true)
            {
                Action action;
                lock (queue)
                {
                    while (queue.Count == 0)
                    {
                        Monitor.Wait(queue);
                    }
                    action = queue.Dequeue();
                }

                try
                {
                    action();
                }
                catch (Exception e) when (Application.Current != null && Application.Current.RaiseUnhandledException(e))
                {
                }
                finally
                {
                    lock (queue)
                    {
                        pending--;
                        Monitor.PulseAll(queue);
                    }
                }
            }
        }
    }
}
