/*
 * Loads the items for the name in AppState.SelectedStoreOrCategory by trying stores, then
 * categories, then a text search, each step running in the data provider's callback. ShowItems
 * takes the result onto the UI thread, keeps the full list, applies the saved-items filter and, in
 * trial mode, masks all but one item. Items is the filtered list sorted by name; ItemsByPrice and
 * ItemsByStore are fresh sorted copies built from it on each read. PinnedStateRestore maps a
 * pinned tile's name back to a store or category and reruns GetData.
 */
using ChiefSeven.Patterns.Phone.Phone.ViewModels;
using BlackFriday.Core.Data;
using GalaSoft.MvvmLight.Command;
using System.Collections.Generic;
using Microsoft.Phone.Tasks;
using BlackFriday.Core.Entities;
using Microsoft.Phone.Marketplace;
using BlackFriday.Core.Business.Entities;
using System.Linq;
using ChiefSeven.Patterns.Collections;
using System.Threading;
using System;
using System.Collections.ObjectModel;

namespace BlackFriday.ViewModels.RunTime
{
    public class ItemViewModel : BaseViewModel, IItemViewModel
    {
        private readonly IDataProvider _dataProvider;
        private readonly AppState _appState;
        private readonly LicenseInformation _licenseInformation;

        private bool _showProgressBar;
        private ObservableCollection<Item> _items;
        /// <summary>
        /// Unfiltered result of the last lookup; it stays null until ShowItems runs, which the
        /// FilterToSavedItems setter checks.
        /// </summary>
        private IEnumerable<Item> _allItems;

        private Store _selectedStore;
        private Category _selectedCategory;

        public RelayCommand<string> OpenInBrowser { get; private set; }

        public RelayCommand<Item> AddToFavorites { get; private set; }

        public bool IsStore { get; set; }

        public bool ShowProgressBar
        {
            get { return _showProgressBar; }
            set
            {
                _showProgressBar = value;
                RaisePropertyChanged("ShowProgressBar");
            }
        }

        public string Header { get; set; }

        public string ImageSource
        {
            get
            {
                // IsStore is set to true only after TryGetStores found a matching store.
                if (!IsStore) return string.Empty;
                return _selectedStore.Image;
            }
        }

        public ObservableCollection<Item> Items
        {
            // Before the first set this returns a new empty collection each time, so readers never
            // get null.
            get { return _items ?? new ObservableCollection<Item>(); }
            set
            {
                // The setter stores a name-sorted copy and also raises the two derived lists,
                // since both are computed from Items.
                _items = value.OrderBy(x => x.Name).ToObservableCollection();
                RaisePropertyChanged("Items");
                RaisePropertyChanged("ItemsByPrice");
                RaisePropertyChanged("ItemsByStore");
            }
        }

        public ObservableCollection<Item> ItemsByPrice
        {
            get
            {
                // OrderBy is stable, so items with equal PriceAsDouble keep the order of their
                // Price strings from the first sort.
                return Items.OrderBy(x => x.Price)
                    .OrderBy(x => x.PriceAsDouble)
                    .ToObservableCollection();
            }
        }

        public ObservableCollection<Item> ItemsByStore
        {
            get
            {
                // Items without a store are sorted under the name of a new, empty Store.
                return Items.OrderBy(x => (x.Store ?? new Store()).Name).ToObservableCollection();
            }
        }

        public bool FilterToSavedItems
        {
            get { return _appState.FilterToSavedItems; }
            set
            {
                ShowProgressBar = true;
                _appState.FilterToSavedItems = value;
                // With no data yet this returns early and the progress bar stays shown until
                // ShowItems clears it.
                if (_allItems == null) return;

                var newItems = _allItems;
                if (_appState.FilterToSavedItems) newItems = _allItems.Where(x => x.IsFavorite);
                // The Where is lazy; ToObservableCollection runs it, and the Items setter then
                // sorts the result.
                Items = newItems.ToObservableCollection();
                ShowProgressBar = false;
            }
        }

        private void ApplyTrial<T>(IEnumerable<T> source)
            where T : class, IResult
        {
            if (_licenseInformation.IsTrial())
            {
                IsTrial();
                // Every element but the first of source is overwritten in place; First is
                // evaluated again for each element and compared by reference.
                source.Where(x => x != source.First()).ForEach(x =>
                {
                    x.Name = "Buy BF to view all items";
                    x.Url = "http://social.zune.net";
                    (x as Item).Store = new Store { Name = "AlvaTro Software" };
                    (x as Item).Price = "$0.99";
                });
            }
        }

