// Stand-in for the Elravo host's API: Qml documents, read here from plain XML files.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Elravo.Utils.Qml
{
    public abstract class QmlNode
    {
    }

    public class QmlTextNode : QmlNode
    {
        public QmlTextNode(string aText)
        {
            Text = aText;
        }

        public string Text { get; private set; }
    }

    public class QmlNodeList : List<QmlElementNode>
    {
    }

    public class QmlElementNode : QmlNode
    {
        public QmlElementNode(XElement aElement)
        {
            TagName = aElement.Name.LocalName;
            InnerText = aElement.Value;
            Attributes = aElement.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value);
            Nodes = new List<QmlNode>();
            foreach (XNode node in aElement.Nodes())
            {
                if (node is XElement)
                    Nodes.Add(new QmlElementNode((XElement)node));
                else if (node is XText && !string.IsNullOrWhiteSpace(((XText)node).Value))
                    Nodes.Add(new QmlTextNode(((XText)node).Value));
            }
        }

        public string TagName { get; private set; }

        public string InnerText { get; private set; }

        public Dictionary<string, string> Attributes { get; private set; }

        public List<QmlNode> Nodes { get; private set; }

        /// <summary>
        /// Follows a relative path of element names such as "Types/Class".
        /// </summary>
        public QmlNodeList SelectNodes(string aPath)
        {
            IEnumerable<QmlElementNode> current = new[] { this };
            foreach (string tag in aPath.Split('/'))
            {
                current = current.SelectMany(n => n.Nodes.OfType<QmlElementNode>().Where(c => c.TagName == tag)).ToList();
            }
            QmlNodeList result = new QmlNodeList();
            result.AddRange(current);
            return result;
        }

        public QmlElementNode SelectSingleNode(string aPath)
        {
            return SelectNodes(aPath).FirstOrDefault();
        }

        public string GetOptionalAttribute(string aName, string aDefault)
        {
            string value;
            return Attributes.TryGetValue(aName, out value) ? value : aDefault;
        }
    }

    public class QmlDocument
    {
        public QmlElementNode RootNode { get; private set; }

        public static QmlDocument CreateFromFile(string aFileName)
        {
            return new QmlDocument { RootNode = new QmlElementNode(XDocument.Load(aFileName).Root) };
        }
    }
}
