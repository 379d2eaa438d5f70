using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Biomni.Directa.Sdk.V1;

namespace AcceleratorAWSAdapter
{
    /// <summary>
    /// Builds the answers to the portal's list box calls (the XML is described in README.md).
    /// </summary>
    public class ExternalListBoxMethods
    {
        // The captions of the ID and Name columns of each list.
        private static readonly Dictionary<string, string[]> listCaptions = new Dictionary<string, string[]>
        {
            { "Images", new[] { "Image Id", "Name" } },
            { "SecurityGroups", new[] { "Group Id", "Group Name" } },
            { "SecurityKeys", new[] { "Key Name", "Fingerprint" } },
            { "Instances", new[] { "Instance Id", "Name" } }
        };

        public string GenerateListBoxConfig(XmlDocument requestDoc)
        {
            string[] captions = GetCaptions(requestDoc);
            return new XElement("FlexiFieldConfiguration",
                new XElement("Column", new XAttribute("Name", "ID"), new XAttribute("Caption", captions[0]), new XAttribute("Key", "true")),
                new XElement("Column", new XAttribute("Name", "Name"), new XAttribute("Caption", captions[1]))).ToString();
        }

        public string GenerateListBoxFilterConfig(XmlDocument requestDoc)
        {
            return new XElement("FlexiFieldUserFilters",
                new XElement("Filter", new XAttribute("Name", "Name"), new XAttribute("Caption", GetCaptions(requestDoc)[1]))).ToString();
        }

        /// <summary>
        /// Returns a Row of ID and Name for each item of the list, read with the AmazonWS settings
        /// of the client that the request gives, or the global ones.
        /// </summary>
        public string GenerateListBoxData(XmlDocument requestDoc)
        {
            GetCaptions(requestDoc); // an unknown list fails before any call
            int.TryParse(GetValue(requestDoc, "ClientId"), out int clientId);
            AcceleratorAWSAdapterBusinessObjects businessObjects = new AcceleratorAWSAdapterBusinessObjects();
            DirectaApi dApi = businessObjects.connectToPortal(GetValue(requestDoc, "ApiUrl"));
            Func<string, string> setting = name => businessObjects.getIntegrationSetting(dApi, "AmazonWS", name, clientId > 0, clientId);
            Globals.awsEndpoint = setting("AmazonWSEndpoint");
            Globals.awsAccessKey = setting("AmazonWSAccessKey");
            Globals.awsSecretKey = setting("AmazonWSSecretKey");
            Globals.imageOwnerFilter = setting("ImageOwnerFilter");
            Globals.useStaticImageList = setting("UseStaticImageList");

            AWSMethods aws = new AWSMethods();
            IEnumerable<XElement> rows;
            switch (GetValue(requestDoc, "ListName"))
            {
                case "Images":
                    rows = Globals.useStaticImageList.ToUpper() == "TRUE"
                        ? GetRows(new XmlHelper().GetXmlFileRelative("xml\\Images.xml"), "Row", "ID", "Name")
                        : GetRows(aws.ListImages(), "Image", "ImageId", "Name");
                    break;
                case "SecurityGroups":
                    rows = GetRows(aws.ListSecurityGroups(), "SecurityGroup", "GroupId", "GroupName");
                    break;
                case "SecurityKeys":
                    rows = GetRows(aws.ListSecurityKeys(), "KeyPair", "KeyName", "KeyFingerprint");
                    break;
                default:
                    rows = GetRows(aws.ListInstances(), "RunningInstance", "InstanceId", "Tag[Key='Name']/Value");
                    break;
            }

            string filter = GetValue(requestDoc, "Filter");
            return new XElement("FlexiFieldData", rows.Where(row => row.Element("Name").Value.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)).ToString();
        }

        private static string GetValue(XmlDocument requestDoc, string name)
        {
            XmlElement element = requestDoc.DocumentElement[name];
            return element == null ? "" : element.InnerText;
        }

        // An unknown list is an error that names it.
        private static string[] GetCaptions(XmlDocument requestDoc)
        {
            string listName = GetValue(requestDoc, "ListName");
            if (!listCaptions.ContainsKey(listName))
            {
                throw new ArgumentException("Unknown list box list: " + listName);
            }
            return listCaptions[listName];
        }

        // One Row of ID and Name for each element of that name, the two read by XPath.
        private static IEnumerable<XElement> GetRows(XmlDocument listDoc, string itemName, string idPath, string namePath)
        {
            return listDoc.GetElementsByTagName(itemName).Cast<XmlNode>().Select(item => new XElement("Row",
                new XElement("ID", item.SelectSingleNode(idPath)?.InnerText ?? ""),
                new XElement("Name", item.SelectSingleNode(namePath)?.InnerText ?? "")));
        }
    }
}
