/*
 * Outer wrapper whose responseData holds the returned results and cursor.
 */
namespace BlackFriday.Core.Data.DTO.Google
{
    public class SearchResult
    {
        public ResponseData responseData { get; set; }

    }
}
