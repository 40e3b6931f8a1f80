/*
 * Code-behind for the page that lists the items of one store or category, driving its three
 * application-bar buttons: button 0 toggles the saved-items filter, button 1 opens directions, and
 * button 2 pins or unpins a Start tile. The page's DataContext supplies the view model, and most
 * handlers cast it again instead of using the cached field. A pinned tile is identified by its
 * navigation URI, built from the header with all non-word characters removed. The same URI is
 * rebuilt to find an existing tile, to create one, and to relaunch the page through OnNavigatedTo.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Resources;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Ninject;
using BlackFriday.ViewModels;
using BlackFriday.Core.Business.Entities;
using BlackFriday.Core.Data;

namespace BlackFriday
{
    public partial class Items : PhoneApplicationPage
    {
        private IItemViewModel _viewModel;
        
        /// <summary>
        /// Prefix of every tile URI; the stripped header is appended, so "Best Buy!" gives
        /// "/Items.xaml?name=BestBuy".
        /// </summary>
        private string _tilePath = "/Items.xaml?name=";
        /// <summary>
        /// Removes each non-word character (anything outside letters, digits and underscore), so
        /// the result is safe to append to a query string.
        /// </summary>
        private Func<string, string> _headerNameConverter = header => new Regex(@"\W").Replace(header, string.Empty);
        
        public Items()
        {
            InitializeComponent();
            _viewModel = this.DataContext as IItemViewModel;
            
            // Passing false only reflects whether a tile already exists in button 2's text and
            // icon, without creating or deleting anything.
            UpdateTileIcon(false);
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            
            // A null sender tells the handler to keep the current filter value and only redraw
            // button 0 to match it.
            cartButton_Click(null, null);

            // Button index 1 is assumed to be directions; directions make sense only for a store,
            // so the button is disabled for a category.
            var directionsButton = ApplicationBar.Buttons[1] as ApplicationBarIconButton;
            directionsButton.IsEnabled = (this.DataContext as IItemViewModel).IsStore;

            if (NavigationContext.QueryString.ContainsKey("name"))
            {
                // A pinned tile passes only the stripped name, so stores and categories are
                // matched on the stripped form, and the match is selected and loaded.
                _viewModel.PinnedStateRestore(NavigationContext.QueryString["name"], _headerNameConverter);
            }
        }

        private void cartButton_Click(object sender, EventArgs e)
        {
            // Only a real tap flips the filter; the else branch writes the value back unchanged.
            if (sender != null)
                _viewModel.FilterToSavedItems = !_viewModel.FilterToSavedItems;
            else
                _viewModel.FilterToSavedItems = _viewModel.FilterToSavedItems;

            string icon, text;
            // The button offers the opposite action: while filtered it shows "show all", otherwise
            // "show saved".
            if (_viewModel.FilterToSavedItems)
            {
                icon = "Resources/filterX.png";
                text = "show all";
            }
            else
            {
                icon = "Resources/filter.png";
                text = "show saved";
            }

            var cartButton = ApplicationBar.Buttons[0] as ApplicationBarIconButton;
            cartButton.IconUri = new System.Uri(icon, UriKind.RelativeOrAbsolute);
            cartButton.Text = text;
        }

        private void directionsButton_Click(object sender, EventArgs e)
        {
            var viewModel = this.DataContext as IItemViewModel;

            var task = new BingMapsDirectionsTask();
            // The end point carries only the header as its label; no Start is set.
            task.End = new LabeledMapLocation { Label = viewModel.Header };
            task.Show();
        }

        private void pinTileButton_Click(object sender, EventArgs e)
        {
            UpdateTileIcon(true);
        }
        
        private void UpdateTileIcon(Boolean isChange)
        {
            var viewModel = this.DataContext as IItemViewModel;

            var uri = _tilePath + _headerNameConverter(viewModel.Header);
            var pinTileButton = ApplicationBar.Buttons[2] as ApplicationBarIconButton;

            // Matches the tile by the exact original URI string, so the header must strip to the
            // same text as when it was pinned.
            Func<Microsoft.Phone.Shell.ShellTile> getTile = () => Microsoft.Phone.Shell.ShellTile.ActiveTiles.FirstOrDefault(x  => x.NavigationUri.OriginalString == uri);

            var tile = getTile();
            if (isChange)
            {
                // With isChange true, the pin state is toggled: a missing tile is created and an
                // existing one is deleted.
                if (tile == null)
                {
                    var tileData = new Microsoft.Phone.Shell.StandardTileData
                    {
                        BackgroundImage = new Uri("background2.png", UriKind.Relative),
                        Title = viewModel.Header,
                        Count = 0,
                        BackTitle = "BlackFriday",
                    };
                    // Only stores get a back image, and their ImageSource is parsed as an absolute
                    // URI.
                    if (viewModel.IsStore)
                        tileData.BackBackgroundImage = new Uri(viewModel.ImageSource, UriKind.Absolute);

                    Microsoft.Phone.Shell.ShellTile.Create(new Uri(uri, UriKind.Relative), tileData);
                    // Queried again after Create so the button state below reflects the tile as
                    // the shell now reports it.
                    tile = getTile();
                }
                else
                {
                    tile.Delete();
                    tile = null;
                }
            }

            // Button 2 shows "unpin tile" when a matching tile exists, otherwise "pin to start".
            if (tile != null)
            {
                pinTileButton.Text = "unpin tile";
                pinTileButton.IconUri = new Uri("/Resources/appbar.tiles.remove.png", UriKind.RelativeOrAbsolute);
            }
            else
            {
                pinTileButton.Text = "pin to start";
                pinTileButton.IconUri = new Uri("/Resources/appbar.tiles.add.png", UriKind.RelativeOrAbsolute);
            }
        }
    }
}
