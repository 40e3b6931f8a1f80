/*
 * Response shapes for Google search results and paging. Property names match the JSON field names.
 */
using System;

namespace BlackFriday.Core.Data.DTO.Google
{
    public class Result
    {
        public String url { get; set; }
        public String titleNoFormatting { get; set; }

    }

    /// <summary>
    /// One entry in the cursor's page list: its start offset and its label.
    /// </summary>
    public class Page
    {
        public int start { get; set; }
        public int label { get; set; }
    }

    public class Cursor
    {
        public int estimatedResultCount { get; set; }
        public int currentPageIndex { get; set; }
        public Page[] pages { get; set; }
    }
}
