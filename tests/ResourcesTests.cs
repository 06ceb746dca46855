/*
 * Checks the embedded Nodes resource: its root lists nodes with name and webname attributes, and
 * each node holds its file names as child elements.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace Node_Manager.Tests
{
    public class ResourcesTests
    {
        [Fact]
        public void OrderFindsNodesAndTheirFilesInResource()
        {
            // As MainWindow.order() reads it
            XmlDocument doc = new XmlDocument();
            doc.Load(new StringReader(Properties.Resources.Nodes));

            // Single fails if no node, or more than one, is named EMZED.
            XmlNode emzed = doc.DocumentElement.Cast<XmlNode>().Single(node => node.Attributes["name"].Value == "EMZED");
            Assert.Equal("emzed", emzed.Attributes["webname"].Value);
            Assert.Equal("emzed-nodes.uuid_012f883d-1934-48ba-aaad-9a686f0d83c4.jar", ((XmlElement)Assert.Single(emzed.ChildNodes)).InnerText);
            // Every child of every node must be an element.
            Assert.All(doc.DocumentElement.Cast<XmlNode>().SelectMany(node => node.ChildNodes.Cast<XmlNode>()), file => Assert.IsType<XmlElement>(file));
        }
    }
}
