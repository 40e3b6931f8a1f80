/*
 * Sets up the phone application: it hooks unhandled exceptions, creates the root frame and turns
 * each lifecycle handler (launching, activated, deactivated, closing) into an AppEvents
 * notification on the default Messenger. This lets other classes, such as ViewModelLocator, react
 * to these events without referencing App. The root frame becomes the root visual only after its
 * first navigation, and that handler then unhooks itself. The debug breaks fire only when a
 * debugger is attached.
 */
namespace BlackFriday
{
	using BlackFriday.ViewModels;
	using ChiefSeven.Patterns.Phone.Phone.Events;
	using GalaSoft.MvvmLight.Messaging;
	using Microsoft.Phone.Controls;
	using Microsoft.Phone.Shell;
	using System.Diagnostics;
	using System.Resources;
	using System.Windows;
	using System.Windows.Navigation;

    public partial class App : Application
    {
        /// <summary>
        /// Guards InitializePhoneApplication so a second call cannot create another frame or attach
        /// the handlers twice.
        /// </summary>
        private bool phoneApplicationInitialized = false;

        public App()
        {
            UnhandledException += Application_UnhandledException;

            if(Debugger.IsAttached)
            {
                Application.Current.Host.Settings.EnableFrameRateCounter = true;
            }

            InitializeComponent();

            // Runs after InitializeComponent, so the frame is created once the XAML-declared
            // resources are loaded.
            InitializePhoneApplication();
        }

        public PhoneApplicationFrame RootFrame { get; private set; }

        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
			// Sent with an empty string as the notification text; listeners switch on the
			// AppEvents value alone.
			Messenger.Default.Send(new NotificationMessage<AppEvents>(AppEvents.Launching, string.Empty));
		}

        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
			Messenger.Default.Send(new NotificationMessage<AppEvents>(AppEvents.Activating, string.Empty));
		}

        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
			Messenger.Default.Send(new NotificationMessage<AppEvents>(AppEvents.Deactivating, string.Empty));
		}

        private void Application_Closing(object sender, ClosingEventArgs e)
        {
			Messenger.Default.Send(new NotificationMessage<AppEvents>(AppEvents.Closing, string.Empty));
		}

        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if(Debugger.IsAttached)
            {
                Debugger.Break();
            }
        }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if(Debugger.IsAttached)
            {
                Debugger.Break();
            }
        }

        private void InitializePhoneApplication()
        {
            if(phoneApplicationInitialized)
                return;

            RootFrame = new PhoneApplicationFrame();
            RootFrame.Navigated += CompleteInitializePhoneApplication;

            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            phoneApplicationInitialized = true;
        }

        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // Deferring this until the first Navigated event keeps the root visual unset until a
            // page has loaded into the frame.
            if(RootVisual != RootFrame)
                RootVisual = RootFrame;

            // Detached after the first run so later navigations do not reassign the root visual.
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }
    }
}
