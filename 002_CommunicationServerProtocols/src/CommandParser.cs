/*
 * Reads and writes the command XML exchanged with the server. The root element carries the request
 * in a Type attribute and, in replies, a ResponseType attribute. Commands below the root are
 * elements found by their Type attribute through TypeXPath; AddCommand creates each at most once
 * and then gives it an attribute or a child element. Success and Error are two such commands, each
 * holding a message attribute. The parser either builds a fresh document with a CommandRoot root
 * or works on one passed in by reference. In both cases it hands that document to a TerminalInfo
 * built with a hardware API from BeHwApiFactory.
 */
using System;
using System.Xml;
using BeHwApiProvider;

namespace CommunicationServer.Protocols
{
    public class CommandParser : NodeHelper        
    {
        #region Constants
        
        private const string TypeString = "Type";
        private const string ResponseTypeString = "ResponseType";
        private const string RootNodeName = "CommandRoot";
        private const string SuccessMessageString = "SuccessMessage";
        private const string ErrorMessageString = "ErrorMessage";

        #endregion

        #region Fields
        
        private TerminalInfo m_TerminalInfo;
        private IBeHwApiFactory m_HwApiFactory = new BeHwApiFactory();
        
        #endregion
        
        #region Constructors
        
        public CommandParser()
        {
            m_XmlDocument = InitializeCommandDocument();
            
            // TerminalInfo receives this parser's document by reference, so both read and write
            // the same XML.
            m_TerminalInfo = new TerminalInfo(ref m_XmlDocument, m_HwApiFactory.Create());
        }

        public CommandParser(ref XmlDocument xmlDocument)
            : base(ref xmlDocument)
        {
            m_TerminalInfo = new TerminalInfo(ref m_XmlDocument, m_HwApiFactory.Create());
        }

        #endregion

        /// <summary>
        /// Builds an empty command document: an XML 1.0 utf-8 declaration followed by an empty
        /// CommandRoot root.
        /// </summary>
        private XmlDocument InitializeCommandDocument()
        {
            XmlDocument document = new XmlDocument();

            XmlDeclaration xmlDeclaration = document.CreateXmlDeclaration("1.0", "utf-8", null);
            XmlElement root = document.CreateElement(RootNodeName);

            // DocumentElement is still null here, and InsertBefore with a null reference node
            // appends. The declaration therefore comes first and the root is appended after it.
            document.InsertBefore(xmlDeclaration, document.DocumentElement);
            document.AppendChild(root);

            return document;
        }

        public XmlDocument GetCommandDocument()
        {
            return m_XmlDocument;
        }

        /// <summary>
        /// Gets or sets the command type in the attribute.
        /// </summary>
        /// <value>The command type.</value>
        public CommandTypes CommandType
        {
            get { return GetCommandTypeInAttribute(TypeString); }
            set { SetCommandTypeAttribute(TypeString, value); }
        }

        /// <summary>
        /// Gets or sets the response type.
        /// </summary>
        /// <value>The response type.</value>
        public CommandTypes ResponseType
        {
            get { return GetCommandTypeInAttribute(ResponseTypeString); }
            set { SetCommandTypeAttribute(ResponseTypeString, value); }
        }

        /// <summary>
        /// Returns the reference to the TerminalInfo
        /// </summary>
        /// <value>The terminal info.</value>
        public TerminalInfo TerminalInfo
        {
            get { return m_TerminalInfo; }
        }

        /// <summary>
        /// Gets or sets what the success have left over
        /// </summary>
        /// <value>The success.</value>
        public string Success
        {
            // Reads the SuccessMessage attribute of the Success command element; empty when that
            // element is absent.
            get { return GetCommandValue(CommandEnum.Success, SuccessMessageString); }
            set { AddCommand(CommandEnum.Success, CommandDataType.Attribute, SuccessMessageString, value); }
        }

        /// <summary>
        /// Gets or sets the error value
        /// </summary>
        /// <value>The error.</value>
        public string Error
        {
            get { return GetCommandValue(CommandEnum.Error, ErrorMessageString); }
            // Setting Error creates the Error command on first use and then sets its ErrorMessage
            // attribute. Later settings find the existing element, so no second Error element is
            // created.
            set { AddCommand(CommandEnum.Error, CommandDataType.Attribute, ErrorMessageString, value); }
        }

