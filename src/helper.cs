using System.Diagnostics;
using System.Xml;

namespace AcceleratorAWSAdapter
{
    public class helper
    {
        /// <summary>
        /// Writes a trace line; web.config may send the trace to a file.
        /// </summary>
        public void writeTrace(string label, string text)
        {
            Trace.WriteLine(text, label);
        }

        /// <summary>
        /// Returns the inner text of the first element of that name in the Row that a list box
        /// field stores; an empty string when it holds none.
        /// </summary>
        public string getUDFFromXml(string value, string name)
        {
            XmlDocument valueDoc = new XmlDocument();
            try
            {
                valueDoc.LoadXml(value);
            }
            catch (XmlException)
            {
                return "";
            }
            XmlNode node = valueDoc.GetElementsByTagName(name)[0];
            return node == null ? "" : node.InnerText;
        }
    }
}
