/*
 * Keeps a copy of the method, URL, async flag and headers of the current request, which
 * CSHTTP.Open and SetRequestHeader fill beside the live request.
 */
using System.Net;

namespace csHttpLib
{
    internal class RequestMemento
    {
        // Internal implementation

        public bool useThis = false;
        public WebHeaderCollection Headers = new WebHeaderCollection();
        public string Method = "";
        public string Url = "";
        public bool Async = false;

        internal void Open(string method, string url, bool async)
        {
            this.Method = method;
            this.Url = url;
            this.Async = async;
        }
    }
}
