// Stand-in for the portal's API client library and the portal behind it, a host program that
// can't be had here: only the members that src/ calls. The portal's data is an XML file on this
// machine that the API URL names (a file: URI or a path); every call reads it and every change
// writes it back:
// <Portal>
//   <Setting Section="AmazonWS" Name="AmazonWSEndpoint" Type="Text">http://127.0.0.1:5000</Setting>
//   <Setting Section="AmazonWS" Name="AmazonWSAccessKey" Type="Password" Client="7">key</Setting>
//   <Request Id="12" Type="AWSNEW" Client="7" Status=""><Field Name="Server Name">web-1</Field></Request>
// </Portal>
using System;
using System.Linq;
using System.Xml.Linq;
using Biomni.Directa.Sdk.V1.Request;
using Biomni.Directa.Sdk.V1.Services;

namespace Biomni.Directa.Sdk.V1
{
    public class DirectaApi
    {
        private readonly PortalFile portal;

        private DirectaApi(string url)
        {
            portal = new PortalFile(url);
        }

        public static DirectaApi CreateUsingAnonymousAuthentication(string url)
        {
            return new DirectaApi(url);
        }

        // A sign-in is not rebuilt: any user and password are taken.
        public static DirectaApi CreateUsingBasicAuthentication(string url, string user, string password)
        {
            return new DirectaApi(url);
        }

        public RequestHeader GetRequest(int id)
        {
            XElement request = Request(portal.Load(), id);
            return new RequestHeader { RequestType = new RequestType { Code = (string)request.Attribute("Type") }, Client = new Client { Id = (int?)request.Attribute("Client") ?? 0 } };
        }

        public bool IsRequestForAClient(int id)
        {
            return Request(portal.Load(), id).Attribute("Client") != null;
        }

        public string GetRequestHeaderFieldValue(int id, string fieldName)
        {
            return (string)Request(portal.Load(), id).Elements("Field").FirstOrDefault(f => (string)f.Attribute("Name") == fieldName) ?? "";
        }

        public void SetRequestHeaderFieldValue(int id, string fieldName, string value)
        {
            XDocument doc = portal.Load();
            XElement request = Request(doc, id);
            XElement field = request.Elements("Field").FirstOrDefault(f => (string)f.Attribute("Name") == fieldName);
            if (field == null)
            {
                request.Add(field = new XElement("Field", new XAttribute("Name", fieldName)));
            }
            field.Value = value;
            portal.Save(doc);
        }

        public void SetRequestStatusDescription(int id, string text)
        {
            XDocument doc = portal.Load();
            Request(doc, id).SetAttributeValue("Status", text);
            portal.Save(doc);
        }

        public string GetIntegrationSettingValue(string section, string name)
        {
            return Setting(portal.Load(), section, name, null).Value;
        }

        public string GetIntegrationSettingValueForClient(int clientId, string section, string name)
        {
            return Setting(portal.Load(), section, name, clientId).Value;
        }

        public void CreateIntegrationSettingAsText(string section, string name)
        {
            CreateIntegrationSetting(section, name, "Text");
        }

        public void CreateIntegrationSettingAsPassword(string section, string name)
        {
            CreateIntegrationSetting(section, name, "Password");
        }

        public void SetIntegrationSettingValue(string section, string name, string value)
        {
            XDocument doc = portal.Load();
            Setting(doc, section, name, null).Value = value;
            portal.Save(doc);
        }

        // An existing setting is left as it is.
        private void CreateIntegrationSetting(string section, string name, string type)
        {
            XDocument doc = portal.Load();
            if (!Settings(doc, section, name).Any(s => s.Attribute("Client") == null))
            {
                doc.Root.Add(new XElement("Setting", new XAttribute("Section", section), new XAttribute("Name", name), new XAttribute("Type", type)));
                portal.Save(doc);
            }
        }

        private static XElement Request(XDocument doc, int id)
        {
            return doc.Root.Elements("Request").FirstOrDefault(r => (int)r.Attribute("Id") == id) ?? throw new ArgumentException("The portal holds no request " + id);
        }

        // The client's own value where it has one, else the global one.
        private static XElement Setting(XDocument doc, string section, string name, int? clientId)
        {
            var settings = Settings(doc, section, name).ToList();
            return settings.FirstOrDefault(s => (int?)s.Attribute("Client") == clientId) ?? settings.FirstOrDefault(s => s.Attribute("Client") == null)
                ?? throw new ArgumentException("The portal holds no integration setting " + section + "/" + name);
        }

        private static System.Collections.Generic.IEnumerable<XElement> Settings(XDocument doc, string section, string name)
        {
            return doc.Root.Elements("Setting").Where(s => (string)s.Attribute("Section") == section && (string)s.Attribute("Name") == name);
        }
    }
}

namespace Biomni.Directa.Sdk.V1.Request
{
    public class RequestHeader
    {
        public RequestType RequestType { get; set; }
        public Client Client { get; set; }
    }

    public class RequestType
    {
        public string Code { get; set; }
    }

    public class Client
    {
        public int Id { get; set; }
    }
}

namespace Biomni.Directa.Sdk.V1.Services
{
    /// <summary>
    /// The XML file that holds the portal's requests and settings.
    /// </summary>
    internal class PortalFile
    {
        private readonly string path;

        public PortalFile(string url)
        {
            path = url.StartsWith("file:") ? new Uri(url).LocalPath : url;
        }

        public XDocument Load()
        {
            return XDocument.Load(path);
        }

        public void Save(XDocument doc)
        {
            doc.Save(path);
        }
    }
}
