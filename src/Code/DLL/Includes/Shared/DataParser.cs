/*
 * Wraps an XmlDocument that holds the RPC structure definition. A Load overload fills mDoc, and
 * the query helpers then run XPath against it with the prefix "ns" bound to the root element's
 * default namespace, so every pattern must name elements as "ns:Name". Failures come back as
 * values rather than exceptions: Load(string) returns an error text and the queries return null.
 */
using System;
using System.Xml;
using System.IO;
 
namespace com.valvinix.rnd.tools.dll.MeDeviceRPC
{
    public class DataParser
    {
        public XmlDocument mDoc = new XmlDocument();

        /// <summary>
        /// Returns an empty string on success. Otherwise it returns a German message when the file
        /// is missing, or the exception text when parsing fails.
        /// </summary>
        public virtual string Load(string pFileName)
        {
            string erg;
            if (!File.Exists(pFileName))
            {
                erg = "Datei [" + pFileName + "] nicht gefunden!";
                return erg;
            }
            try
            {
                mDoc = new XmlDocument();
                // With no resolver, external references such as DTDs are not fetched during
                // loading.
                mDoc.XmlResolver = null;
                mDoc.Load(pFileName);
            }
            catch (Exception e)
            {
                erg = e.Message;
                return erg;
            }
            erg = string.Empty;
            return erg;
        }

        public string Load(StreamReader pResourceStreamReader)
        {
            // Reads the whole stream and closes it; malformed XML makes LoadXml throw to the
            // caller.
            string erg = pResourceStreamReader.ReadToEnd();
            pResourceStreamReader.Close();
            mDoc.LoadXml(erg);
            return string.Empty;
        }

        public string GetAttrValue(XmlNode pNode, string pAttrName)
        {
            string attr_val = string.Empty;
            // Gives an empty string both for a null node and for an absent attribute.
            if (pNode != null && pNode.Attributes[pAttrName] != null)
            {
                attr_val = pNode.Attributes[pAttrName].Value;
            }
            return attr_val;
        }

        public XmlNode SelectSingleNode(XmlNode pParentNode, string pSearchPattern)
        {
            try
            {

                // Binding "ns" to the default namespace lets XPath match elements in that
                // namespace, which unprefixed names would not match.
                String ns = mDoc.DocumentElement.GetNamespaceOfPrefix(string.Empty);
                
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(mDoc.NameTable);
                nsmgr.AddNamespace("ns", ns);
                XmlNode node = pParentNode.SelectSingleNode(pSearchPattern, nsmgr);
                return node;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public string SelectNodeValue(XmlNode pParentNode, string pSearchPattern)
        {
            try
            {
                String ns = mDoc.DocumentElement.GetNamespaceOfPrefix(string.Empty);
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(mDoc.NameTable);
                nsmgr.AddNamespace("ns", ns);
                XmlNode node = pParentNode.SelectSingleNode(pSearchPattern, nsmgr);
                if (node != null)
                {
                    return node.InnerText;
                }
                // No match gives an empty string; only an exception gives null.
                return string.Empty;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public XmlNodeList SelectNodes(XmlNode pParentNode, string pSearchPattern)
        {
            try
            {
                String ns = mDoc.DocumentElement.GetNamespaceOfPrefix(string.Empty);
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(mDoc.NameTable);
                nsmgr.AddNamespace("ns", ns);
                return pParentNode.SelectNodes(pSearchPattern, nsmgr);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
