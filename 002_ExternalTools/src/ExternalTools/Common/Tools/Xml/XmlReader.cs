using System;
using System.IO;
using System.Xml;

namespace ExternalTools.Common.Tools.Xml
{
    /// <summary>
    /// Forward-only reading of XML text, node by node (wraps System.Xml). Several top-level
    /// elements are allowed; malformed text ends the reading.
    /// </summary>
    public class XmlReader
    {
        private System.Xml.XmlReader m_reader;

        /// <summary>
        /// False for empty text.
        /// </summary>
        public bool Init(string sXml)
        {
            if (string.IsNullOrEmpty(sXml))
                return false;
            m_reader = System.Xml.XmlReader.Create(new StringReader(sXml), new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment });
            return true;
        }

        public bool Read()
        {
            try
            {
                return m_reader.Read();
            }
            catch (XmlException e)
            {
                Debug.LogError("XmlReader: " + e.Message);
                return false;
            }
        }

        public bool IsNodeElement()
        {
            return m_reader.NodeType == XmlNodeType.Element;
        }

        public string Name
        {
            get { return m_reader.Name; }
        }

        /// <summary>
        /// Null when the current element has no such attribute.
        /// </summary>
        public string GetAttribute(string sName)
        {
            return m_reader.GetAttribute(sName);
        }

        /// <summary>
        /// The enum member named by the attribute, in any case, else eDefault.
        /// </summary>
        public T GetAttributeEnum<T>(string sName, T eDefault) where T : struct, Enum
        {
            return Enum.TryParse(GetAttribute(sName), true, out T eValue) ? eValue : eDefault;
        }

        public void Close()
        {
            m_reader.Close();
        }
    }
}
