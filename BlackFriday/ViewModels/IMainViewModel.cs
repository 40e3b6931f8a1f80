/*
 * Contract for the main page view model, implemented by both the design-time and runtime classes
 * that ViewModelNinjectModule chooses between. It exposes the news, category, store and search
 * collections, UI flags and commands.
 */
namespace BlackFriday.ViewModels
{
	using System.Collections.ObjectModel;
	using System.Windows;
	using BlackFriday.Core.Business.Entities;
	using GalaSoft.MvvmLight.Command;

	public interface IMainViewModel
	{
		bool ShowProgressBar { get; set; }

		bool UpdateInBackgroundEnabled { get; set; }

		ObservableCollection<NewsItem> NewsItems { get; set; }
		ObservableCollection<Category> Categories { get; set; }
		ObservableCollection<Store> Stores { get; set; }
		ObservableCollection<SearchResult> SearchResultsForUi { get; set; }
		SearchResults SearchResults { get; set; }

		Visibility MoreButtonVisibility { get; }

		RelayCommand<string> Search { get; }
		RelayCommand MoreSearchResults { get; }
		RelayCommand<string> OpenInBrowser { get; }
		RelayCommand<Store> ViewStoreItems { get; }
		RelayCommand<Category> ViewCategoryItems { get; }

		bool FilterToSavedItems { get; set; }
		
		/// <summary>
		/// Read-only through the interface; how each is set is up to the implementation.
		/// </summary>
		int StoreCount { get; }
		string StoreCountText { get; }
	}
}
