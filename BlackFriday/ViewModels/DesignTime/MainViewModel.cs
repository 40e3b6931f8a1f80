/*
 * Supplies fixed sample data for the designer. Each collection getter builds a new
 * ObservableCollection of placeholder items on every read, and every setter discards its value.
 * Commands and SearchResults return null, so no design-time binding can execute anything.
 * ViewModelNinjectModule binds IMainViewModel to this class only when
 * DesignerProperties.IsInDesignTool is true.
 */
using System.Collections.ObjectModel;
using BlackFriday.Core.Business.Entities;
using GalaSoft.MvvmLight.Command;
using System.Windows;

namespace BlackFriday.ViewModels.DesignTime
{
	public class MainViewModel : IMainViewModel
	{
		public MainViewModel()
		{
		}

		public bool ShowProgressBar
		{
			get
			{
				// Always false, and the empty setter ignores writes, so the progress bar never
				// shows in design view.
				return false;
			}

			set
			{
			}
		}

		public bool UpdateInBackgroundEnabled { get; set; }

		public ObservableCollection<NewsItem> NewsItems
		{
			get
			{
				// A fresh collection per read means items a binding adds are lost on the next get,
				// and two reads never return the same instance.
				var newsItems = new ObservableCollection<NewsItem>();
				newsItems.Add(new NewsItem { Name = "News item 1", Description = "This is the description of the news." });
				newsItems.Add(new NewsItem { Name = "News item 2", Description = "This is the description of the news." });
				newsItems.Add(new NewsItem { Name = "News item 3", Description = "This is the description of the news." });
				newsItems.Add(new NewsItem { Name = "News item 4", Description = "This is the description of the news." });
				newsItems.Add(new NewsItem { Name = "News item 5", Description = "This is the description of the news." });

				return newsItems;
			}

			set
			{
			}
		}

		public ObservableCollection<Category> Categories
		{
			get
			{
				var categories = new ObservableCollection<Category>();
				categories.Add(new Category { Name = "Category 1", Url = "www.Google.com" });
				categories.Add(new Category { Name = "Category 2", Url = "www.Google.com" });
				categories.Add(new Category { Name = "Category 3", Url = "www.Google.com" });
				categories.Add(new Category { Name = "Category 4", Url = "www.Google.com" });
				categories.Add(new Category { Name = "Category 5", Url = "www.Google.com" });
				categories.Add(new Category { Name = "Category 6", Url = "www.Google.com" });

				return categories;
			}

			set
			{
			}
		}

		public ObservableCollection<Store> Stores
		{
			get
			{
				var stores = new ObservableCollection<Store>();
				stores.Add(new Store { Name = "Store 1", Url = "www.Store.com" });
				stores.Add(new Store { Name = "Store 2", Url = "www.Store.com" });
				stores.Add(new Store { Name = "Store 3", Url = "www.Store.com" });
				stores.Add(new Store { Name = "Store 4", Url = "www.Store.com" });
				stores.Add(new Store { Name = "Store 5", Url = "www.Store.com" });
				stores.Add(new Store { Name = "Store 6", Url = "www.Store.com" });

				return stores;
			}

			set
			{
			}
		}

		public ObservableCollection<SearchResult> SearchResultsForUi
		{
			get
			{
				var searchResults = new ObservableCollection<SearchResult>();
				searchResults.Add(new SearchResult { Name = "Search result 1" });
				searchResults.Add(new SearchResult { Name = "Search result 2" });
				searchResults.Add(new SearchResult { Name = "Search result 3" });
				searchResults.Add(new SearchResult { Name = "Search result 4" });
				searchResults.Add(new SearchResult { Name = "Search result 5" });
				searchResults.Add(new SearchResult { Name = "Search result 6" });
				return searchResults;
			}

			set
			{
			}
		}

		public SearchResults SearchResults
		{
			get
			{
				// Null, unlike SearchResultsForUi, so anything bound to it has no data in design
				// view.
				return null;
			}

			set
			{
			}
		}

		public Visibility MoreButtonVisibility
		{
			get
			{
				// Always Visible, so the More button appears in the design layout whatever the
				// search state.
				return Visibility.Visible;
			}
		}

		public RelayCommand<string> Search
		{
			get
			{
				// Null command: a button bound here gets no command in the designer.
				return null;
			}
		}

		public RelayCommand MoreSearchResults
		{
			get
			{
				return null;
			}
		}

		public RelayCommand<string> OpenInBrowser
		{
			get
			{
				return null;
			}
		}

		public RelayCommand<Store> ViewStoreItems
		{
			get
			{
				return null;
			}
		}

		public RelayCommand<Category> ViewCategoryItems
		{
			get
			{
				return null;
			}
		}

		public bool FilterToSavedItems { get; set; }

		/// <summary>
		/// Neither property is assigned in this class, so StoreCount stays 0 and StoreCountText
		/// stays null.
		/// </summary>
		public int StoreCount { get; private set; }

		public string StoreCountText { get; private set; }
	}
}
