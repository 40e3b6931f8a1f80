/*
 * Keeps the app bar's first button in step with the view model's saved-items filter, both when the
 * page is built and on each arrival; a tap on that button flips the filter. It also navigates to
 * any Uri sent through the default messenger, and opens a feedback email, a website or the
 * settings page from its buttons and menu.
 */
using System;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Phone.Tasks;
using BlackFriday.ViewModels;
using System.Net.NetworkInformation;

namespace BlackFriday
{
    public partial class MainPage : PhoneApplicationPage
    {
        private IMainViewModel _viewModel;

        public MainPage()
        {
            // Without a network only a warning is shown; construction goes on either way.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                System.Windows.MessageBox.Show("This application requires an internet connection.  Good bye.");
                // The constructor has no NavigationService yet and the first page has no back
                // entry; the user's Back on the first page then ends the app cleanly.
                if (NavigationService != null && NavigationService.CanGoBack)
                    NavigationService.GoBack();
            }

            InitializeComponent();
            // Any Uri sent through the default messenger navigates this page, so view models can
            // trigger navigation without holding a page reference.
            Messenger.Default.Register<Uri>(this, uri => this.NavigationService.Navigate(uri));
            // InitializeComponent sets DataContext from XAML; cartButton_Click needs it to be an
            // IMainViewModel.
            _viewModel = DataContext as IMainViewModel;
            // A null sender means sync only: the filter is reapplied and the button updated, but
            // not toggled.
            cartButton_Click(null, null);
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Coming back from another page, such as Settings, reapplies the filter and refreshes
            // the button to match the view model.
            cartButton_Click(null, null);
        }

        private void ApplicationBarIconButton_Click(object sender, EventArgs e)
        {
            var emailComposeTask = new EmailComposeTask();
            emailComposeTask.To = "feedback@dealsapp.example";
            emailComposeTask.Subject = "WP7 - Black Friday App Feedback";
            emailComposeTask.Body = "Please provide your feedback.";
            emailComposeTask.Show();
        }

        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var webBrowserTask = new WebBrowserTask();
            webBrowserTask.URL = "http://www.blackfriday.info";
            webBrowserTask.Show();
        }

        private void cartButton_Click(object sender, EventArgs e)
        {
            // A real tap toggles the flag; with a null sender the same value is assigned again, so
            // the view model setter still reruns its filtering.
            if (sender != null)
                _viewModel.FilterToSavedItems = !_viewModel.FilterToSavedItems;
            else
                _viewModel.FilterToSavedItems = _viewModel.FilterToSavedItems;
            
            string imageUri, text;
            // Icon and label name what the next tap does: while only saved items are shown, the
            // button offers "show all".
            if (_viewModel.FilterToSavedItems)
            {
                imageUri = "Resources/filterX.png";
                text = "show all";
            }
            else
            {
                imageUri = "Resources/filter.png";
                text = "show saved";
            }

            // The filter button must stay first in the app bar's button list.
            var cartButton = ApplicationBar.Buttons[0] as ApplicationBarIconButton;
            cartButton.IconUri = new Uri(imageUri, UriKind.Relative);
            cartButton.Text = text;
        }

        private void settingsMenuItem_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/Settings.xaml", UriKind.Relative));
        }
    }
}
