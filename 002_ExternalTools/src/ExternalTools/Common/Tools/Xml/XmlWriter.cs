/*
 * Builds indented XML text in a StringBuilder through a System.Xml writer. Fragment conformance
 * allows several top-level elements. Attributes must follow their start element before any child
 * is written, and every start needs a matching end.
 */
using System.Text;
using System.Xml;

namespace ExternalTools.Common.Tools.Xml
{
    /// <summary>
    /// Writes XML elements and attributes into a text (wraps System.Xml); ToString gives it.
    /// </summary>
    public class XmlWriter
    {
        private readonly StringBuilder m_text = new StringBuilder();
        private readonly System.Xml.XmlWriter m_writer;

        public XmlWriter()
        {
            m_writer = System.Xml.XmlWriter.Create(m_text, new XmlWriterSettings { Indent = true, ConformanceLevel = ConformanceLevel.Fragment });
        }

        public void WriteStartElement(string sName)
        {
            m_writer.WriteStartElement(sName);
        }

        public void WriteAttribute(string sName, string sValue)
        {
            m_writer.WriteAttributeString(sName, sValue);
        }

        public void WriteEndElement()
        {
            m_writer.WriteEndElement();
        }

        public override string ToString()
        {
            // Flush pushes buffered output into m_text before it is read; the writer stays open,
            // so writing can continue afterwards.
            m_writer.Flush();
            return m_text.ToString();
        }
    }
}
