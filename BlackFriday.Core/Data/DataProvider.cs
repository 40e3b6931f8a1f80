/*
 * Downloads deal data from a web site and from a web search service, turns it into entities, and
 * caches categories, stores and store items in a local SQL data context. Public methods build a
 * Scrape and an AsyncRequest and pass the request to GetDataAsync. GetDataAsync downloads the page
 * and hands the text to the request's Action on the response callback. That Action usually calls
 * ScrapeData, which cuts fragments out with a regex, parses each one as XML, converts it to an
 * entity and passes the sequence to the caller's callback. Cached data is delivered synchronously
 * and web data asynchronously, and most failures go to the exception callback instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net;
using System.IO;
using System.Xml.Linq;
using BlackFriday.Core.Business.Entities;
using BlackFriday.Core.Data.Entities;
using BlackFriday.Core.Entities;
using BlackFriday.Core.Data.DTO;

namespace BlackFriday.Core.Data
{
    /// <summary>
    /// The single SqlDataContext is shared by the synchronous methods and by the web response
    /// callbacks, which run later on other threads; Dispose releases it.
    /// </summary>
    public class DataProvider : IDataProvider, IDisposable
    {
        /// <summary>
        /// Creates the database if it does not exist, so the table queries in the other methods
        /// have tables to read. The exception action receives failures from the web callbacks,
        /// which cannot throw back to the caller.
        /// </summary>
        public DataProvider(Action<Exception> exceptionAction)
        {
            _exceptionAction = exceptionAction;
            _sqlDbContext = new SqlDataContext(SqlDataContext.MainDbConnectionString);
            if (_sqlDbContext.DatabaseExists() == false)
                _sqlDbContext.CreateDatabase();
        }

        private SqlDataContext _sqlDbContext;
        private Action<Exception> _exceptionAction;

        /// <summary>
        /// Issues a GET to request.Url and returns at once. The HttpWebRequest is passed as the
        /// async state so the callback can call EndGetResponse on it. The callback reads the body
        /// as UTF-8 text and gives it to request.Action. A bad URL makes new Uri throw
        /// synchronously, and that exception goes to _exceptionAction through the outer catch.
        /// </summary>
        private void GetDataAsync<TResult>(AsyncRequest<TResult> request)
        {

            try
            {
                request.WebRequest = (HttpWebRequest)WebRequest.Create(new Uri(request.Url));
                request.WebRequest.Method = "GET";
                request.WebRequest.BeginGetResponse(result =>
                {

                    try
                    {
                        string html;
                        using (var httpResponse = (HttpWebResponse)((HttpWebRequest)result.AsyncState).EndGetResponse(result))
                        {
                            using (Stream stream = httpResponse.GetResponseStream())
                            using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                            {
                                html = reader.ReadToEnd();
                                reader.Close();
                            }
                            httpResponse.Close();
                        }
                        // Runs after the response is disposed; anything the Action throws is
                        // caught just below and passed to _exceptionAction.
                        request.Action(html);
                    }
                    catch (Exception e)
                    {
                        _exceptionAction(e);
                    }

                }, request.WebRequest);
            }
            catch (Exception e)
            {
                _exceptionAction(e);
            }
        }

        /// <summary>
        /// Each regex match must be well-formed XML on its own, or XElement.Parse throws and the
        /// exception goes to _exceptionAction. The LINQ chain is deferred, so matching, parsing and
        /// conversion run only when the callback enumerates the sequence, and they run again on
        /// each enumeration. Only enumeration inside the action call is covered by this try.
        /// </summary>
        private void ScrapeData<TResult>(string html, Scrape<TResult> scrape, Action<IEnumerable<TResult>> action)
        {
            try
            {
                var regex = new Regex(scrape.Regex);
                // Every ampersand is escaped before parsing so XElement.Parse accepts entities
                // such as &nbsp;. Existing entities become doubled, e.g. "&amp;" turns into
                // "&amp;amp;". The doubled form is then undone by the parser and by HtmlDecode on
                // names.
                html = html.Replace("&", "&amp;");
                var result = regex.Matches(html).Cast<Match>().Select(match => match.Value).Select(s => XElement.Parse(s)).Select(scrape.XElementConversion);

                // The type check is made once per call; for IResult types the decoding Select is
                // added to the same lazy chain. Trace: "&nbsp;" in the page becomes "&amp;nbsp;",
                // the parser yields "&nbsp;", and HtmlDecode turns that into a non-breaking space.
                if (typeof(IResult).IsAssignableFrom(typeof(TResult)))
                    result = result.Select(x =>
                                               {
                                                   ((IResult)x).Name =
                                                       System.Net.HttpUtility.HtmlDecode(((IResult)x).Name);
                                                   return x;
                                               });


                action(result);

            }
            catch (Exception e)
            {
                _exceptionAction(e);
            }
        }

        /// <summary>
        /// Looks up cached items whose name contains the query. If there are none, it falls back to
        /// the web search overload starting at offset 0 and maps each hit to an Item with only Name
        /// and Url set. Count runs one query, and the found items are passed on as a query that
        /// runs again when enumerated.
        /// </summary>
        public void Search(string query, Action<IEnumerable<Item>> action)
        {
            try
            {
                var items = _sqlDbContext.Items.Where(i => i.Name.Contains(query));
                if (items.Count() < 1)
                    Search(query, null, results => action(results.Results.Select(x => new Item { Name = x.Name, Url = x.Url })));
                else
                    action(items);
            }
            catch (Exception e)
            {
                _exceptionAction(e);
            }
        }

        /// <summary>
        /// A null, empty or whitespace-only query returns empty SearchResults synchronously and
        /// makes no request. Otherwise the terms are encoded into the URL, the JSON response is
        /// deserialized with DataContractJsonSerializer, and the result is mapped to SearchResults.
        /// </summary>
        public void Search(string query, int? start, Action<SearchResults> action)
        {

            if (query == null || query.Trim().Length <= 0)
            {
                action(new SearchResults());
                return;
            }

            var url = "http://ajax.googleapis.com/ajax/services/search/web?v=1.0&q={0}site%3Ablackfriday.info&rsz=large&start={1}";
            // Runs of two or more whitespace characters collapse to one space before splitting, so
            // "tv   deal" gives "tv" and "deal". A single tab is neither collapsed nor split on,
            // and a leading or trailing space still yields an empty term.
            var terms = Regex.Replace(query, @"\s{2,}", " ").Split(' ');
            // Each term is encoded, then followed by "+" characters, which the search reads as
            // spaces. For example, "tv deal" yields "tv+deal++".
            var queryString = terms.Select(x => System.Net.HttpUtility.UrlEncode(x) + "+").Aggregate((s, n) => s + n + "+");
            // A one-term query "tv" gives just "tv+" because Aggregate returns a lone element
            // unchanged. The trailing "+" keeps the terms apart from the site filter that follows
            // in the template. A null start becomes offset 0.
            var formattedUrl = string.Format(url, queryString, start ?? 0);
            var request = new AsyncRequest<SearchResult>
                              {
                                  Url = formattedUrl,
                                  Action = (html) =>
                                               {
                                                   try
                                                   {
                                                       Stream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(html));
                                                       var result =
                                                           (DTO.Google.SearchResult)
                                                           new System.Runtime.Serialization.Json.
                                                               DataContractJsonSerializer(
                                                                   typeof (DTO.Google.SearchResult)).
                                                               ReadObject(stream);
                                                       // Pages maps each page label to its start offset;
                                                       // ToDictionary throws on a repeated label, which
                                                       // goes to _exceptionAction. Results stays a lazy
                                                       // Select over the deserialized list.
                                                       var results = new SearchResults()
                                                       {
                                                           Query = query,
                                                           Results = result.responseData.results.Select(r => new SearchResult { Name = r.titleNoFormatting, Url = r.url }),
                                                           CurrentPage = result.responseData.cursor.currentPageIndex,
                                                           ResultCount = result.responseData.cursor.estimatedResultCount,
                                                           Pages = result.responseData.cursor.pages.ToDictionary(x => x.label, x => x.start),
                                                       };
                                                       action(results);
                                                   }
                                                   catch (Exception e)
                                                   {
                                                       _exceptionAction(e);
                                                   }
                                               }
                              };
            GetDataAsync(request);
        }

        /// <summary>
        /// Fetches the feed on every call, with no cache and no database write. The lazy regex
        /// takes each item element separately, and When keeps the publication date as the raw feed
        /// string.
        /// </summary>
        public void GetNews(Action<IEnumerable<NewsItem>> action)
        {
            // A description "<b>Sale</b> now" becomes "Sale now", because the replace removes
            // everything from each "<" to the next ">".
            var scrape = new Scrape<NewsItem>
                             {
                                 Url = "http://www.blackfriday.info/rss/blackfriday.xml",
                                 Regex = "(?i)" + //case insensitive
                                                    "\\<item\\>[\\s\\S]*?\\</item\\>",
                                 XElementConversion = s => new NewsItem
                                                              {
                                                                  Name = s.Element("title").Value,
                                                                  Url = s.Element("link").Value,
                                                                  When = s.Element("pubDate").Value,
                                                                  Description = System.Text.RegularExpressions.Regex.Replace(s.Element("description").Value, "\\<[\\s\\S]*?\\>", string.Empty)
                                                              }
                             };
            var request = new AsyncRequest<NewsItem>
                              {
                                  Action = (html) =>
                                               {
                                                   try
                                                   {
                                                       ScrapeData(html, scrape, action);
                                                   }
                                                   catch (Exception e)
                                                   {
                                                       _exceptionAction(e);
                                                   }
                                               },
                                  Url = scrape.Url
                              };
            GetDataAsync(request);


        }

        /// <summary>
        /// The freshness test reads the UpdatedAt of whichever row First returns and applies it to
        /// the whole table: it passes only when that row was written on the current UTC date. A
        /// fresh table is passed on synchronously as a live query. Otherwise the category page is
        /// scraped and the table is replaced.
        /// </summary>
        public void GetCategories(Action<IEnumerable<Category>> action)
        {
            if (_sqlDbContext.Categories != null && _sqlDbContext.Categories.Count() > 0 && _sqlDbContext.Categories.First().UpdatedAt.Date > DateTime.UtcNow.Date.AddDays(-1))
                action(_sqlDbContext.Categories);
            else
            {
                // The ".*" in the regex does not cross line breaks and is greedy, so a match runs
                // to the last closing anchor on the line where it starts.
                var scrape = new Scrape<Category>
                                 {
                                     Url = "http://www.blackfriday.info/category/",
                                     Regex = "" +
                                             "(?i)" + //case insensitive
                                             "\\<a[^>]*class='main'[^>]*\\>.*\\</a\\>",
                                     XElementConversion = s => new Category { Url = s.Attribute("href").Value, Name = s.Value, UpdatedAt = DateTime.UtcNow }
                                 };
                var request = new AsyncRequest<Category>
                                  {
                                      Action = (html) =>
                                                   {
                                                       try
                                                       {
                                                           ScrapeData(html, scrape, (categories) =>
                                                                                        {
                                                                                            // The delete and the insert are only queued;
                                                                                            // SubmitChanges commits both together. The
                                                                                            // categories sequence is deferred, so
                                                                                            // InsertAllOnSubmit and the caller each enumerate it
                                                                                            // and each get freshly parsed objects.
                                                                                            _sqlDbContext.Categories.DeleteAllOnSubmit(_sqlDbContext.Categories);
                                                                                            _sqlDbContext.Categories.InsertAllOnSubmit(categories);
                                                                                            _sqlDbContext.SubmitChanges();
                                                                                            action(categories);
                                                                                        });
                                                           
                                                       }
                                                       catch (Exception e)
                                                       {
                                                           _exceptionAction(e);
                                                       }
                                                   },
                                      Url = scrape.Url
                                  };
                GetDataAsync(request);
            }
        }

        /// <summary>
        /// Uses the same same-day freshness rule as GetCategories, but a cached table is
        /// materialized with ToList before it is passed on. Otherwise the ads page is scraped and
        /// the Stores table is replaced.
        /// </summary>
        public void GetStores(Action<IEnumerable<Store>> action)
        {
            if (_sqlDbContext.Stores != null && _sqlDbContext.Stores.Count() > 0 && _sqlDbContext.Stores.First().UpdatedAt.Date > DateTime.UtcNow.Date.AddDays(-1))
                action(_sqlDbContext.Stores.ToList());
            else
            {
                // The lookahead keeps only ad cells that have "coming soon" somewhere after them,
                // so cells after the last such text in the slice are not matched. Url and Image
                // come from the cell's first anchor, and Name is the text of its last anchor.
                var scrape = new Scrape<Store>
                                 {
                                     Url = "http://www.blackfriday.info/sales/",
                                     Regex = "(?i)" + //case insensitive
                                             "<td\\s*class='ad_td'\\s*>" + //tr
                                             ".*" +
                                             "</td>(?=" +
                                                 "[\\s\\S]*" + 
                                                 "coming\\s*soon" +
                                             ")", //end td
                                     XElementConversion = s => new Store
                                     {
                                         Url = s.Element("a").Attribute("href").Value,
                                         Name = s.Elements("a").Last().Value,
                                         Image = s.Element("a").Element("img").Attribute("src").Value,
                                         UpdatedAt = DateTime.UtcNow
                                     }
                                 };
                var request = new AsyncRequest<Store>
                                  {
                                      Url = scrape.Url,
                                      Action = (html) =>
                                      {
                                          try
                                          {

                                              // The slice runs from the ads heading to 100
                                              // characters past the start of "Coming Soon</h1>".
                                              // With the heading at 500 and the marker at 2500,
                                              // the length is 2100, which covers characters 500 to
                                              // 2599. A missing ads heading gives index -1, so
                                              // Substring throws and the exception reaches
                                              // _exceptionAction.
                                              var index = html.IndexOf("<h1>Black Friday Ads</h1>");
                                              var length = (html.IndexOf("Coming Soon</h1>") - index) + 100;
                                              var storeHtml = html.Substring(index, length);
                                              ScrapeData(
                                                  storeHtml,
                                                  scrape,
                                                  stores =>
                                                      {
                                                          stores = stores.ToList();
                                                          _sqlDbContext.Stores.DeleteAllOnSubmit(_sqlDbContext.Stores);
                                                          _sqlDbContext.Stores.InsertAllOnSubmit(stores);
                                                          _sqlDbContext.SubmitChanges();
                                                          // The stores are parsed once, so the stores passed
                                                          // on are the inserted entities.
                                                          action(stores.ToList());
                                                      });

                                          }
                                          catch (Exception e)
                                          {
                                              _exceptionAction(e);
                                          }
                                      }
                                  };
                GetDataAsync(request);
            }
        }

        /// <summary>
        /// Two items match when the first has a non-empty Url equal to the second's, or when their
        /// names are equal after scrubbing. For example, "Tom's &amp;quot;TV&amp;quot;" and "Toms
        /// TV" both scrub to "Toms TV". Only the first item's Url is tested for emptiness.
        /// </summary>
        static Func<Item, Item, bool> ItemsMatch = (item1, item2) => (!string.IsNullOrEmpty(item1.Url) && item1.Url == item2.Url) || (ScrubString(item1.Name) == ScrubString(item2.Name));

        /// <summary>
        /// The entity forms come before the bare "&amp;", so "&amp;quot;" is removed whole;
        /// removing "&amp;" first would leave "quot;" behind.
        /// </summary>
        static string[] _stringsToScrub = { "<", "&lt;", ">", "&gt;", "\"", "&quot;", "'", "&apos;", "&amp;", "&" };

        /// <summary>
        /// Removes each listed string in array order, starting from the input.
        /// </summary>
        static Func<string, string> ScrubString = s => _stringsToScrub.Aggregate(s, (seed, add) => seed.Replace(add, string.Empty));


        /// <summary>
        /// A null list counts as nothing saved and returns false.
        /// </summary>
        static Func<List<Item>, Item, bool> ItemIsSaved = (savedItems, item) => savedItems != null && savedItems.Any(x => ItemsMatch(x, item));

        /// <summary>
        /// Always scrapes the category page and writes nothing to the database. In each row, the
        /// first cell holds the store logo link, the second an anchor whose id gives the item Id,
        /// the third the name and link, and the fourth the price.
        /// </summary>
        public void GetItems(Category category, Action<IEnumerable<Item>> action)
        {
            var scrape = new Scrape<Item>
                             {
                                 Url = category.Url,
                                 Regex = "" +
                                         "(?i)" + //case insensitive
                                         "(\\<tr\\s*class='list'[^\\>]*\\>)" +
                                         "[\\s\\S]*?" + //inner anything repeatable and case insensitive        
                                         "</tr\\>",
                                 XElementConversion = s =>
                                 {
                                     var item = new Item
                                     {
                                         Store = new Store { Name = s.Element("td").Element("a").Element("img").Attribute("alt").Value, Url = s.Element("td").Element("a").Attribute("href").Value, Image = s.Element("td").Element("a").Element("img").Attribute("src").Value },
                                         Name = Regex.Match((s.Elements("td").ElementAt(2).Element("a") ?? s.Elements("td").ElementAt(2)).Value, @"^\s*([^\n\r])+").Value.Trim(),
                                         Url = (s.Elements("td").ElementAt(2).Element("a") ?? new XElement("test", new XAttribute("href", string.Empty))).Attribute("href").Value,
                                         Price = Regex.Match(s.Elements("td").ElementAt(3).Value, @"[^\*]+").Value,
                                         IsDoorBuster = Regex.IsMatch(s.Elements("td").ElementAt(3).Value, @"\*"),
                                     };
                                     int id;
                                     // Takes the first run of digits in the anchor id, so
                                     // "item123" gives 123; when there are no digits, Id keeps its
                                     // default.
                                     if (int.TryParse(Regex.Match(s.Elements("td").ElementAt(1).Element("a").Attribute("id").Value, @"\d+").Value, out id))
                                         item.Id = id;
                                     // Queries the database once per converted item so the stored
                                     // IsFavorite flag carries over to the freshly scraped copy.
                                     var favoriteItem = _sqlDbContext.Items.FirstOrDefault(x => x.Id == item.Id);
                                     if (favoriteItem != null)
                                         item.IsFavorite = favoriteItem.IsFavorite;
                                     item.StoreName = item.Store.Name;
                                     return item;
                                 }
                             };
            var request = new AsyncRequest<Store>
                              {
                                  Url = scrape.Url,
                                  Action = (html) =>
                                               {
                                                   try
                                                   {
                                                       ScrapeData(html, scrape, action);
                                                   }
                                                   catch (Exception e)
                                                   {
                                                       _exceptionAction(e);
                                                   }
                                               }
                              };
            GetDataAsync(request);
        }

        /// <summary>
        /// Uses the store's in-memory Items when the list is non-empty and ItemsUpdatedAt falls on
        /// the current UTC date. Otherwise the store page is scraped and this store's saved items
        /// are replaced.
        /// </summary>
        public void GetItems(Store store, Action<IEnumerable<Item>> action)
        {
            if (store.Items != null && store.Items.Count > 0 && (store.ItemsUpdatedAt.HasValue && store.ItemsUpdatedAt.Value.Date > DateTime.UtcNow.Date.AddDays(-1)))
                action(store.Items);
            else
            {
                var scrape = new Scrape<Item>
                {
                    Url = store.Url,
                    Regex = "" +
                            "(?i)" + //case insensitive
                            "<div\\s*class='item'[^>]*>" +
                            ".*" +
                            "</div>",
                    XElementConversion = s =>
                    {
                        // The greedy name group splits at the last hyphen and keeps the whitespace
                        // before it. "Laptop 15-inch - $399*" gives the name "Laptop 15-inch " and
                        // the price "$399*"; the price is then trimmed to "$399" and flagged as a
                        // door buster.
                        var groups = new Regex(@"^(?<name>.*)\s*-\s*(?<price>.*).*$").Match(s.Value).Groups;
                        var item = new Item
                        {
                            StoreName = store.Name,
                            Name = groups["name"].Value,
                            Price = Regex.Match(groups["price"].Value, @"[^\*]+").Value.Trim(),
                            IsDoorBuster = Regex.IsMatch(groups["price"].Value, @"\*")
                        };
                        var url = s.Element("a");
                        if (url != null)
                            item.Url = url.Attribute("href").Value;
                        // As in the category version, the first run of digits in the div's id
                        // becomes Id when it parses.
                        var id = Regex.Match(s.Attribute("id").Value, @"\d+").Value;
                        int i;
                        if (int.TryParse(id, out i))
                            item.Id = i;
                        var favoriteItem = _sqlDbContext.Items.Where(x => x.Id == item.Id).FirstOrDefault();
                        if (favoriteItem != null)
                            item.IsFavorite = favoriteItem.IsFavorite;
                        return item;
                    }
                };

                var request = new AsyncRequest<Store>
                {
                    Url = scrape.Url,
                    Action = (html) =>
                    {
                        try
                        {
                            ScrapeData(html, scrape, (items) =>
                            {
                                // Queues deletion of this store's saved rows, appends the scraped
                                // items with duplicates removed by ItemComparer, stamps
                                // ItemsUpdatedAt and commits. The caller then gets a query over
                                // the Items table filtered by store name, not the scraped list.
                                _sqlDbContext.Items.DeleteAllOnSubmit(_sqlDbContext.Items.Where(x => x.StoreName == store.Name));
                                store.Items.AddRange(items.Distinct(new ItemComparer()));
                                store.ItemsUpdatedAt = DateTime.UtcNow;
                                _sqlDbContext.SubmitChanges();
                                action(_sqlDbContext.Items.Where(x => x.StoreName == store.Name));
                            });
                        }
                        catch (Exception e)
                        {
                            _exceptionAction(e);
                        }
                    }
                };
                GetDataAsync(request);
            }
        }

        /// <summary>
        /// Materializes the favorite items, so later database changes do not alter the returned
        /// list.
        /// </summary>
        public List<Item> GetSavedItems()
        {
            return _sqlDbContext.Items.Where(x => x.IsFavorite).ToList();
        }

        /// <summary>
        /// Stores are checked before categories, so a URL present in both is reported as Store; a
        /// URL in neither gives null.
        /// </summary>
        public Type UrlReturns(string url)
        {
            if (_sqlDbContext.Stores.Any(x => x.Url == url))
                return typeof(Store);
            if (_sqlDbContext.Categories.Any(x => x.Url == url))
                return typeof(Category);
            return null;
        }

        public int GetStoreCount()
        {
            // Loads every store row into memory and then counts the list.
            return _sqlDbContext.Stores.ToList().Count();
        }

        public void Dispose()
        {
            // Releases the shared context that the pending web callbacks also use.
            _sqlDbContext.Dispose();
        }

        public void SaveChanges()
        {
            // Commits changes to entities the context tracks, such as edits made to items returned
            // by GetSavedItems.
            _sqlDbContext.SubmitChanges();
        }
    }
}
