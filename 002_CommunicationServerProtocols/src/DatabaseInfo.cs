/*
 * Reads a database name and version numbers back from XML in the layout DatabaseHelper writes.
 * Name comes from the FileName of the SystemTableInfo child. SchemaVersion and DataVersion come
 * from the ValueAsString of the SystemTableValue rows named after each. Values that are absent or
 * cannot be parsed as Int64 keep their defaults: -1 for the versions and empty for the name.
 */
using System;
using System.Xml;

namespace CommunicationServer.Protocols
{
    public class DatabaseInfo
    {
        public long SchemaVersion { get; private set; }
        public long DataVersion { get; private set; }
        public string Name { get; private set; }

        internal DatabaseInfo(XmlElement xmlElement)
        {
            SchemaVersion = -1;
            DataVersion = -1;
            Name = string.Empty;

            Parse(xmlElement);
        }

        private void Parse(XmlElement xmlElement)
        {
            // Without a SystemTableInfo child, neither version is looked up.
            if (!SetUpName(xmlElement))
            {
                return;
            }
            SetUpSchemaVersion(xmlElement);
            SetUpDataVersion(xmlElement);
        }

        private bool SetUpName(XmlElement xmlElement)
        {
            XmlElement nameNode = xmlElement.SelectSingleNode(DatabaseHelper.SystemTableNodeType) as XmlElement;
            if (nameNode == null)
            {
                return false;
            }
            Name = nameNode.GetAttribute("FileName");
            return true;
        }

        private bool SetUpSchemaVersion(XmlElement xmlElement)
        {
            // Selects the attribute node directly, e.g.
            // SystemTableInfo/SystemTableValue[@Name='SchemaVersion']/@ValueAsString; a value of
            // "12" gives 12.
            string nodeToFind = string.Format("{0}/{1}[@{2}='{3}']/@{4}", DatabaseHelper.SystemTableNodeType, DatabaseHelper.SystemTableValueNodeType, "Name", "SchemaVersion", "ValueAsString");
            XmlNode schemaVersionNode = xmlElement.SelectSingleNode(nodeToFind);
            if (schemaVersionNode == null)
            {
                return false;
            }
            try
            {
                // A value such as "abc", or one beyond Int64 range, throws here, is caught, and
                // leaves SchemaVersion at -1.
                SchemaVersion = Int64.Parse(schemaVersionNode.Value);
            }
            catch (Exception)
            {
            }
            return true;
        }

        private bool SetUpDataVersion(XmlElement xmlElement)
        {
            string nodeToFind = string.Format("{0}/{1}[@{2}='{3}']/@{4}", DatabaseHelper.SystemTableNodeType, DatabaseHelper.SystemTableValueNodeType, "Name", "DataVersion", "ValueAsString");
            XmlNode dataVersionNode = xmlElement.SelectSingleNode(nodeToFind);
            if (dataVersionNode == null)
            {
                return false;
            }
            try
            {
                DataVersion = Int64.Parse(dataVersionNode.Value);
            }
            catch (Exception)
            {
            }
            return true;
        }
    }
}
