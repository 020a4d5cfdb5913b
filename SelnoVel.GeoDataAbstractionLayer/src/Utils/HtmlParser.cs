using System.Linq;
using System.Net;
using HtmlAgilityPack;

namespace SelnoVel.Utils
{
    /// <summary>
    /// An HTML page read from the web.
    /// </summary>
    public class HtmlParser
    {
        private readonly HtmlDocument _document = new HtmlDocument();

        public HtmlParser(string url)
        {
            using (WebClient client = new WebClient())
            {
                _document.LoadHtml(client.DownloadString(url));
            }
        }

        /// <summary>
        /// The first node, in document order, whose attribute has exactly the value; null if none.
        /// </summary>
        public HtmlNode searchNodeByAttribute(string name, string value)
        {
            return _document.DocumentNode.Descendants().FirstOrDefault(node => node.GetAttributeValue(name, null) == value);
        }
    }
}