        private void IsTrial()
        {
        }

        public ItemViewModel(IDataProvider dataProvider, AppState appState,
            LicenseInformation licenseInformation)
        {
            _dataProvider = dataProvider;
            _appState = appState;
            _licenseInformation = licenseInformation;
            // GetData starts the asynchronous lookups; their results reach ShowItems through the
            // callbacks.
            GetData();
            OpenInBrowser = new RelayCommand<string>(url =>
            {
                // URLs containing "zune.net", such as the trial placeholder, open the marketplace
                // detail page instead of the browser.
                if (url != null && url.Contains("zune.net"))
                {
                    new MarketplaceDetailTask().Show();
                }
                else
                {
                    var task = new WebBrowserTask();
                    task.URL = url;
                    task.Show();
                }
            });
            AddToFavorites = new RelayCommand<Item>(item =>
            {
                // SaveChanges runs on a pool thread so saving does not block the UI.
                ThreadPool.QueueUserWorkItem(state =>
                {
                    _dataProvider.SaveChanges();
                });
            });
        }

        public void GetData()
        {
            ShowProgressBar = true;
            // Header is only copied here; its change is raised later in ShowItems.
            Header = _appState.SelectedStoreOrCategory;
            TryGetStores();
        }

        public void ShowItems(IEnumerable<Item> items)
        {
            // Provider callbacks may arrive off the UI thread, and bound properties must change on
            // it.
            System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                _allItems = items;
                // The self-assignment runs the setter, which filters _allItems by the current flag
                // into Items.
                FilterToSavedItems = FilterToSavedItems;
                // Trial masking comes after filtering and sorting, so the first visible item stays
                // real.
                ApplyTrial<Item>(Items);
                // The lookups may end after the page has bound these, as a pinned tile's restore
                // does, so their changes are raised here, on the UI thread.
                RaisePropertyChanged("Header");
                RaisePropertyChanged("IsStore");
                RaisePropertyChanged("ImageSource");
                ShowProgressBar = false;
            });
        }

        public void TryGetStores()
        {
            // Exact name match first as a store, then as a category, then as a search text; e.g. a
            // name that is no store but is a category loads that category's items.
            _dataProvider.GetStores((stores) =>
            {
                _selectedStore = stores.FirstOrDefault(x => x.Name == _appState.SelectedStoreOrCategory);
                if (_selectedStore == null)
                {
                    TryGetCategories();
                    return;
                }

                IsStore = true;
                _dataProvider.GetItems(_selectedStore, ShowItems);
            });
        }

        public void TryGetCategories()
        {
            _dataProvider.GetCategories((categories) =>
            {
                _selectedCategory = categories.FirstOrDefault(x => x.Name == _appState.SelectedStoreOrCategory);
                if (_selectedCategory == null)
                {
                    GetSearch();
                    return;
                }

                IsStore = false;
                _dataProvider.GetItems(_selectedCategory, ShowItems);
            });
        }

        public void GetSearch()
        {
            _dataProvider.Search(_appState.SelectedStoreOrCategory, ShowItems);
        }

        /// <summary>
        /// Store and category lookups run independently, so GetData can run twice if both match;
        /// GetData then matches the stored name exactly, not through the converter.
        /// </summary>
        public void PinnedStateRestore(string name, Func<string, string> headerNameConverter)
        {
            // GetData is rerun, with the match as the selection, only when a store or category
            // matches the pinned name.
            Action<IResult> restartPage = (x) =>
            {
                if (x != null)
                {
                    _appState.SelectedStoreOrCategory = x.Name;
                    this.GetData();
                }
            };

            _dataProvider.GetStores((stores) =>
            {
                _selectedStore = stores.FirstOrDefault(x => headerNameConverter(x.Name) == name);
                restartPage(_selectedStore);
            });

            _dataProvider.GetCategories((categories) =>
            {
                _selectedCategory = categories.FirstOrDefault(x => headerNameConverter(x.Name) == name);
                restartPage(_selectedCategory);
            });
        }
    }
}
