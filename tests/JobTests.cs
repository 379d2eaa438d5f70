/*
 * Drives the adapter end to end: each test gets its own temporary portal file, seeds it with the
 * AmazonWS settings, and prepares a key pair and a security group on the EC2 endpoint at port
 * 5000. A test then adds Request elements to the file and runs them through ProcessFulfilmentHook,
 * the list box service or a SOAP call to the running program. It checks the fields written back to
 * the file against what the V4 EC2 client reports directly. Parallel runs are off because tests
 * share one EC2 endpoint, the static Globals settings and src/web.config.
 */
extern alias V4;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Linq;
using AcceleratorAWSAdapter;
using Biomni.Directa.Sdk.V1;
using Xunit;
using EC2 = V4::Amazon.EC2;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The jobs, run through the project's own classes against a portal file of the portal stand-in
/// and the program and EC2 stand-in that start.sh runs on 127.0.0.1 (see run.sh).
/// </summary>
public class JobTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh file; GetTempFileName
    /// creates it empty.
    /// </summary>
    private readonly string portalFile = Path.GetTempFileName();
    /// <summary>
    /// The endpoint setting created in the portal file holds this same ":5000" address, which is
    /// what the replace in the concurrency test relies on.
    /// </summary>
    private readonly EC2.AmazonEC2Client ec2 = new EC2.AmazonEC2Client("testing", "testing", new EC2.AmazonEC2Config { ServiceURL = "http://127.0.0.1:5000" });
    private readonly string groupId;
    /// <summary>
    /// A unique name keeps CreateKeyPair from colliding with key pairs left on the shared endpoint
    /// by earlier tests, since EC2 rejects a duplicate key name.
    /// </summary>
    private readonly string keyName = "key-" + Guid.NewGuid();

    public JobTests()
    {
        // XDocument.Load rejects an empty file, so the portal needs a root element before any API
        // call reads it.
        File.WriteAllText(portalFile, "<Portal />");
        // Creates the setting elements first, because SetIntegrationSettingValue only changes a
        // setting that already exists and throws otherwise.
        new AcceleratorAWSAdapterFulfilment().CreateIntegrationSettings(portalFile, "", "");
        Set("AmazonWSAccessKey", "testing");
        Set("AmazonWSSecretKey", "testing");
        ec2.CreateKeyPair(new EC2.Model.CreateKeyPairRequest { KeyName = keyName });
        // Relies on the endpoint already holding at least one security group; the first one is
        // used for every create request.
        groupId = ec2.DescribeSecurityGroups(new EC2.Model.DescribeSecurityGroupsRequest()).SecurityGroups[0].GroupId;
    }

    /// <summary>
    /// A new API object on each use is harmless, because every call reloads the file.
    /// </summary>
    private DirectaApi Portal => DirectaApi.CreateUsingAnonymousAuthentication(portalFile);

    /// <summary>
    /// Writes the global value, the element with no Client attribute, which is what requests
    /// without a client read.
    /// </summary>
    private void Set(string setting, string value) => Portal.SetIntegrationSettingValue("AmazonWS", setting, value);

    /// <summary>
    /// The XML that a list box field stores; the adapter reads the ID element from it, and Name is
    /// left empty.
    /// </summary>
    private static string Row(string id) => "<Row><ID>" + id + "</ID><Name /></Row>";

    /// <summary>
    /// Names and values alternate, so an odd count throws when i + 1 runs past the end. A null
    /// client removes the Client attribute, which makes the request global.
    /// </summary>
    private void AddRequest(int id, string type, string client, params string[] fieldsAndValues)
    {
        XDocument doc = XDocument.Load(portalFile);
        XElement request = new XElement("Request", new XAttribute("Id", id), new XAttribute("Type", type));
        request.SetAttributeValue("Client", client);
        for (int i = 0; i < fieldsAndValues.Length; i += 2)
        {
            request.Add(new XElement("Field", new XAttribute("Name", fieldsAndValues[i]), fieldsAndValues[i + 1]));
        }
        doc.Root.Add(request);
        doc.Save(portalFile);
    }

    private void AddCreateRequest(int id, string client, string name)
    {
        AddRequest(id, "AWSNEW", client, "Server Name", name, "Server Type", Row("ami-03cf127a"), "Server Size", "t2.micro",
            "Monitoring", "True", "Security Group", Row(groupId), "Security Key", Row(keyName));
    }

    /// <summary>
    /// Returns the Instance Id field that the hook writes back, or an empty string when the launch
    /// failed.
    /// </summary>
    private string Launch(int id, string name)
    {
        AddCreateRequest(id, null, name);
        new AcceleratorAWSAdapterBusinessObjects().ProcessFulfilmentHook(portalFile, id);
        return Portal.GetRequestHeaderFieldValue(id, "Instance Id");
    }

    /// <summary>
    /// The request has no ClientId element, so the id parses as 0 and global settings are used. The
    /// default empty filter keeps every row, since IndexOf("") is 0.
    /// </summary>
    private string ListBoxRequest(string listName, string filter = "") =>
        "<FlexiFieldRequest><ApiUrl>" + portalFile + "</ApiUrl><ListName>" + listName + "</ListName><Filter>" + filter + "</Filter></FlexiFieldRequest>";

    private string[] ListBoxIds(string listName, string filter = "") =>
        XElement.Parse(new AcceleratorAWSAdapterELB().GetFlexiFieldData(ListBoxRequest(listName, filter))).Elements("Row").Select(r => (string)r.Element("ID")).ToArray();

    [Fact]
    public void ListBoxConfigurationHasAKeyIdColumnAndANameColumn()
    {
        XElement config = XElement.Parse(new AcceleratorAWSAdapterELB().GetFlexiFieldConfiguration(ListBoxRequest("SecurityKeys")));
        // The second column has no Key attribute, so the string cast gives null and the
        // concatenation leaves a trailing space: "Name Fingerprint ".
        Assert.Equal(new[] { "ID Key Name true", "Name Fingerprint " }, config.Elements("Column").Select(c => c.Attribute("Name").Value + " " + c.Attribute("Caption").Value + " " + (string)c.Attribute("Key")));
    }

    [Fact]
    public void ListBoxUserFilterIsTheName()
    {
        XElement filters = XElement.Parse(new AcceleratorAWSAdapterELB().GetFlexiFieldUserFilters(ListBoxRequest("Instances")));
        Assert.Equal("Name", (string)filters.Element("Filter").Attribute("Name"));
    }

    [Fact]
    public void ImagesListHonoursTheOwnerFilterAndTheStaticList()
    {
        // The AMI used by the create requests appears when amazon is among the owners and not when
        // self is the only one.
        Set("ImageOwnerFilter", "amazon||self");
        Assert.Contains("ami-03cf127a", ListBoxIds("Images"));
        Set("ImageOwnerFilter", "self");
        Assert.DoesNotContain("ami-03cf127a", ListBoxIds("Images"));
        Set("ImageOwnerFilter", "amazon");
        // UseStaticImageList is compared after ToUpper, so "True" matches. The rows then come from
        // xml\Images.xml, which this test expects to yield none.
        Set("UseStaticImageList", "True");
        Assert.Empty(ListBoxIds("Images"));
    }

    [Fact]
    public void ListBoxDataListsGroupsKeysAndInstancesNarrowedByTheFilter()
    {
        Assert.Contains(groupId, ListBoxIds("SecurityGroups"));
        Assert.Contains(keyName, ListBoxIds("SecurityKeys"));
        string name = "Web-" + Guid.NewGuid();
        string instanceId = Launch(1, name);
        // Other tests' instances share the endpoint, so only membership is checked here.
        Assert.Contains(instanceId, ListBoxIds("Instances"));
        // The filter is matched case-insensitively, so the lowered name still finds "Web-…". The
        // Guid makes this instance the only match.
        Assert.Equal(new[] { instanceId }, ListBoxIds("Instances", name.ToLower()));
    }

    [Fact]
    public void UnknownListIsAnErrorThatNamesIt()
    {
        // GetCaptions throws before the portal or EC2 is touched, with "Unknown list box list:
        // Servers" as the message.
        Assert.Contains("Servers", Assert.Throws<ArgumentException>(() => new AcceleratorAWSAdapterELB().GetFlexiFieldData(ListBoxRequest("Servers"))).Message);
    }

    /// <summary>
    /// Describing by a single id gives one reservation holding that one instance.
    /// </summary>
    private EC2.Model.Instance Instance(string instanceId) =>
        ec2.DescribeInstances(new EC2.Model.DescribeInstancesRequest { InstanceIds = new List<string> { instanceId } }).Reservations[0].Instances[0];

    [Fact]
    public void CreateRequestLaunchesATaggedInstanceAndWritesItsId()
    {
        EC2.Model.Instance instance = Instance(Launch(1, "web-1"));
        Assert.Equal("web-1", instance.Tags.Single(t => t.Key == "Name").Value);
        Assert.Equal(groupId, instance.SecurityGroups[0].GroupId);
        // The Monitoring field "True" becomes a launch with monitoring enabled.
        Assert.Equal("enabled", instance.Monitoring.State.Value);

        // Requests served at once keep their own settings; the other portal's EC2 is closed.
        for (int id = 2; id < 32; id++) AddCreateRequest(id, null, "web");
        string other = portalFile + "2";
        // The copy keeps request 1 and its Instance Id field, but its endpoint now points at port
        // 1.
        File.WriteAllText(other, File.ReadAllText(portalFile).Replace(":5000", ":1"));
        // Both portals run 30 requests each (ids 2 to 31) at the same time.
        Parallel.ForEach(new[] { portalFile, other }, portal => { for (int id = 2; id < 32; id++) new AcceleratorAWSAdapterBusinessObjects().ProcessFulfilmentHook(portal, id); });
        // The first file expects 31 ids (request 1 plus 30 new launches) and the copy expects only
        // its copied one. If one portal's endpoint were used for the other's requests, these
        // counts would differ.
        Assert.Equal(new[] { 31, 1 }, new[] { portalFile, other }.Select(p => XDocument.Load(p).Descendants("Field").Count(f => f.Value.StartsWith("i-"))));
    }

    [Fact]
    public void FailedLaunchIsRecordedInTheStatusAndLeavesNoId()
    {
        // The only field is an unknown group, so the launch is rejected by EC2.
        AddRequest(1, "AWSNEW", null, "Security Group", Row("sg-unknown"));
        new AcceleratorAWSAdapterBusinessObjects().ProcessFulfilmentHook(portalFile, 1);
        Assert.StartsWith("failed - ", Portal.GetRequestHeaderFieldValue(1, "Server Status"));
        Assert.Equal("Failed", (string)XDocument.Load(portalFile).Root.Element("Request").Attribute("Status"));
        Assert.Equal("", Portal.GetRequestHeaderFieldValue(1, "Instance Id"));
    }

    [Fact]
    public void LaterCreateCallWritesStateDnsAndIp()
    {
        string instanceId = Launch(1, "web-2");
        // A second hook call on a request that already has an Instance Id reads the instance back
        // instead of launching another.
        new AcceleratorAWSAdapterBusinessObjects().ProcessFulfilmentHook(portalFile, 1);
        EC2.Model.Instance instance = Instance(instanceId);
        Assert.Equal("running", Portal.GetRequestHeaderFieldValue(1, "Server Status"));
        Assert.Equal(instance.PublicDnsName, Portal.GetRequestHeaderFieldValue(1, "Server DNS"));
        Assert.Equal(instance.PublicIpAddress, Portal.GetRequestHeaderFieldValue(1, "Server IP"));
    }

    [Fact]
    public void ManageActionsStopStartRebootAndTerminate()
    {
        string instanceId = Launch(1, "web-3");
        int id = 2;
        // Each pair is an action code and the state expected after it; XYZ is not an action the
        // adapter knows, so it leaves the instance running.
        foreach (var step in new[] { ("STO", "stopped"), ("STA", "running"), ("RBT", "running"), ("XYZ", "running"), ("TMI", "terminated") })
        {
            AddRequest(id, "AWSMAN", null, "Action", step.Item1, "Server", Row(instanceId));
            new AcceleratorAWSAdapterBusinessObjects().ProcessFulfilmentHook(portalFile, id++);
            Assert.Equal(step.Item2, Instance(instanceId).State.Name.Value);
        }
        // Expects ListInstances to leave out the terminated instance.
        Assert.DoesNotContain(instanceId, new AWSMethods().ListInstances().OuterXml);
    }

    [Fact]
    public void SnapshotRequestWritesTheSnapshotIdBack()
    {
        string instanceId = Launch(1, "web-4");
        AddRequest(2, "AWSMAN", null, "Action", "SNP", "Server", Row(instanceId), "Snapshot Name", "nightly");
        new AcceleratorAWSAdapterBusinessObjects().ProcessFulfilmentHook(portalFile, 2);
        string snapshotId = Portal.GetRequestHeaderFieldValue(2, "Snapshot Id");
        var snapshot = ec2.DescribeSnapshots(new EC2.Model.DescribeSnapshotsRequest { SnapshotIds = new List<string> { snapshotId } }).Snapshots.Single();
        Assert.Equal("nightly", snapshot.Description);
        // The snapshot is expected to be taken of the instance's first EBS volume, with the
        // Snapshot Name field as its description.
        Assert.Equal(Instance(instanceId).BlockDeviceMappings[0].Ebs.VolumeId, snapshot.VolumeId);
    }

    [Fact]
    public void ClientRequestsReadTheClientsOwnSettings()
    {
        XDocument doc = XDocument.Load(portalFile);
        // A client 7 value for Create-ServerInstanceId names the field that receives the instance
        // id. The portal prefers it over the global value for client 7's requests.
        doc.Root.Add(new XElement("Setting", new XAttribute("Section", "AmazonWS"), new XAttribute("Name", "Create-ServerInstanceId"), new XAttribute("Client", 7), "Client Instance Id"));
        doc.Save(portalFile);
        AddCreateRequest(1, "7", "web-5");
        new AcceleratorAWSAdapterBusinessObjects().ProcessFulfilmentHook(portalFile, 1);
        Assert.StartsWith("i-", Portal.GetRequestHeaderFieldValue(1, "Client Instance Id"));
        // The global field stays empty, which shows the client value was used instead of the
        // global one.
        Assert.Equal("", Portal.GetRequestHeaderFieldValue(1, "Instance Id"));
    }

    [Fact]
    public void IntegrationSettingsAreCreatedFromSettingsXml()
    {
        // This is the second call, after the constructor's; existing settings are left alone.
        // Single then also fails if a name was added twice.
        new AcceleratorAWSAdapterFulfilment().CreateIntegrationSettings(portalFile, "", "");
        XDocument portal = XDocument.Load(portalFile);
        foreach (XElement setting in XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xml/Settings.xml")).Root.Elements("Setting"))
        {
            XElement created = portal.Root.Elements("Setting").Single(s => (string)s.Attribute("Name") == (string)setting.Element("SettingName"));
            Assert.Equal((string)setting.Element("SettingValue"), created.Value);
            // A SettingType of N maps to a Text setting and every other type to Password.
            Assert.Equal((string)setting.Element("SettingType") == "N" ? "Text" : "Password", (string)created.Attribute("Type"));
        }
    }

    [Fact]
    public void IntegrationSettingsWithAUserAreSavedForBasicAuthentication()
    {
        // Climbs from the test output folder to src/web.config, which this test changes and
        // restores in the finally block.
        string webConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../src/web.config");
        string original = File.ReadAllText(webConfig);
        try
        {
            CallFulfilment("CreateIntegrationSettings", "<directaApiUrl>" + portalFile + "</directaApiUrl><userId>alice</userId><password>s3cret</password>");
            // The first two add elements are read as the saved user and the encrypted password.
            string[] userAndPassword = XDocument.Load(webConfig).Descendants("add").Select(e => (string)e.Attribute("value")).ToArray();
            Assert.Equal("alice", userAndPassword[0]);
            // The password is decrypted with Security.Decrypt using an unhashed key.
            Assert.Equal("s3cret", new Security().Decrypt(userAndPassword[1], "ENCRYPTION_KEY_PLACEHOLDER", false));
            Set("AmazonWSAccessKey", "testing");
            Set("AmazonWSSecretKey", "testing");
            AddCreateRequest(1, null, "web-6");
            // A hook run through the program after saving credentials must still launch an
            // instance.
            CallFulfilment("ProcessFulfilmentHook", "<directaApiUrl>" + portalFile + "</directaApiUrl><requestId>1</requestId>");
            Assert.StartsWith("i-", Portal.GetRequestHeaderFieldValue(1, "Instance Id"));
        }
        finally
        {
            File.WriteAllText(webConfig, original);
        }
    }

    // A SOAP call to the fulfilment service of the running program; a fault throws.
    private static void CallFulfilment(string method, string parameters)
    {
        using (WebClient web = new WebClient())
        {
            web.Headers["Content-Type"] = "text/xml; charset=utf-8";
            // The SOAPAction is the service namespace followed by the method name, as ASP.NET web
            // services route on it.
            web.Headers["SOAPAction"] = "\"http://directa.biomni.com/ExternalSystemWS/" + method + "\"";
            // The child element names must match the WebMethod parameter names. WebClient throws a
            // WebException when the service answers a fault with HTTP 500.
            web.UploadString("http://127.0.0.1:8080/AcceleratorAWSAdapterFulfilment.asmx", "<soap:Envelope xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'><soap:Body><"
                + method + " xmlns='http://directa.biomni.com/ExternalSystemWS/'>" + parameters + "</" + method + "></soap:Body></soap:Envelope>");
        }
    }
}
