/*
 * Exposes two SOAP operations under the portal's namespace. Each one builds a new
 * AcceleratorAWSAdapterBusinessObjects and passes its arguments on unchanged, so all the work and
 * every failure come from that class.
 */
using System.Web.Services;

namespace AcceleratorAWSAdapter
{
    /// <summary>
    /// The portal's fulfilment hook, and the creation of the integration settings it reads.
    /// </summary>
    [WebService(Namespace = "http://directa.biomni.com/ExternalSystemWS/", Description="Front Office Fulfilment")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class AcceleratorAWSAdapterFulfilment : System.Web.Services.WebService
    {
        [WebMethod]
        public void ProcessFulfilmentHook(string directaApiUrl, int requestId)
        {
            new AcceleratorAWSAdapterBusinessObjects().ProcessFulfilmentHook(directaApiUrl, requestId);
        }

        /// <summary>
        /// A fault here reaches a SOAP client as an HTTP error. The tests' WebClient turns that
        /// error into an exception.
        /// </summary>
        [WebMethod]
        public void CreateIntegrationSettings(string directaApiUrl, string userId, string password)
        {
            new AcceleratorAWSAdapterBusinessObjects().createIntegrationSettings(directaApiUrl, userId, password);
        }
    }
}
