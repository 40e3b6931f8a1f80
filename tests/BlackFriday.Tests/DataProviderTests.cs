using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BlackFriday.Core.Business.Entities;
using BlackFriday.Core.Data;
using BlackFriday.Core.Entities;
using Xunit;

namespace BlackFriday.Tests
{
    public class DataProviderTests : PhoneTest
    {
        private const string Site = "http://www.blackfriday.info";
        /// <summary>
        /// Holds what every provider built by NewProvider hands to its exception action. Adds are
        /// locked because they can arrive while the test polls the count.
        /// </summary>
        private readonly List<Exception> _errors = new List<Exception>();

        private DataProvider NewProvider()
        {
            return new DataProvider(e => { lock (_errors) _errors.Add(e); });
        }

        [Fact]
        public void News_come_from_the_feed_without_tags_and_long_ones_are_cut_short()
        {
            var news = Await<IEnumerable<NewsItem>>(NewProvider().GetNews).ToList();

            Assert.Equal(new[] { "Black Friday ads are in", "Doorbusters to watch", "Cyber Monday preview" }, news.Select(x => x.Name));
            Assert.Equal(Site + "/news/1/", news[0].Url);
            Assert.Equal("Mon, 16 Nov 2026 08:00:00 GMT", news[0].When);
            Assert.Equal("The first Black Friday ads have been posted.", news[0].Description);
            // The first description is short enough to keep whole. The second is cut to its first
            // 100 characters followed by " ...".
            Assert.Equal(news[0].Description, news[0].ShortDescription);
            Assert.Equal(news[1].Description.Substring(0, 100) + " ...", news[1].ShortDescription);
        }

        [Fact]
        public void Stores_and_categories_are_scraped_once_and_served_from_the_database_while_fresh()
        {
            var provider = NewProvider();
            var store = GetStore(provider, "Best Buy");
            var categories = Await<IEnumerable<Category>>(provider.GetCategories).ToList();

            Assert.Equal(Site + "/ads/best-buy/", store.Url);
            Assert.Equal(Site + "/images/best-buy.png", store.Image);
            Assert.Equal(9, provider.GetStoreCount());
            Assert.Equal(new[] { "Electronics", "Toys", "Home", "Apparel" }, categories.Select(x => x.Name));
            Assert.Equal(Site + "/category/toys/", categories[1].Url);

            // With the site down, a second provider still gets nine stores and four categories and
            // no error arrives, so both lists came from the database the first provider filled.
            TakeSiteDown();
            var fromDatabase = NewProvider();
            Assert.Equal(9, Await<IEnumerable<Store>>(fromDatabase.GetStores).Count());
            Assert.Equal(4, Await<IEnumerable<Category>>(fromDatabase.GetCategories).Count());
            Assert.Empty(_errors);
        }

        [Fact]
        public void Stores_and_categories_updated_before_today_are_scraped_again()
        {
            var provider = NewProvider();
            // Every store and category is dated a day back, before today, so the next fetch finds
            // them stale.
            Await<IEnumerable<Store>>(provider.GetStores).ToList().ForEach(x => x.UpdatedAt = DateTime.UtcNow.AddDays(-1));
            Await<IEnumerable<Category>>(provider.GetCategories);
            Await<IEnumerable<Category>>(provider.GetCategories).ToList().ForEach(x => x.UpdatedAt = DateTime.UtcNow.AddDays(-1));
            provider.SaveChanges();

            TakeSiteDown();
            // With the site down, both lists must be scraped again. Each call fails, so the test
            // waits for exactly two errors instead of an answer.
            provider.GetStores(x => { });
            provider.GetCategories(x => { });
            WaitUntil(() => _errors.Count == 2);
        }

