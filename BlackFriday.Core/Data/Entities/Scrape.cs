using System;
using System.Xml.Linq;

namespace BlackFriday.Core.Data.Entities
{
    /// <summary>
    /// Represents a scrape
    /// </summary>
    public class Scrape<TResult>
    {
        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public Type Type { get; set; }

        /// <summary>
        /// Gets or sets the url.
        /// </summary>
        /// <value>The url.</value>
        public string Url { get; set; }

        /// <summary>
        /// Gets or sets the regex.
        /// </summary>
        /// <value>The regex.</value>
        public string Regex { get; set; }

        /// <summary>
        /// Gets or sets the X element conversion.
        /// </summary>
        /// <value>The X element conversion.</value>
        public Func<XElement, TResult> XElementConversion { get; set; }
    }
}
