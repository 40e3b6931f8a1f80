namespace BlackFriday.ViewModels
{
	using System;
	using System.Collections.ObjectModel;
	using BlackFriday.Core.Entities;
	using GalaSoft.MvvmLight;
	using GalaSoft.MvvmLight.Command;

	/// <summary>
	/// Bound by the item list page, for a store or a category.
	/// </summary>
	public interface IItemViewModel
    {
		bool ShowProgressBar { get; set; }
		bool IsStore { get; set; }
		string Header { get; set; }
		string ImageSource { get; }
		ObservableCollection<Item> Items { get; set; }
		/// <summary>
		/// Read-only views of Items in different orderings, for separate lists on the page.
		/// </summary>
		ObservableCollection<Item> ItemsByPrice { get; }
		ObservableCollection<Item> ItemsByStore { get; }

		RelayCommand<string> OpenInBrowser { get; }
		RelayCommand<Item> AddToFavorites { get; }

		/// <summary>
		/// When true, lists are meant to show only items marked as favourites.
		/// </summary>
		bool FilterToSavedItems { get; set; }

		/// <summary>
		/// Selects and loads the store or category whose converted name is the pinned tile's name.
		/// </summary>
		void PinnedStateRestore(string name, Func<string, string> headerNameConverter);
	}
}
