using System.Text;
using HtmlAgilityPack;

namespace EVRIVIK.Net.HTML
{
    /// <summary>
    /// HTML helpers over HtmlAgilityPack
    /// </summary>
    public static class HtmlAgility
    {
        /// <summary>
        /// The text of an HTML fragment without its tags, scripts and styles, entities decoded;
        /// with bLineBreaks, br and the ends of block elements become line breaks
        /// </summary>
        public static string HTML2PlainText(string strHtml, bool bLineBreaks)
        {
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(strHtml);
            StringBuilder sb = new StringBuilder();
            _AppendText(doc.DocumentNode, sb, bLineBreaks);
            return sb.ToString().Trim();
        }

        private static void _AppendText(HtmlNode node, StringBuilder sb, bool bLineBreaks)
        {
            switch (node.NodeType)
            {
                case HtmlNodeType.Comment:
                    return;
                case HtmlNodeType.Text:
                    sb.Append(HtmlEntity.DeEntitize(((HtmlTextNode)node).Text));
                    return;
            }

            string name = node.Name.ToLower();
            if (name == "script" || name == "style")
                return;
            if (name == "br")
            {
                sb.Append(bLineBreaks ? "\r\n" : " ");
                return;
            }

            foreach (HtmlNode child in node.ChildNodes)
                _AppendText(child, sb, bLineBreaks);

            if (bLineBreaks && (name == "p" || name == "div" || name == "li" || name == "tr" || name.Length == 2 && name[0] == 'h' && char.IsDigit(name[1])))
                sb.Append("\r\n");
        }
    }
}
