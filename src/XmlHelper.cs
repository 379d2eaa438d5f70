using System;
using System.IO;
using System.Xml;

namespace AcceleratorAWSAdapter
{
    public class XmlHelper
    {
        /// <summary>
        /// Loads an XML file from a path relative to the web application's root, such as
        /// xml\Settings.xml.
        /// </summary>
        public XmlDocument GetXmlFileRelative(string relativePath)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativePath.Replace('\\', Path.DirectorySeparatorChar)));
            return xmlDoc;
        }
    }
}
