using System;
using System.Net;

namespace BlackFriday.Core.Data.Entities
{
    /// <summary>
    /// Bundles a URL, its HttpWebRequest and a callback that takes a string. Url and WebRequest are
    /// set separately, so callers keep them matching.
    /// </summary>
    public class AsyncRequest<TResult>
    {
        /// <summary>
        /// Gets or sets the URL.
        /// </summary>
        /// <value>The URL.</value>
        public string Url { get; set; }

        /// <summary>
        /// Gets or sets the web request.
        /// </summary>
        /// <value>The web request.</value>
        public HttpWebRequest WebRequest { get; set; }

        /// <summary>
        /// Gets or sets the action.
        /// </summary>
        /// <value>The action.</value>
        public Action<string> Action { get; set; }
    }
}
