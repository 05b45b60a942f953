/*
 * Checks DataParser. Load returns a German "not found" message for a missing file, a non-empty
 * message for malformed XML and an empty string on success. After a successful load, XPath queries
 * against the loaded document find elements, attribute values and text.
 */
using System.IO;
using Xunit;

namespace com.valvinix.rnd.tools.dll.MeDeviceRPC.Tests
{
    public class DataParserTests
    {
        [Fact]
        public void LoadReportsErrorsAndSelectFindsNodes()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string good = Path.Combine(dir, "good.xml");
            string broken = Path.Combine(dir, "broken.xml");
            File.WriteAllText(good, "<Root><Item Name='a'>one</Item><Item Name='b'>two</Item></Root>");
            File.WriteAllText(broken, "<Root><Item>");
            DataParser parser = new DataParser();

            // The message embeds the full path in square brackets, so the expected text is built
            // from the same Path.Combine.
            Assert.Equal("Datei [" + Path.Combine(dir, "missing.xml") + "] nicht gefunden!", parser.Load(Path.Combine(dir, "missing.xml")));
            Assert.NotEqual(string.Empty, parser.Load(broken));
            Assert.Equal(string.Empty, parser.Load(good));

            System.Xml.XmlNode root = parser.mDoc.DocumentElement;
            // Item[2] is XPath's 1-based index, so it selects the second Item, whose Name is b;
            // the queries expect the ns prefix to match the unprefixed elements of the file.
            Assert.Equal("b", parser.GetAttrValue(parser.SelectSingleNode(root, "//ns:Root/ns:Item[2]"), "Name"));
            Assert.Equal("one", parser.SelectNodeValue(root, "//ns:Item[@Name='a']"));
            // A query that matches nothing yields an empty string rather than null.
            Assert.Equal(string.Empty, parser.SelectNodeValue(root, "//ns:Missing"));
            Assert.Equal(2, parser.SelectNodes(root, "//ns:Item").Count);
        }
    }
}
