/*
 * Holds one news entry and derives a preview from its description. The preview keeps the first 100
 * characters and marks any cut with " ...".
 */
using System;
using System.Data.Linq.Mapping;

namespace BlackFriday.Core.Business.Entities
{
    public class NewsItem : IResult
    {
        int _shortDescriptionLength = 100;

        public String Name { get; set; }
        public String Description { get; set; }

        public string ShortDescription {
            get{ 
                if (Description.Length <= _shortDescriptionLength)
                {
                    return Description;

                }
                else
                {
                    // A 150-character description becomes its first 100 characters followed by "
                    // ...".
                    return Description.Substring(0, _shortDescriptionLength) + " ...";
                }
           }
        }

        public String Url { get; set; }
        public String When { get; set; }
    }
}
