/*
 * View model for the main page: it loads news, categories and stores on demand and holds the paged
 * search state. Each list getter starts a thread-pool fetch through the data provider the first
 * time it is read while still null, then assigns the result and raises change notification on the
 * UI dispatcher. Selection commands write a store or category name, or a search query, into the
 * shared AppState and navigate to the items page, which takes its selection from there. The
 * saved-items filter and the background-update switch are stored in AppState, so their values are
 * shared with any other code holding the same AppState.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using BlackFriday.Core.Data;
using ChiefSeven.Patterns.Collections;
using GalaSoft.MvvmLight.Command;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.Marketplace;
using BlackFriday.Framework;
using BlackFriday.Core.Business.Entities;
using Microsoft.Phone.Scheduler;
using ChiefSeven.Patterns.Phone.Phone.ViewModels;

namespace BlackFriday.ViewModels.RunTime
{
    public class MainViewModel : BaseViewModel, IMainViewModel
    {
        private readonly IDataProvider _dataProvider;
        private readonly AppState _appState;
        private readonly LicenseInformation _licenseInformation;
        private readonly BackgroundAgentHelper _backgroundAgentHelper;

        /// <summary>
        /// The same name is used to register both the periodic and the resource-intensive agent.
        /// </summary>
        private string _periodicTaskName = "BlackFridayBackgroundAgent";
        private string _periodicTaskDescription = "Loads the latest deals for Black Friday.";

        private ObservableCollection<NewsItem> _newsItems;
        private Boolean _showProgressBar;
        private ObservableCollection<Category> _categories;
        private ObservableCollection<Store> _stores;

        public MainViewModel(IDataProvider dataProvider, AppState appState, LicenseInformation licenseInformation, BackgroundAgentHelper backgroundAgentHelper)
        {
            _dataProvider = dataProvider;
            _appState = appState;
            _licenseInformation = licenseInformation;
            _backgroundAgentHelper = backgroundAgentHelper;

            Search = new RelayCommand<string>(query =>
            {
                appState.SelectedStoreOrCategory = query;
                NavigateTo(new Uri("/Items.xaml", UriKind.RelativeOrAbsolute));
            });

            // Fetches the next page of the current query and appends its results to the visible
            // list. The can-execute check is false before any results and at the last page key.
            MoreSearchResults = new RelayCommand(() => _dataProvider.Search(SearchResults.Query, SearchResults.Pages[SearchResults.CurrentPage + 1], (results) =>
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    // Replacing SearchResults with the new page advances CurrentPage, so the
                    // can-execute check moves on: at CurrentPage 2 with a last page key of 5, it
                    // fetches Pages[3]; at 5 it is false.
                    SearchResults = results;
                    foreach (var result in results.Results)
                        SearchResultsForUi.Add(result);
                })), () => SearchResults != null && SearchResults.CurrentPage < SearchResults.Pages.Last().Key);

            OpenInBrowser = new RelayCommand<string>(url =>
            {
                // Links containing "zune.net", such as the placeholder URL set by ApplyTrial, open
                // the Marketplace detail task instead of the browser.
                if (url != null && url.Contains("zune.net"))
                {
                    var task = new MarketplaceDetailTask();
                    task.Show();
                    return;
                }

                var webBrowserTask = new WebBrowserTask();
                webBrowserTask.URL = url;
                webBrowserTask.Show();
            });

            // The store name is passed through AppState rather than the query string.
            ViewStoreItems = new RelayCommand<Store>(store =>
            {
                _appState.SelectedStoreOrCategory = store.Name;
                NavigateTo(new Uri("/Items.xaml", UriKind.RelativeOrAbsolute));
            });

            ViewCategoryItems = new RelayCommand<Category>(category =>
            {
                _appState.SelectedStoreOrCategory = category.Name;
                NavigateTo(new Uri("/Items.xaml", UriKind.RelativeOrAbsolute));
            });

            // Assigning the saved value to itself runs the setter, so agent registration is redone
            // at startup to match the stored setting.
            this.UpdateInBackgroundEnabled = _appState.UpdateInBackgroundEnabled;
        }

        #region IMainViewModel Members

        public Boolean ShowProgressBar
        {
            get { return _showProgressBar; }
            set { _showProgressBar = value; RaisePropertyChanged("ShowProgressBar"); }
        }

        public ObservableCollection<NewsItem> NewsItems
        {
            get
            {
                // The first read returns null and queues the fetch; the UI receives the list
                // through the later NewsItems notification. Until that completes, the field stays
                // null, so each further read queues another fetch.
                if (_newsItems == null)
                {
                    this.ShowProgressBar = true;

                    ThreadPool.QueueUserWorkItem(state => _dataProvider.GetNews(news =>
                    {
                        // Converted on the worker thread; only the assignment and notifications
                        // run on the dispatcher.
                        var newsItems = news.ToObservableCollection();
                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            NewsItems = newsItems;
                            RaisePropertyChanged("NewsItems");
                            this.ShowProgressBar = false;
                        });
                    }));
                }

                return _newsItems;
            }
            set { _newsItems = value; }
        }

        public ObservableCollection<Category> Categories
        {
            get
            {
                if (_categories == null)
                {
                    ShowProgressBar = true;

                    ThreadPool.QueueUserWorkItem(state => _dataProvider.GetCategories(categories =>
                    {
                        var categoryItems = categories.ToObservableCollection();
                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            Categories = categoryItems;
                            RaisePropertyChanged("Categories");
                            ShowProgressBar = false;
                        });
                    }));
                }

                return _categories;
            }
            set { _categories = value; }
        }

        public ObservableCollection<Store> Stores
        {
            get
            {
                if (_stores == null)
                {
                    ShowProgressBar = true;

                    ThreadPool.QueueUserWorkItem(state => _dataProvider.GetStores(stores =>
                    {
                        // With the filter on, only stores having saved items are kept, sorted by
                        // name.
                        var storeItems =
                            stores.Where(x => !_appState.FilterToSavedItems || x.HasSavedItems).OrderBy(x => x.Name).ToObservableCollection();
                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            Stores = storeItems;
                            // StoreCount counts every store and SavedStoreCount counts the shown
                            // ones, so 6 of 40 stores with saved items gives "6 of 40"; with the
                            // filter off, both match, giving "40 of 40".
                            StoreCount = stores.Count();
                            SavedStoreCount = storeItems.Count;
                            RaisePropertyChanged("Stores");
                            RaisePropertyChanged("StoreCountText");
                            ShowProgressBar = false;
                        });
                    }));
                }

                return _stores;
            }
            set { _stores = value; }
        }

        public ObservableCollection<SearchResult> SearchResultsForUi
        {
            get;
            set;
        }

        public SearchResults SearchResults
        {
            get;
            set;
        }

        private void ApplyTrial<T>(IEnumerable<T> source) where T : class, IResult
        {
            // In trial mode, every item except the first gets a placeholder name and a link that
            // OpenInBrowser routes to Marketplace; 5 results leave 1 real.
            if (_licenseInformation.IsTrial())
                source.Where(x => x != source.First()).ForEach(x =>
                {
                    x.Name = "Buy BF to view all items";
                    x.Url = "http://social.zune.net";
                });
        }

        public System.Windows.Visibility MoreButtonVisibility
        {
            get
            {
                // Shows the button only while another page can be fetched.
                return MoreSearchResults.CanExecute(null) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
        }

        public bool FilterToSavedItems
        {
            get { return _appState.FilterToSavedItems; }
            // Clearing _stores makes the next Stores read reload with the new filter; the
            // notification prompts the UI to perform that read.
            set { _appState.FilterToSavedItems = value; _stores = null; RaisePropertyChanged("Stores"); }
        }

        public Int32 StoreCount { get; set; }

        public Int32 SavedStoreCount { get; set; }

        public String StoreCountText { get { return string.Format("{0} of {1}", SavedStoreCount, StoreCount); } }

        public Boolean UpdateInBackgroundEnabled
        {
            get { return _appState.UpdateInBackgroundEnabled; }
            // The non-short-circuit & ensures both Register calls run; the stored flag is the AND
            // of both results, so it stays false if either registration reports failure.
            set { _appState.UpdateInBackgroundEnabled = _backgroundAgentHelper.Register<PeriodicTask>(_periodicTaskName, _periodicTaskDescription, value) & _backgroundAgentHelper.Register<ResourceIntensiveTask>(_periodicTaskName, _periodicTaskDescription, value); }
        }

        #endregion

        #region Commands

        public RelayCommand<String> Search { get; private set; }

        public RelayCommand MoreSearchResults { get; private set; }

        public RelayCommand<String> OpenInBrowser { get; private set; }

        public RelayCommand<Store> ViewStoreItems { get; private set; }
        
        public RelayCommand<Category> ViewCategoryItems { get; private set; }

        #endregion
    }
}
