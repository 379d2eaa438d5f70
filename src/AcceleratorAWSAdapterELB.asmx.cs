/*
 * Exposes three ASMX web methods that answer list box requests. Each one traces the incoming XML
 * string, parses it into a document that resolves no external resources, and hands it to a new
 * ExternalListBoxMethods object, returning its string result unchanged. No state is kept between
 * calls apart from the helper used for tracing.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using System.Xml;

namespace AcceleratorAWSAdapter
{
    [WebService(Namespace = "http://directa.biomni.com/ExternalSystemWS/", Description="Front Office External List Box")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class AcceleratorAWSAdapterELB : System.Web.Services.WebService
    {

        [WebMethod]
        public string GetFlexiFieldConfiguration(string xml)
        {
            // Tracing happens before parsing, so malformed XML is still logged before LoadXml
            // throws.
            hp.writeTrace("Received", xml);
            ExternalListBoxMethods elbmethods = new ExternalListBoxMethods();
            System.Xml.XmlDocument requestDoc = new System.Xml.XmlDocument();

            // Clearing the resolver before LoadXml stops the parser from fetching external DTDs or
            // entities referenced by the incoming XML; it must come before the load.
            requestDoc.XmlResolver = null;
            requestDoc.LoadXml(xml);
            return elbmethods.GenerateListBoxConfig(requestDoc);


        }
        [WebMethod]
        public string GetFlexiFieldUserFilters(string xml)
        {
            hp.writeTrace("Received", xml);
            ExternalListBoxMethods elbmethods = new ExternalListBoxMethods();
            System.Xml.XmlDocument requestDoc = new System.Xml.XmlDocument();

            requestDoc.XmlResolver = null;
            requestDoc.LoadXml(xml);
            return elbmethods.GenerateListBoxFilterConfig(requestDoc);
        }

        [WebMethod]
        public string GetFlexiFieldData(string xml)
        {
            hp.writeTrace("Received", xml);
            ExternalListBoxMethods elbmethods = new ExternalListBoxMethods();
            System.Xml.XmlDocument requestDoc = new System.Xml.XmlDocument();

            requestDoc.XmlResolver = null;
            requestDoc.LoadXml(xml);
            return elbmethods.GenerateListBoxData(requestDoc);
        }
        helper hp = new helper();
    }

}
