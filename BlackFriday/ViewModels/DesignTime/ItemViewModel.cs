/*
 * Provides fixed sample data for the items page at design time. Header and ShowProgressBar return
 * constants, and Items builds six sample items on each read. ItemsByPrice, ItemsByStore, both
 * commands and PinnedStateRestore throw NotImplementedException. So do the setters of Header,
 * ShowProgressBar and Items, so a binding that touches any of these at design time raises an
 * exception.
 */
using System;
using System.Collections.ObjectModel;
using BlackFriday.Core.Entities;
using BlackFriday.Core.Business.Entities;

namespace BlackFriday.ViewModels.DesignTime
{
    public class ItemViewModel : IItemViewModel
    {
        public bool ShowProgressBar
        {
            get { return false; }
            // A two-way binding that writes this property throws; only reads work.
            set { throw new NotImplementedException(); }
        }

        public string Header
        {
            get { return "Items Header"; }
            set { throw new NotImplementedException(); }
        }

        /// <summary>
        /// The private setter is never called here, so ImageSource stays null.
        /// </summary>
        public string ImageSource { get; private set; }

        public bool IsStore { get; set; }

        /// <summary>
        /// Each get builds a fresh collection of six sample items, so bindings never share one
        /// instance. All six point at the same store so a grouped view shows a single group.
        /// </summary>
        public ObservableCollection<Item> Items
        {
            get
            {
                var items = new ObservableCollection<Item>();
                // Each item gets its own Store instance with an equal Name and Url. Price mixes
                // dollar amounts such as "$14.99" with discount text such as "25% off".
                items.Add(new Item { Name = "Item 1", Price = "$14.99", Url = "http://www.yahoo.com", Store = new Store { Name = "Best Buy", Url = "http://bestbuy.com" } });
                items.Add(new Item { Name = "Item 2", Price = "25% off", Url = "http://www.yahoo.com", Store = new Store { Name = "Best Buy", Url = "http://bestbuy.com" } });
                items.Add(new Item { Name = "Item 3", Price = "bogo free", Url = "http://www.yahoo.com", Store = new Store { Name = "Best Buy", Url = "http://bestbuy.com" } });
                items.Add(new Item { Name = "Item 4", Price = "$9.99", Url = "http://www.yahoo.com", Store = new Store { Name = "Best Buy", Url = "http://bestbuy.com" } });
                items.Add(new Item { Name = "Item 5", Price = "15% off", Url = "http://www.yahoo.com", Store = new Store { Name = "Best Buy", Url = "http://bestbuy.com" } });
                items.Add(new Item { Name = "Item 6", Price = "$49.99", Url = "http://www.yahoo.com", Store = new Store { Name = "Best Buy", Url = "http://bestbuy.com" } });

                return items;
            }
            set { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Reading either sorted view throws, so among the item lists the designer can show only
        /// Items.
        /// </summary>
        public ObservableCollection<Item> ItemsByPrice { get { throw new NotImplementedException(); } }

        public ObservableCollection<Item> ItemsByStore { get { throw new NotImplementedException(); } }

        public GalaSoft.MvvmLight.Command.RelayCommand<string> OpenInBrowser { get { throw new NotImplementedException(); } }

        public GalaSoft.MvvmLight.Command.RelayCommand<Item> AddToFavorites { get { throw new NotImplementedException(); } }

        /// <summary>
        /// Auto-property so the page's filter toggle can read and write it without throwing in the
        /// designer.
        /// </summary>
        public bool FilterToSavedItems { get; set; }

        /// <summary>
        /// Throws on every call, so pinned-tile restore cannot run against this class.
        /// </summary>
        public void PinnedStateRestore(string name, Func<string, string> headerNameConverter)
        {
            throw new NotImplementedException();
        }
    }
}
