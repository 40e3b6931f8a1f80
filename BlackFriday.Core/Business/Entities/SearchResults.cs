/*
 * Holds one page of search output for a query, with the current page, total count and page map.
 */
using System;
using System.Collections.Generic;

namespace BlackFriday.Core.Business.Entities
{
    public class SearchResults
    {
        public String Query { get; set; }

        public IEnumerable<SearchResult> Results { get; set; }

        public int CurrentPage { get; set; }

        public int ResultCount { get; set; }

        public Dictionary<int, int> Pages { get; set; }
    }
}
