using System;
using System.Net;
using System.Reflection;
using System.Xml;
using log4net;

namespace SelnoVel.Utils
{
    /// <summary>
    /// An XML document read from the web.
    /// </summary>
    public class XmlWebPage
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly XmlDocument _document;

        private XmlWebPage(XmlDocument document)
        {
            _document = document;
        }

        /// <summary>
        /// Null when the page can't be read or isn't well-formed XML; logContent logs the text read.
        /// </summary>
        public static XmlWebPage create(string uri, bool logContent)
        {
            try
            {
                string content;
                using (WebClient client = new WebClient())
                {
                    content = client.DownloadString(uri);
                }
                if (logContent)
                {
                    _logger.InfoFormat("create(): {0} holds {1}", uri, content);
                }
                XmlDocument document = new XmlDocument();
                document.LoadXml(content);
                return new XmlWebPage(document);
            }
            catch (Exception ex)
            {
                _logger.WarnFormat("create(): Can't read XML from {0}: {1}", uri, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Logs the name of the document element, or with recursive the path of every node.
        /// </summary>
        public void logNode(bool recursive)
        {
            logNode(_document.DocumentElement, "", recursive);
        }

        private void logNode(XmlNode node, string parentPath, bool recursive)
        {
            string path = parentPath + "/" + node.Name;
            _logger.InfoFormat("logNode(): {0}", path);
            if (recursive)
            {
                foreach (XmlNode child in node.ChildNodes)
                {
                    logNode(child, path, true);
                }
            }
        }

        /// <summary>
        /// The first node with the name in the document, depth first; null if none.
        /// </summary>
        public XmlNode searchNodeByNodeName(string name)
        {
            return searchNodeByNodeName(_document, name);
        }

        /// <summary>
        /// The first node with the name below the node, depth first; null if none.
        /// </summary>
        public XmlNode searchNodeByNodeName(XmlNode node, string name)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.Name == name)
                {
                    return child;
                }
                XmlNode found = searchNodeByNodeName(child, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
