/*
 * LINQ to SQL row mapping a category's name, used as the key, to its URL and last update time.
 */
using System;
using System.Data.Linq.Mapping;

namespace BlackFriday.Core.Business.Entities
{
    [Table]
    public class Category: IResult
    {
        [Column(IsPrimaryKey = true, IsDbGenerated=false)]
        public string Name { get; set; }
        
        [Column]
        public string Url { get; set; }

        [Column]
        public DateTime UpdatedAt { get; set; }
    }
}
