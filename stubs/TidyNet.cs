// Stand-in for TidyNet, the .NET port of HTML Tidy: the members the project calls. Parse reads an
// HTML page with HtmlAgilityPack (served by NuGet) and writes it as well-formed XHTML that
// XmlDocument loads: entities are decoded, no DOCTYPE is written, and with DropFontTags the font
// elements give way to their content.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HtmlAgilityPack;

namespace TidyNet
{
    public enum DocType { Omit, Auto, Strict, Loose }

    public class TidyOptions
    {
        public DocType DocType { get; set; }
        public bool DropFontTags { get; set; }
        public bool LogicalEmphasis { get; set; }
        public bool Xhtml { get; set; }
        public bool XmlOut { get; set; }
        public bool MakeClean { get; set; }
        public bool TidyMark { get; set; }
    }

    public class TidyMessageCollection : List<string>
    {
    }

    public class Tidy
    {
        public TidyOptions Options { get; } = new TidyOptions();

        public void Parse(Stream input, Stream output, TidyMessageCollection messages)
        {
            HtmlDocument document = new HtmlDocument();
            document.OptionOutputAsXml = Options.XmlOut || Options.Xhtml;
            document.Load(input, Encoding.UTF8);
            foreach (HtmlNode node in document.DocumentNode.Descendants().ToList())
            {
                if (node.NodeType == HtmlNodeType.Comment)
                {
                    node.Remove();
                }
                else if (node.NodeType == HtmlNodeType.Text)
                {
                    ((HtmlTextNode)node).Text = HtmlDocument.HtmlEncode(HtmlEntity.DeEntitize(((HtmlTextNode)node).Text));
                }
                else if (Options.DropFontTags && node.Name == "font")
                {
                    node.ParentNode.RemoveChild(node, true);
                }
            }
            messages.AddRange(document.ParseErrors.Select(error => error.Reason));
            document.Save(output, new UTF8Encoding(false));
        }
    }
}
