/*
 * Data-access contract in which searches, news, categories, stores and item lookups hand their
 * results to a caller-supplied callback instead of returning them. Saved items, the store count
 * and the Type for a URL are returned directly, and SaveChanges takes no arguments.
 */
using BlackFriday.Core.Business.Entities;
using BlackFriday.Core.Entities;
using System;
using System.Collections.Generic;
namespace BlackFriday.Core.Data
{
    public interface IDataProvider
    {
        void Search(string query, Action<IEnumerable<Item>> action);
        void Search(string query, int? start, Action<SearchResults> action);

        void GetNews(Action<IEnumerable<NewsItem>> action);

        void GetCategories(Action<IEnumerable<Category>> action);
        void GetStores(Action<IEnumerable<Store>> action);

        void GetItems(Category category, Action<IEnumerable<Item>> action);
        void GetItems(Store store, Action<IEnumerable<Item>> action);

        List<Item> GetSavedItems();
        Type UrlReturns(string url);

        int GetStoreCount();
        void SaveChanges();
    }
}
