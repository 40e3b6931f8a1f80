// Stand-in for the parts of Silverlight's System.Windows that the app and its agent call: the UI
// thread's dispatcher (one thread that runs queued work in order), Application.Current with its
// UnhandledException event, a MessageBox that prints its text, Visibility and DesignerProperties.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace System.Windows
{
    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception exception)
        {
            ExceptionObject = exception;
        }

        public Exception ExceptionObject { get; private set; }

        public bool Handled { get; set; }
    }

    public class Application
    {
        private static readonly Application _current = new Application();

        public static Application Current
        {
            get { return _current; }
        }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        internal void OnUnhandledException(Exception exception)
        {
            var args = new ApplicationUnhandledExceptionEventArgs(exception);
            var handler = UnhandledException;
            if (handler != null)
                handler(this, args);
            // Unless a handler marks it Handled, the exception is only printed in this stub; on
            // the phone it ends the app.
            if (!args.Handled)
                Console.WriteLine("[Phone] Unhandled exception: " + exception);
        }
    }

    public class Dispatcher
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

        internal Dispatcher()
        {
            var thread = new Thread(Run) { IsBackground = true, Name = "UI thread" };
            thread.Start();
        }

        /// <summary>
        /// Returns nothing here, while Silverlight's BeginInvoke returns a DispatcherOperation.
        /// </summary>
        public void BeginInvoke(Action action)
        {
            _queue.Add(action);
        }

        private void Run()
        {
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Application.Current.OnUnhandledException(e);
                }
            }
        }
    }

    public class Deployment
    {
        private static readonly Deployment _current = new Deployment();

        private Deployment()
        {
            Dispatcher = new Dispatcher();
        }

        public static Deployment Current
        {
            get { return _current; }
        }

        public Dispatcher Dispatcher { get; private set; }
    }

    public static class MessageBox
    {
        /// <summary>
        /// Prints the text and returns nothing, where Silverlight shows a dialog and returns a
        /// MessageBoxResult.
        /// </summary>
        public static void Show(string messageBoxText)
        {
            Console.WriteLine("[MessageBox] " + messageBoxText);
        }
    }
}

namespace System.ComponentModel
{
    public static class DesignerProperties
    {
        /// <summary>
        /// The app never runs inside the page designer here.
        /// </summary>
        public static bool IsInDesignTool
        {
            get { return false; }
        }
    }
}

namespace System.Net
{
    /// <summary>
    /// The phone's HttpUtility, handed on to .NET's own WebUtility.
    /// </summary>
    public static class HttpUtility
    {
        public static string HtmlDecode(string html)
        {
            return WebUtility.HtmlDecode(html);
        }

        public static string UrlEncode(string url)
        {
            return WebUtility.UrlEncode(url);
        }
    }
}
