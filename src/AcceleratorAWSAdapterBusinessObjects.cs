/*
 * Runs the portal's fulfilment hook for a request and drives AWSMethods from it.
 * ProcessFulfilmentHook connects to the portal API and resolves integration settings, either for
 * the request's client or globally. It stores the AWS endpoint and keys in the per-thread Globals,
 * then treats further settings as the names of request header fields used to read inputs and write
 * results. Progress is kept in those header fields, so repeated hook calls on one create request
 * first launch the instance and later refresh its status. createIntegrationSettings seeds the
 * settings from an XML file and stores the portal credentials that connectToPortal later decrypts.
 */
using System;
using System.Collections.Generic;
using Biomni.Directa.Sdk.V1;
using Biomni.Directa.Sdk.V1.Request;
using Biomni.Directa.Sdk.V1.Services;
using Amazon.EC2;
using Amazon;
using Amazon.EC2.Model;
using System.Xml;
using System.Configuration;
using System.Web;


namespace AcceleratorAWSAdapter
{
    public class AcceleratorAWSAdapterBusinessObjects
    {
        #region Fulfilment Implementation

        /// <summary>
        /// The two request-type checks are separate ifs. A request type matching both configured
        /// codes runs both the create and manage branches; one matching neither does nothing.
        /// </summary>
        public void ProcessFulfilmentHook(string directaApiUrl, int requestId)
        {
            int clientIdForRequest = 0;

            DirectaApi dApi = connectToPortal(directaApiUrl);

            var request = dApi.GetRequest(requestId);
            // A client request reads every setting with the client's id. Otherwise
            // clientIdForRequest stays 0 and the global settings are used.
            bool isClientRequest = dApi.IsRequestForAClient(requestId);
            if (isClientRequest)
            {
                clientIdForRequest = request.Client.Id;
            }

            // These per-thread values are read by every later AWS call of the request, so they must
            // be set before AWSMethods creates a client.
            Globals.awsEndpoint = getIntegrationSetting(dApi, "AmazonWS", "AmazonWSEndpoint", isClientRequest, clientIdForRequest);
            Globals.awsAccessKey = getIntegrationSetting(dApi, "AmazonWS", "AmazonWSAccessKey", isClientRequest, clientIdForRequest);
            Globals.awsSecretKey = getIntegrationSetting(dApi, "AmazonWS", "AmazonWSSecretKey", isClientRequest, clientIdForRequest);
            // These two settings hold request type codes, compared against
            // request.RequestType.Code below.
            string createReqType = getIntegrationSetting(dApi, "AmazonWS", "Create-ReqType", isClientRequest, clientIdForRequest);
            string manageReqType = getIntegrationSetting(dApi, "AmazonWS", "Manage-ReqType", isClientRequest, clientIdForRequest);

            AWSMethods aws = new AWSMethods();
            helper hp = new helper();

            if (request.RequestType.Code == createReqType)
            {
                // The instance id header field holds the state of a create request. Empty means no
                // instance has been launched yet, so this call launches one; a value means this is
                // a later call, which only refreshes the status fields.
                string serverInstanceId = dApi.GetRequestHeaderFieldValue(requestId, getIntegrationSetting(dApi, "AmazonWS", "Create-ServerInstanceId", isClientRequest, clientIdForRequest));
                if (serverInstanceId.Length == 0)
                {
                    // Server type, security group and security key field values are passed through
                    // hp.getUDFFromXml with "ID" before use; name, size and monitoring are used as
                    // read.
                    string serverType = hp.getUDFFromXml(dApi.GetRequestHeaderFieldValue(requestId, getIntegrationSetting(dApi, "AmazonWS", "Create-ServerType", isClientRequest, clientIdForRequest)), "ID");
                    string serverName = dApi.GetRequestHeaderFieldValue(requestId, getIntegrationSetting(dApi, "AmazonWS", "Create-ServerName", isClientRequest, clientIdForRequest));
                    string serverSize = dApi.GetRequestHeaderFieldValue(requestId, getIntegrationSetting(dApi, "AmazonWS", "Create-ServerSize", isClientRequest, clientIdForRequest));
                    string serverMonitoring = dApi.GetRequestHeaderFieldValue(requestId, getIntegrationSetting(dApi, "AmazonWS", "Create-ServerMonitoring", isClientRequest, clientIdForRequest));
                    string serverSecurityGroup = hp.getUDFFromXml(dApi.GetRequestHeaderFieldValue(requestId, getIntegrationSetting(dApi, "AmazonWS", "Create-ServerSecurityGroup", isClientRequest, clientIdForRequest)), "ID");
                    string serverSecurityKey = hp.getUDFFromXml(dApi.GetRequestHeaderFieldValue(requestId, getIntegrationSetting(dApi, "AmazonWS", "Create-ServerSecurityKey", isClientRequest, clientIdForRequest)), "ID");
                    List<string> securityGroups = new List<string>();
                    securityGroups.Add(serverSecurityGroup);

                    //Convert Monitoring_String to a Boolean flag
                    bool serverMonitoringFlag = false;
                    // Only a case-insensitive "true" enables monitoring: "True" gives true, while
                    // "yes", "1" or an empty field give false.
                    if (serverMonitoring.ToUpper() == "TRUE")
                    {
                        serverMonitoringFlag = true;
                    }

                    string serverId = "";
                    try
                    {
                        // The server type field becomes the image id and the server size field
                        // becomes the instance type.
                        serverId = aws.CreateInstance(serverName, serverSize, serverType, serverSecurityKey, securityGroups, serverMonitoringFlag);
                    }
                    catch (Exception WSException)
                    {
                        // On failure, the exception message goes to the status field and the
                        // request status description is set to "Failed". serverId is still empty
                        // afterwards.
                        dApi.SetRequestHeaderFieldValue(requestId, getIntegrationSetting(dApi, "AmazonWS", "Create-ServerStatus", isClientRequest, clientIdForRequest), "failed - " + WSException.Message);
                        dApi.SetRequestStatusDescription(requestId, "Failed");
                    }

                    // This runs after the catch as well, so a failed launch writes an empty id and
                    // the next hook call takes the create branch again.
                    dApi.SetRequestHeaderFieldValue(requestId, getIntegrationSetting(dApi, "AmazonWS", "Create-ServerInstanceId", isClientRequest, clientIdForRequest), serverId);
                }
                else
                {
                    string instanceReturned = dApi.GetRequestHeaderFieldValue(requestId, getIntegrationSetting(dApi, "AmazonWS", "Create-ServerInstanceId", isClientRequest, clientIdForRequest));
                    XmlDocument instanceStatus = aws.GetInstance(instanceReturned);

                    // The XmlDocument indexer returns the first child element of each name, so
                    // this reads the first reservation's first instance. A missing element yields
                    // null, and InnerText then throws.
                    string currentStatus = instanceStatus["DescribeInstancesResponse"]["DescribeInstancesResult"]["Reservation"]["RunningInstance"]["InstanceState"]["Name"].InnerText;
                    string currentDNS = instanceStatus["DescribeInstancesResponse"]["DescribeInstancesResult"]["Reservation"]["RunningInstance"]["PublicDnsName"].InnerText;
                    string currentIP = instanceStatus["DescribeInstancesResponse"]["DescribeInstancesResult"]["Reservation"]["RunningInstance"]["IpAddress"].InnerText;

                    // All three values are read before any is written, so a throw while reading
                    // leaves every header field unchanged.
                    dApi.SetRequestHeaderFieldValue(requestId, getIntegrationSetting(dApi, "AmazonWS", "Create-ServerStatus", isClientRequest, clientIdForRequest), currentStatus);
                    dApi.SetRequestHeaderFieldValue(requestId, getIntegrationSetting(dApi, "AmazonWS", "Create-ServerDNS", isClientRequest, clientIdForRequest), currentDNS);
                    dApi.SetRequestHeaderFieldValue(requestId, getIntegrationSetting(dApi, "AmazonWS", "Create-ServerIP", isClientRequest, clientIdForRequest), currentIP);
                }
            }

            if (request.RequestType.Code == manageReqType)
            {
                // Action codes are matched exactly. Any other value, including an empty field,
                // falls through the switch and no AWS call is made.
                string action = dApi.GetRequestHeaderFieldValue(requestId, getIntegrationSetting(dApi, "AmazonWS", "Manage-Action", isClientRequest, clientIdForRequest));
                string instanceId = hp.getUDFFromXml(dApi.GetRequestHeaderFieldValue(requestId, getIntegrationSetting(dApi, "AmazonWS", "Manage-InstanceId", isClientRequest, clientIdForRequest)), "ID");

                switch (action)
                {
                    case "TMI":
                        // The request ids returned by the terminate, reboot, stop and start calls
                        // are discarded; only the snapshot branch writes a result back to the
                        // request.
                        aws.TerminateInstance(instanceId);
                        break;
                    case "RBT":
                        aws.RebootInstance(instanceId);
                        break;
                    case "STO":
                        aws.StopInstance(instanceId);
                        break;
                    case "STA":
                        aws.StartInstance(instanceId);
                        break;
                    case "SNP":

                        // The snapshot name field becomes the snapshot description, and the new
                        // snapshot id is written to its own header field.
                        string snapshotDescription = dApi.GetRequestHeaderFieldValue(requestId, getIntegrationSetting(dApi, "AmazonWS", "Manage-SnapshotName", isClientRequest, clientIdForRequest));
                        string snapshotId = aws.CreateSnapshot(instanceId, snapshotDescription);
                        dApi.SetRequestHeaderFieldValue(requestId, getIntegrationSetting(dApi, "AmazonWS", "Manage-SnapshotId", isClientRequest, clientIdForRequest), snapshotId);
                        break;
                }
            }
        }
        /// <summary>
        /// Connects to the portal API, as the user saved in web.config when there is one.
        /// </summary>
        public DirectaApi connectToPortal(string directaApiUrl)
        {
            DirectaApi dApi;
            // Reading Length requires the DapiUser key to exist in appSettings; an empty value
            // selects anonymous access. The password is decrypted with the same key and flag that
            // createIntegrationSettings passes to Encrypt, so the two calls must stay in step.
            if (ConfigurationManager.AppSettings["DapiUser"].Length > 0)
            {
                Security DapiSecurity = new Security();
                dApi = DirectaApi.CreateUsingBasicAuthentication(directaApiUrl, ConfigurationManager.AppSettings["DapiUser"], DapiSecurity.Decrypt(ConfigurationManager.AppSettings["DapiPassword"], "ENCRYPTION_KEY_PLACEHOLDER", false));

            }
            else
            {
                dApi = DirectaApi.CreateUsingAnonymousAuthentication(directaApiUrl);
            }
            return dApi;
        }
        /// <summary>
        /// clientId is used only when isClientRequest is true. Each call makes its own request to
        /// the portal API, and ProcessFulfilmentHook calls this again for every field name it
        /// needs.
        /// </summary>
        public string getIntegrationSetting(DirectaApi directaApi, string section, string setting, bool isClientRequest, int clientId)
        {
            String settingValue;
            if (isClientRequest)
            {
                settingValue = directaApi.GetIntegrationSettingValueForClient(clientId, section, setting);
            }
            else
            {
                settingValue = directaApi.GetIntegrationSettingValue(section, setting);
            }
            return settingValue;
        }
        /// <summary>
        /// Uses the credentials passed in rather than web.config. An anonymous connection is built
        /// first and replaced with basic authentication when a user id is given.
        /// </summary>
        public void createIntegrationSettings(String directaApiUrl, String userId, String password)
        {
            XmlHelper xmlHelper = new XmlHelper();

            DirectaApi directaApiInstance = DirectaApi.CreateUsingAnonymousAuthentication(directaApiUrl);
            if (userId.Length > 0)
            {
                directaApiInstance = DirectaApi.CreateUsingBasicAuthentication(directaApiUrl, userId, password);
            }

            System.Xml.XmlDocument IntegrationSettings = xmlHelper.GetXmlFileRelative("xml\\Settings.xml");
            System.Xml.XmlNodeList IntegrationSettingsConfigList = IntegrationSettings.GetElementsByTagName("Setting");
            String settingSection;

            // Each Setting element must have SettingSection, SettingName, SettingType and
            // SettingValue children; a missing one makes the indexer return null and InnerText
            // throw. SettingType "N" creates a text setting and any other value creates a password
            // setting; the value is then set the same way in both cases.
            foreach (System.Xml.XmlNode currentSetting in IntegrationSettingsConfigList)
            {

                settingSection = currentSetting["SettingSection"].InnerText;
                if (currentSetting["SettingType"].InnerText == "N")
                {
                    directaApiInstance.CreateIntegrationSettingAsText(settingSection, currentSetting["SettingName"].InnerText);
                    directaApiInstance.SetIntegrationSettingValue(settingSection, currentSetting["SettingName"].InnerText, currentSetting["SettingValue"].InnerText);
                }
                else
                {
                    directaApiInstance.CreateIntegrationSettingAsPassword(settingSection, currentSetting["SettingName"].InnerText);
                    directaApiInstance.SetIntegrationSettingValue(settingSection, currentSetting["SettingName"].InnerText, currentSetting["SettingValue"].InnerText);
                }

            }

            // Credentials are stored only for a non-empty user id. The DapiUser and DapiPassword
            // keys must already exist in appSettings, because the settings indexer returns null
            // for a missing key.
            if (userId.Length > 0)
            {
                Security DapiSecurity = new Security();
                System.Configuration.Configuration config = System.Web.Configuration.WebConfigurationManager.OpenWebConfiguration("~");
                config.AppSettings.Settings["DapiUser"].Value = userId;
                config.AppSettings.Settings["DapiPassword"].Value = DapiSecurity.Encrypt(password, "ENCRYPTION_KEY_PLACEHOLDER", false);

                config.Save();
            }
        }

        #endregion
    }
}