        [Fact]
        public void A_stores_items_fetched_after_a_fresh_scrape_are_stored_and_served_from_the_database()
        {
            var provider = NewProvider();
            var items = GetItems(provider, GetStore(provider, "Best Buy"));

            var tv = items.Single(x => x.Id == 101);
            Assert.Equal("Samsung 55 inch TV", tv.Name.Trim());
            Assert.Equal("$499.99", tv.Price);
            Assert.True(tv.IsDoorBuster);
            Assert.Equal(Site + "/deal/101/", tv.Url);
            Assert.Equal("Best Buy", tv.Store.Name);
            // Item 102 has no deal link, which a store scrape gives as a null Url.
            Assert.Null(items.Single(x => x.Id == 102).Url);
            Assert.False(items.Single(x => x.Id == 102).IsDoorBuster);

            // After Restart, a provider in the new process finds the three items in the copied
            // storage. The ids are sorted so the check ignores the order they come back in.
            TakeSiteDown();
            Restart();
            var restarted = NewProvider();
            Assert.Equal(new[] { 101, 102, 103 }, GetItems(restarted, GetStore(restarted, "Best Buy")).Select(x => x.Id).OrderBy(x => x));
            Assert.Empty(_errors);
        }

        [Fact]
        public void A_favourite_saved_with_SaveChanges_comes_back_from_GetSavedItems_after_a_restart()
        {
            var provider = NewProvider();
            // Only item 103 is flagged. SaveChanges writes the flag, and after Restart
            // GetSavedItems has only the copied storage to read it from.
            GetItems(provider, GetStore(provider, "Best Buy")).Single(x => x.Id == 103).IsFavorite = true;
            provider.SaveChanges();

            Restart();

            Assert.Equal(new[] { 103 }, NewProvider().GetSavedItems().Select(x => x.Id));
        }

        [Fact]
        public void A_favourite_keeps_its_flag_when_its_store_is_scraped_again()
        {
            var provider = NewProvider();
            var store = GetStore(provider, "Best Buy");
            GetItems(provider, store).Single(x => x.Id == 101).IsFavorite = true;
            // Dating ItemsUpdatedAt two days back makes the next GetItems scrape the store again.
            // That scrape must keep item 101's stored flag and set ItemsUpdatedAt to today.
            store.ItemsUpdatedAt = DateTime.UtcNow.AddDays(-2);
            provider.SaveChanges();

            var scrapedAgain = GetItems(provider, store);

            Assert.Equal(3, scrapedAgain.Count);
            Assert.Equal(new[] { 101 }, scrapedAgain.Where(x => x.IsFavorite).Select(x => x.Id));
            Assert.True(store.ItemsUpdatedAt.Value.Date == DateTime.UtcNow.Date);
        }

        [Fact]
        public void A_categorys_items_come_with_their_stores_and_the_stored_favourite_flag()
        {
            var provider = NewProvider();
            // Item 201 is stored and flagged from Target's page. The Toys category then lists it
            // with its stored flag, alongside the two Toys R Us items.
            GetItems(provider, GetStore(provider, "Target")).Single(x => x.Id == 201).IsFavorite = true;
            var toys = Await<IEnumerable<Category>>(provider.GetCategories).Single(x => x.Name == "Toys");

            var items = Await<IEnumerable<Item>>(x => provider.GetItems(toys, x)).ToList();

            Assert.Equal(new[] { 201, 701, 702 }, items.Select(x => x.Id));
            Assert.Equal(new[] { true, false, false }, items.Select(x => x.IsFavorite));
            Assert.Equal(new[] { "Target", "Toys R Us", "Toys R Us" }, items.Select(x => x.Store.Name));
            Assert.Equal(new[] { "Target", "Toys R Us", "Toys R Us" }, items.Select(x => x.StoreName));
            Assert.Equal(Site + "/ads/target/", items[0].Store.Url);
            Assert.Equal("Lego City Fire Station", items[0].Name);
            Assert.Equal(Site + "/deal/201/", items[0].Url);
            Assert.Equal("Board Game", items[2].Name);
            // A category item without a link gives an empty Url, where the store scrape gave null
            // for item 102.
            Assert.Equal(string.Empty, items[2].Url);
            Assert.Equal("$12.99", items[2].Price);
        }

