/*
 * Works on an XmlDocument whose root element holds a command's data. Elements are found either by
 * element name and an id attribute at any depth, or by a Type attribute on the root's direct
 * children. Lookups give null or an empty string when no document is set, while AddNode and
 * SetNodeAttribute need an element or root to exist. Elements that SetNodeAttribute creates carry
 * a Type equal to their name, so GetNodeAttribute finds them again.
 */
using System.Xml;

namespace CommunicationServer.Protocols
{
    /// <summary>
    /// Finds, adds and changes the elements of a command document below its root element.
    /// </summary>
    public class NodeHelper
    {
        private const string TypeAttribute = "Type";

        protected XmlDocument m_XmlDocument;

        public NodeHelper()
        {
        }

        public NodeHelper(ref XmlDocument xmlDocument)
        {
            // The document is held by reference, so every change made here shows in the caller's
            // document.
            m_XmlDocument = xmlDocument;
        }

        /// <summary>
        /// Finds the child element of the root whose Type attribute is the format's argument.
        /// </summary>
        protected string TypeXPath
        {
            get { return "*[@" + TypeAttribute + "='{0}']"; }
        }

        public XmlElement RootNode
        {
            get { return m_XmlDocument == null ? null : m_XmlDocument.DocumentElement; }
        }

        public XmlElement LastChild
        {
            // This is the document's last child node, which is the root element unless something
            // such as a comment follows it; other node kinds give null.
            get { return m_XmlDocument == null ? null : m_XmlDocument.LastChild as XmlElement; }
        }

        public XmlElement GetNode(string type, string idAttribute, string idValue, bool typed)
        {
            return GetNode(RootNode, type, idAttribute, idValue, typed);
        }

        /// <summary>
        /// The first element at any depth below the parent that is named type (and, when typed,
        /// has that Type) and whose idAttribute is idValue; null when there is none.
        /// </summary>
        public XmlElement GetNode(XmlElement parent, string type, string idAttribute, string idValue, bool typed)
        {
            if (parent == null)
            {
                return null;
            }

            // GetElementsByTagName searches all descendants in document order, so the first match
            // wins however deeply it is nested.
            foreach (XmlElement element in parent.GetElementsByTagName(type))
            {
                if (element.GetAttribute(idAttribute) == idValue &&
                    (!typed || element.GetAttribute(TypeAttribute) == type))
                {
                    return element;
                }
            }
            return null;
        }

        public XmlElement AddNode(XmlElement parent, string type, string idAttribute, string idValue, bool typed)
        {
            XmlElement element = parent.OwnerDocument.CreateElement(type);
            if (typed)
            {
                element.SetAttribute(TypeAttribute, type);
            }
            element.SetAttribute(idAttribute, idValue);
            parent.AppendChild(element);
            return element;
        }

        public void AddNodeAttribute(XmlElement element, string name, string value)
        {
            element.SetAttribute(name, value);
        }

        public void SetNodeAttribute(string type, string name, string value)
        {
            // The format fills TypeXPath, so type "Font" gives *[@Type='Font'], a direct child of
            // the root. A missing one is created, so a second call with the same type updates the
            // same element.
            XmlElement element = RootNode.SelectSingleNode(string.Format(TypeXPath, type)) as XmlElement;
            if (element == null)
            {
                element = m_XmlDocument.CreateElement(type);
                element.SetAttribute(TypeAttribute, type);
                RootNode.AppendChild(element);
            }
            element.SetAttribute(name, value);
        }

        public string GetNodeAttribute(string type, string name)
        {
            XmlElement element = RootNode == null ? null : RootNode.SelectSingleNode(string.Format(TypeXPath, type)) as XmlElement;
            return element == null ? string.Empty : element.GetAttribute(name);
        }

        public string GetNodeAttributeFromName(string type, string name)
        {
            // Unlike GetNodeAttribute, this matches by element name at any depth, not by the Type
            // attribute.
            XmlElement element = RootNode == null ? null : RootNode.SelectSingleNode(".//" + type) as XmlElement;
            return element == null ? string.Empty : element.GetAttribute(name);
        }
    }
}