        /// <summary>
        /// Add a command to the document and passes it to SetCommand for writing
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="dataType">The data type.</param>
        /// <param name="name">The name of the command.</param>
        /// <param name="value">The value.</param>
        public void AddCommand(CommandEnum command, CommandDataType dataType, string name, string value)
        {
            // A document without a root element takes no commands.
            if (RootNode == null)
            {
                return;
            }
           
            string commandName = command.ToString();
            // Do not create an identical node if it already exist
            XmlElement node = GetXmlElement(commandName);
            if (node == null)
            {
                // A new command element carries its own name as Type, which is how GetXmlElement
                // finds it again. For example, Error becomes <Error Type="Error">, appended to
                // LastChild.
                node = m_XmlDocument.CreateElement(commandName);
                node.SetAttribute(TypeString, commandName);
                LastChild.AppendChild(node);
            }
            SetCommand(command, dataType, name, value);
        }

        /// <summary>
        /// Gets a command
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="dataType">Type of the data.</param>
        /// <param name="attribute">The attribute.</param>
        /// <returns></returns>
        public string GetCommand(CommandEnum command, CommandDataType dataType, string attribute)
        {
            if (RootNode == null)
            {
                return string.Empty;
            }
            
            XmlElement commandElement = GetXmlElement(command.ToString());
            if (commandElement == null)
            {
                return string.Empty;
            }

            // Attribute returns the named attribute and ChildNode returns the element's whole
            // inner XML, ignoring the attribute argument. Any other data type returns an empty
            // string.
            switch (dataType)
            {
                case CommandDataType.Attribute:
                    return commandElement.GetAttribute(attribute);
                case CommandDataType.ChildNode:
                    return commandElement.InnerXml;
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets a specified attribute from a command.
        /// </summary>
        /// <param name="identifier">The name of the command.</param>
        /// <param name="name">The name of the attribute to return.</param>
        public string GetCommandAttribute(string identifier, string name)
        {
            if (RootNode != null)
            {
                // Looks for the command by Type through TypeXPath under the root; returns an empty
                // string when it is not found or when there is no root.
                XmlNode node = RootNode.SelectSingleNode(string.Format(TypeXPath, identifier));
                XmlElement element = node as XmlElement;

                if (element != null)
                {
                    return element.GetAttribute(name);
                }
            }

            return "";
        }

        public string GetNodeAttribute(XmlElement xmlElement, string nodeType, string nodeID, string nodeValue, string attributeName)
        {
            // Returns an empty string when GetNode finds no matching node.
            XmlElement element = GetNode(xmlElement, nodeType, nodeID, nodeValue, true);
            if (element == null)
            {
                return string.Empty;
            }

            return element.GetAttribute(attributeName);
        }

        #region Private methods

        private CommandTypes GetCommandTypeInAttribute(string attribute)
        {
            // A missing root and an empty attribute both map to None.
            if (RootNode == null || RootNode.GetAttribute(attribute) == string.Empty)
            {
                return CommandTypes.None;
            }

            // The parse is case-sensitive, and a value that names no CommandTypes member throws
            // ArgumentException. For example, "response" fails where "Response" succeeds.
            return (CommandTypes)Enum.Parse(typeof(CommandTypes), RootNode.GetAttribute(attribute), false);
        }

        private void SetCommandTypeAttribute(string attribute, CommandTypes commandType)
        {
            if (RootNode == null)
            {
                return;
            }

            // Writes the enum name, the same form the getter parses back.
            RootNode.SetAttribute(attribute, commandType.ToString());
        }

        private string GetCommandValue(CommandEnum command, string message)
        {
            XmlElement element = GetXmlElement(command.ToString());
            if (element == null)
            {
                return string.Empty;
            }

            return element.GetAttribute(message);
        }

        private XmlElement GetXmlElement(string elementName)
        {
            // Matches by the Type attribute through the formatted TypeXPath, not by element name.
            return RootNode.SelectSingleNode(string.Format(TypeXPath, elementName)) as XmlElement;
        }

        private void SetCommand(CommandEnum command, CommandDataType dataType, string name, string value)
        {
            // Only Attribute and ChildNode are written; any other data type writes nothing.
            switch (dataType)
            {
                case CommandDataType.Attribute:
                    SetNodeAttribute(command.ToString(), name, value);
                    break;
                case CommandDataType.ChildNode:
                    SetCommandNode(command.ToString(), name, value);
                    break;
            }
        }

        private void SetCommandNode(string parentName, string name, string value)
        {
            if (RootNode == null)
            {
                return;
            }

            // The new child also gets a Type attribute equal to its name, so it can be found the
            // same way. Assigning InnerXml parses value as markup, so value must be a well-formed
            // fragment or XmlException is thrown.
            XmlElement element = m_XmlDocument.CreateElement(name);
            element.SetAttribute(TypeString, name);
            element.InnerXml = value;

            XmlElement parentElement = GetXmlElement(parentName);
            // Without the parent command, the new element is never attached and is discarded.
            if (parentElement == null)
            {
                return;
            }

            parentElement.AppendChild(element);
        }

        #endregion
    }
}
