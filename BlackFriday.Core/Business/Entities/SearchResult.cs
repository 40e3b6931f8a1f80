/*
 * Holds the title and URL of one search hit.
 */
using System;
using System.Data.Linq.Mapping;

namespace BlackFriday.Core.Business.Entities
{
    public class SearchResult : IResult
    {
        public String Name { get; set; }
        public String Url { get; set; }

    }
}
