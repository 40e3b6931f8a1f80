// Part of the deals site stand-in: builds the pages that DataProvider scrapes, and the web search
// API's answers, from the data file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace BlackFridaySite
{
    public class Site
    {
        public const string Root = "http://www.blackfriday.info";
        private const int PageSize = 8;

        private readonly XElement _data;

        public Site(string dataFile)
        {
            _data = XElement.Load(dataFile);
        }

        /// <summary>
        /// Answers a request for the full address, with the content type and body, or null: 404.
        /// </summary>
        public KeyValuePair<string, string>? Answer(Uri uri)
        {
            var html = "text/html";
            if (uri.Host == "ajax.googleapis.com" && uri.AbsolutePath == "/ajax/services/search/web")
                return new KeyValuePair<string, string>("application/json", Search(System.Web.HttpUtility.ParseQueryString(uri.Query)));
            if (uri.Host != "www.blackfriday.info")
                return null;
            if (uri.AbsolutePath == "/rss/blackfriday.xml")
                return new KeyValuePair<string, string>("text/xml", News());
            if (uri.AbsolutePath == "/category/")
                return new KeyValuePair<string, string>(html, Categories());
            if (uri.AbsolutePath == "/sales/")
                return new KeyValuePair<string, string>(html, Stores());
            var store = _data.Elements("store").FirstOrDefault(x => Url("ads", x) == uri.AbsoluteUri);
            if (store != null)
                return new KeyValuePair<string, string>(html, StorePage(store));
            var category = _data.Elements("category").FirstOrDefault(x => Url("category", x) == uri.AbsoluteUri);
            if (category != null)
                return new KeyValuePair<string, string>(html, CategoryPage(category));
            return null;
        }

        private static string Name(XElement element)
        {
            return (string)element.Attribute("name");
        }

        private static string Url(string folder, XElement element)
        {
            var slug = new string(Name(element).ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
            return Root + "/" + folder + "/" + slug + "/";
        }

        private static string Image(XElement store)
        {
            return Url("images", store).TrimEnd('/') + ".png";
        }

        private static string DealUrl(XElement item)
        {
            return Root + "/deal/" + (string)item.Attribute("id") + "/";
        }

        private static string Encode(string text)
        {
            return WebUtility.HtmlEncode(text);
        }

        private IEnumerable<XElement> Items(XElement category)
        {
            return _data.Elements("store").Elements("item").Where(x => (string)x.Attribute("category") == Name(category));
        }

        private string News()
        {
            var page = new StringBuilder("<?xml version=\"1.0\"?>\n<rss version=\"2.0\"><channel><title>Black Friday</title>\n");
            var number = 0;
            foreach (var news in _data.Elements("news"))
            {
                number++;
                page.AppendFormat("<item><title>{0}</title><link>{1}/news/{2}/</link><pubDate>{3}</pubDate><description><![CDATA[{4}]]></description></item>\n",
                    Encode((string)news.Attribute("title")), Root, number, (string)news.Attribute("date"), news.Value);
            }
            return page.Append("</channel></rss>\n").ToString();
        }

        private string Categories()
        {
            var page = new StringBuilder("<html><body>\n<h1>Black Friday Categories</h1>\n");
            foreach (var category in _data.Elements("category"))
                page.AppendFormat("<a href='{0}' class='main'>{1}</a>\n", Url("category", category), Encode(Name(category)));
            return page.Append("</body></html>\n").ToString();
        }

        private string Stores()
        {
            var page = new StringBuilder("<html><body>\n<h1>Black Friday Ads</h1>\n<table><tr>\n");
            foreach (var store in _data.Elements("store"))
                page.AppendFormat("<td class='ad_td'><a href='{0}'><img src='{1}' /></a><a href='{0}'>{2}</a></td>\n", Url("ads", store), Image(store), Encode(Name(store)));
            page.Append("</tr></table>\n<h1>Coming Soon</h1>\n");
            page.Append("<p>More stores post their Black Friday ads every day. Check back soon for the ads that are still to come this week.</p>\n");
            return page.Append("</body></html>\n").ToString();
        }

        private string StorePage(XElement store)
        {
            var page = new StringBuilder("<html><body>\n<h1>" + Encode(Name(store)) + " Black Friday Ad</h1>\n");
            foreach (var item in store.Elements("item"))
            {
                var text = Encode(item.Value + " - " + (string)item.Attribute("price"));
                if (item.Attribute("link") != null)
                    text = "<a href='" + DealUrl(item) + "'>" + text + "</a>";
                page.AppendFormat("<div class='item' id='item{0}'>{1}</div>\n", (string)item.Attribute("id"), text);
            }
            return page.Append("</body></html>\n").ToString();
        }

        private string CategoryPage(XElement category)
        {
            var page = new StringBuilder("<html><body>\n<h1>" + Encode(Name(category)) + " Black Friday Deals</h1>\n<table>\n");
            foreach (var item in Items(category))
            {
                var store = item.Parent;
                var name = Encode(item.Value);
                if (item.Attribute("link") != null)
                    name = "<a href='" + DealUrl(item) + "'>" + name + "</a>";
                page.AppendFormat("<tr class='list'><td><a href='{0}'><img src='{1}' alt='{2}' /></a></td><td><a id='deal{3}' href='{4}'>view</a></td><td>{5}</td><td>{6}</td></tr>\n",
                    Url("ads", store), Image(store), Encode(Name(store)), (string)item.Attribute("id"), DealUrl(item), name, Encode((string)item.Attribute("price")));
            }
            return page.Append("</table>\n</body></html>\n").ToString();
        }

        /// <summary>
        /// The web search: the site's pages whose text holds every word of q (words separated by
        /// spaces, among them "site:blackfriday.info"), a page of 8 from start.
        /// </summary>
        private string Search(System.Collections.Specialized.NameValueCollection query)
        {
            var terms = (query["q"] ?? string.Empty).Split(' ')
                .Where(x => x.Length > 0 && !x.StartsWith("site:"))
                .ToList();
            // A page's text is its heading and the names of the deals on it.
            var pages = _data.Elements("store").Select(x => new { Url = Url("ads", x), Title = Name(x) + " Black Friday Ad", Text = string.Join(" ", x.Elements("item").Select(i => i.Value)) })
                .Concat(_data.Elements("category").Select(x => new { Url = Url("category", x), Title = Name(x) + " Black Friday Deals", Text = string.Join(" ", Items(x).Select(i => i.Value)) }))
                .Concat(_data.Elements("store").Elements("item").Select(x => new { Url = DealUrl(x), Title = x.Value + " at " + Name(x.Parent), Text = string.Empty }))
                .Where(x => terms.Count > 0 && terms.All(t => (x.Title + " " + x.Text).IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0))
                .ToList();
            int start;
            int.TryParse(query["start"], out start);
            // Each result carries only url and titleNoFormatting, and the cursor's numbers are
            // written as JSON numbers, whereas the public search API gave more fields per result,
            // sent estimatedResultCount and each page's start as strings, and counted
            // currentPageIndex from 0 rather than giving the page's label.
            var answer = new
            {
                responseData = new
                {
                    results = pages.Skip(start).Take(PageSize).Select(x => new { url = x.Url, titleNoFormatting = x.Title }),
                    cursor = new
                    {
                        estimatedResultCount = pages.Count,
                        // The page's label: the app reads the next page's start at label + 1.
                        currentPageIndex = start / PageSize + 1,
                        pages = Enumerable.Range(0, (pages.Count + PageSize - 1) / PageSize).Select(x => new { start = x * PageSize, label = x + 1 })
                    }
                }
            };
            return JsonSerializer.Serialize(answer);
        }
    }
}
