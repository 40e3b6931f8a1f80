/*
 * Top-level response body holding the hits and the paging cursor.
 */
namespace BlackFriday.Core.Data.DTO.Google
{
    public class ResponseData
    {
        public Result[] results { get; set; }
        public Cursor cursor { get; set; }

    }
}
