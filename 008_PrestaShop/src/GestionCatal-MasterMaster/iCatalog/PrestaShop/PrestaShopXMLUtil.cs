/*
 * Provides small helpers for walking PrestaShop XML: finding a direct child element by name,
 * finding a child element by attribute value, and emptying named child elements. Element names are
 * compared after lowercasing the node's local name.
 */
namespace sydaZo.PrestaShop
{
    using System;
    using System.Xml;
    using System.Xml.Serialization;

    public static class XmlUtils
    {
        /// <summary>
        /// Returns the first direct child element whose lowercased local name equals nodeName. The
        /// argument itself is not lowercased, so callers must pass it in lower case; a null parent
        /// or one without children gives null.
        /// </summary>
        public static XmlNode XmlFindChild(XmlNode parentNode, string nodeName)
        {
            if (parentNode == null || !parentNode.HasChildNodes)
            {
                return null;
            }
            string srchName = nodeName.ToString();
            foreach (XmlNode n in parentNode.ChildNodes)
            {
                if (n.NodeType == XmlNodeType.Element && n.LocalName.ToLower() == srchName)
                {
                    return n;
                }
            }
            return null;
        }

        /// <summary>
        /// Searches inside the child named inNodeName when one is given, otherwise in parentNode.
        /// It returns the first element, optionally limited to elementName in lower case, whose
        /// attribute equals attributeValue exactly.
        /// </summary>
        public static XmlNode XmlFindChildWithAttribute(XmlNode parentNode, string attributeName, string attributeValue, string elementName = null, string inNodeName = null)
        {
            XmlNode srcNd = parentNode;
            if (inNodeName != null)
            {
                srcNd = XmlFindChild(parentNode, inNodeName);
            }

            if (srcNd == null || !srcNd.HasChildNodes)
            {
                return null;
            }
            foreach (XmlNode n in srcNd.ChildNodes)
            {
                if (n.NodeType == XmlNodeType.Element && (elementName == null || (elementName != null && n.LocalName.ToLower() == elementName)))
                {
                    XmlNode att = n.Attributes.GetNamedItem(attributeName);
                    if (att != null && att.Value == attributeValue)
                    {
                        return n;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Here case is ignored on both sides. RemoveAll clears each matching element's children
        /// and attributes but leaves the element in place, so the loop over ChildNodes keeps the
        /// same nodes.
        /// </summary>
        public static void CleanElementsInNode(XmlNode node, params string[] elementsName)
        {
            if(node != null && elementsName != null && elementsName.Length > 0 && node.HasChildNodes)
            {
                foreach(XmlNode child in node.ChildNodes)
                {
                    if(child.NodeType == XmlNodeType.Element)
                    {
                        foreach(string s in elementsName)
                        {
                            if(child.LocalName.ToLower() == s.ToLower())
                            {
                                child.RemoveAll();
                            }
                        }
                    }
                }
            }
        }
    }
}