        [Fact]
        public void Search_finds_stored_items_whose_name_holds_the_query_else_the_web_searchs_hits()
        {
            var provider = NewProvider();
            // Only Best Buy's items are stored. "Speaker" matches stored item 102, while "Lego"
            // matches no stored name and falls through to the web search's hits.
            GetItems(provider, GetStore(provider, "Best Buy"));

            var stored = Await<IEnumerable<Item>>(x => provider.Search("Speaker", x)).ToList();
            var web = Await<IEnumerable<Item>>(x => provider.Search("Lego", x)).ToList();

            Assert.Equal(new[] { 102 }, stored.Select(x => x.Id));
            Assert.Equal(new[] { "Target Black Friday Ad", "Toys Black Friday Deals", "Lego City Fire Station at Target" }, web.Select(x => x.Name));
            Assert.Equal(Site + "/deal/201/", web[2].Url);
        }

        [Fact]
        public void The_web_search_answers_a_page_at_a_time_and_an_empty_query_at_once()
        {
            var provider = NewProvider();

            // A null page asks for the first page. Pages maps each page number to a result offset,
            // so first.Pages[2] is 8. With 13 results that gives 8 on the first page and 5 on the
            // second, sharing no link.
            var first = Await<SearchResults>(x => provider.Search("black  friday", null, x));
            var second = Await<SearchResults>(x => provider.Search("black friday", first.Pages[2], x));

            Assert.Equal("black  friday", first.Query);
            Assert.Equal(1, first.CurrentPage);
            Assert.Equal(13, first.ResultCount);
            Assert.Equal(new Dictionary<int, int> { { 1, 0 }, { 2, 8 } }, first.Pages);
            Assert.Equal(8, first.Results.Count());
            Assert.Equal(2, second.CurrentPage);
            Assert.Equal(5, second.Results.Count());
            Assert.Empty(first.Results.Select(x => x.Url).Intersect(second.Results.Select(x => x.Url)));

            TakeSiteDown();
            SearchResults empty = null;
            // A blank query is answered before Search returns, with null Results. Since the site
            // is down and no error arrives, no request was made.
            provider.Search(" ", null, x => empty = x);
            Assert.Null(empty.Results);
            Assert.Empty(_errors);
        }

        [Fact]
        public void A_page_that_cannot_be_fetched_or_lacks_the_markers_reaches_the_exception_action()
        {
            var provider = NewProvider();
            // This store's page cannot be fetched, and the failure reaches the exception action as
            // a WebException.
            provider.GetItems(new Store { Name = "Gone", Url = Site + "/ads/gone/" }, x => { });
            WaitUntil(() => _errors.Count == 1);
            Assert.IsType<WebException>(_errors[0]);

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            provider.GetStores(x => { });
            using (var client = listener.AcceptTcpClient())
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream))
            using (var writer = new StreamWriter(stream))
            {
                // Reads the request up to the blank line that ends its headers before answering.
                while (!string.IsNullOrEmpty(reader.ReadLine()))
                {
                }
                // A 200 answer whose 22-byte body has none of the markers the scraper needs; the
                // provider's failure arrives as an ArgumentOutOfRangeException.
                writer.Write("HTTP/1.1 200 OK\r\nContent-Length: 22\r\nConnection: close\r\n\r\n<html>No ads.</html>\r\n");
            }
            listener.Stop();
            WaitUntil(() => _errors.Count == 2);
            Assert.IsType<ArgumentOutOfRangeException>(_errors[1]);
        }

        [Fact]
        public void UrlReturns_tells_a_stores_url_and_a_categorys_url_from_any_other()
        {
            var provider = NewProvider();
            // Both lists are loaded first. A store's ad page then maps to Store, a category page
            // to Category, and a deal link, being neither, to null.
            Await<IEnumerable<Store>>(provider.GetStores);
            Await<IEnumerable<Category>>(provider.GetCategories);

            Assert.Equal(typeof(Store), provider.UrlReturns(Site + "/ads/target/"));
            Assert.Equal(typeof(Category), provider.UrlReturns(Site + "/category/toys/"));
            Assert.Null(provider.UrlReturns(Site + "/deal/201/"));
        }
    }
}
