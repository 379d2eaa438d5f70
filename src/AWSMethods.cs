/*
 * Wraps Amazon EC2 calls for one fulfilment request. Each public method builds a fresh client from
 * the per-thread endpoint and keys in Globals, sends one or a few EC2 requests, and returns either
 * an id string or the service response converted to an XmlDocument through ToXML. No state is kept
 * between calls, so the Globals values must already be set on the calling thread before any method
 * runs. CreateInstance and CreateSnapshot chain several calls on one client, passing an id from
 * the first response into the next request.
 */
using System;
using System.Collections.Generic;
using Amazon.EC2.Model;
using Amazon.EC2;
using Amazon;
using System.Xml;


namespace AcceleratorAWSAdapter
{
    public class AWSMethods
    {
        /// <summary>
        /// Globals fields are thread-static, so a client built on a thread where they were never
        /// assigned gets a null endpoint and null keys. Every public method calls this first
        /// instead of sharing a client, so a settings change on the thread takes effect on the next
        /// call.
        /// </summary>
        private AmazonEC2 CreateClient()
        {
            AmazonEC2Config cfg = new AmazonEC2Config();
            cfg.ServiceURL = Globals.awsEndpoint;            
            return Amazon.AWSClientFactory.CreateAmazonEC2Client(Globals.awsAccessKey, Globals.awsSecretKey, cfg);
        }

        /// <summary>
        /// Launches one instance, names it, and returns its id. The id is read from the first
        /// running instance of the reservation; with MinCount and MaxCount both 1, that is the only
        /// one.
        /// </summary>
        public string CreateInstance(string instanceName, string instanceType, string imageId, string keyName, List<string> securityGroups, bool extendedMonitoring)
        {
            helper hp = new helper();
            String instanceId = "";
            AmazonEC2 ec2 = CreateClient();

            RunInstancesRequest RunRequest = new RunInstancesRequest();
            RunRequest.InstanceType = instanceType;
            RunRequest.ImageId = imageId;
            RunRequest.MinCount = 1;
            RunRequest.MaxCount = 1;
            // When the flag is false, no monitoring specification is attached and the request
            // leaves monitoring at the service default.
            if (extendedMonitoring)
            {
                MonitoringSpecification monitoring = new MonitoringSpecification();
                monitoring.Enabled = true;
                RunRequest.Monitoring = monitoring;    
            }
            RunRequest.KeyName = keyName;
            // The list holds security group ids, not names; ProcessFulfilmentHook passes a
            // single-element list.
            RunRequest.SecurityGroupId = securityGroups;

            RunInstancesResponse response = ec2.RunInstances(RunRequest);
            // The full response is traced before the id is read, so it is logged even if reading
            // the id throws.
            hp.writeTrace("Create VM Response", response.ToXML());
            instanceId = response.RunInstancesResult.Reservation.RunningInstance[0].InstanceId;

            //Tag the ServerName with a name value.

            List<String> instanceList = new List<String>();
            instanceList.Add(instanceId);

            // Naming is a second call made after launch. If this call throws, the launched
            // instance keeps running without a Name tag and the exception reaches the caller
            // instead of the id.
            CreateTagsRequest tagRequest = new CreateTagsRequest();
            tagRequest.Tag.Add(new Tag { Key = "Name", Value = instanceName });
            tagRequest.ResourceId = instanceList;
            ec2.CreateTags(tagRequest);

            return instanceId;
        }

        /// <summary>
        /// Reboot, Stop, Start and Terminate all follow the same pattern: a request naming a single
        /// instance id. They return the request id from the response metadata rather than any
        /// instance state.
        /// </summary>
        public string RebootInstance(string instanceId)
        {
            AmazonEC2 ec2 = CreateClient();
            RebootInstancesRequest RebootRequest = new RebootInstancesRequest();
            RebootRequest.InstanceId.Add(instanceId);
            RebootInstancesResponse RebootResponse = ec2.RebootInstances(RebootRequest);
            return RebootResponse.ResponseMetadata.RequestId;
        }

        public string StopInstance(string instanceId)
        {
            AmazonEC2 ec2 = CreateClient();
            StopInstancesRequest StopRequest = new StopInstancesRequest();
            StopRequest.InstanceId.Add(instanceId);
            StopInstancesResponse StopResponse = ec2.StopInstances(StopRequest);
            return StopResponse.ResponseMetadata.RequestId;
        }

        public string StartInstance(string instanceId)
        {
            AmazonEC2 ec2 = CreateClient();
            StartInstancesRequest StartRequest = new StartInstancesRequest();
            StartRequest.InstanceId.Add(instanceId);
            StartInstancesResponse StartResponse = ec2.StartInstances(StartRequest);
            return StartResponse.ResponseMetadata.RequestId;
        }

        public string TerminateInstance(string instanceId)
        {
            AmazonEC2 ec2 = CreateClient();
            TerminateInstancesRequest TerminateRequest = new TerminateInstancesRequest();
            TerminateRequest.InstanceId.Add(instanceId);
            TerminateInstancesResponse TerminateResponse = ec2.TerminateInstances(TerminateRequest);
            return TerminateResponse.ResponseMetadata.RequestId;
        }

        /// <summary>
        /// Only instances whose state code is one of the five listed values are returned. The whole
        /// response, across all reservations, is converted to XML.
        /// </summary>
        public XmlDocument ListInstances()
        {
            XmlDocument responseXml = new XmlDocument();
            AmazonEC2 ec2 = CreateClient();
            var describeFilter = new List<Filter> { new Filter { Name = "instance-state-code", Value = new List<string> { "0", "16", "32", "64", "80" } } };

            DescribeInstancesRequest DescribeRequest = new DescribeInstancesRequest();
            DescribeRequest.Filter = describeFilter;
            DescribeInstancesResponse DescribeResponse = ec2.DescribeInstances(DescribeRequest);
            responseXml.LoadXml(DescribeResponse.ToXML());
            return responseXml;
        }

        /// <summary>
        /// Filters on one instance id. ProcessFulfilmentHook reads the state, DNS name and IP of
        /// the first reservation's first instance from the returned XML.
        /// </summary>
        public XmlDocument GetInstance(string instanceId)
        {
            XmlDocument responseXml = new XmlDocument();
            AmazonEC2 ec2 = CreateClient();
            var describeFilter = new List<Filter> { new Filter { Name = "instance-id", Value = new List<string> { instanceId } } };
            DescribeInstancesRequest DescribeRequest = new DescribeInstancesRequest();
            DescribeRequest.Filter = describeFilter;
            DescribeInstancesResponse DescribeResponse = ec2.DescribeInstances(DescribeRequest);
            responseXml.LoadXml(DescribeResponse.ToXML());
            return responseXml;
        }

        /// <summary>
        /// Snapshots a single volume: the EBS volume of the first block device mapping of the first
        /// instance in the first reservation. Further volumes are not included, and an instance
        /// with no mappings makes the index throw.
        /// </summary>
        public string CreateSnapshot(string instanceId, string snapshotDescription)
        {
            AmazonEC2 ec2 = CreateClient();
            var diskFilter = new List<Filter> { new Filter { Name = "instance-id", Value = new List<string> { instanceId } } };
            DescribeInstancesRequest DiskRequest = new DescribeInstancesRequest();
            DiskRequest.Filter = diskFilter;
            DescribeInstancesResponse DiskResponse = ec2.DescribeInstances(DiskRequest);
            String volumeId = DiskResponse.DescribeInstancesResult.Reservation[0].RunningInstance[0].BlockDeviceMapping[0].Ebs.VolumeId;


            CreateSnapshotRequest SnapshotRequest = new CreateSnapshotRequest();
            SnapshotRequest.VolumeId = volumeId;
            SnapshotRequest.Description = snapshotDescription;
            CreateSnapshotResponse SnapshotResponse = ec2.CreateSnapshot(SnapshotRequest);
            // The returned id comes from the create response; the describe call that follows
            // filters on this id.
            String snapshotId = SnapshotResponse.CreateSnapshotResult.Snapshot.SnapshotId;

            DescribeSnapshotsRequest SnapshotDescribeRequest = new DescribeSnapshotsRequest();
            var snapshotFilter = new List<Filter> { new Filter { Name = "snapshot-id", Value = new List<string> { snapshotId } } };
            SnapshotDescribeRequest.Filter = snapshotFilter;
            ec2.DescribeSnapshots(SnapshotDescribeRequest);

            return snapshotId;
        }

        /// <summary>
        /// No filter is set, so every key pair visible to the credentials at the configured
        /// endpoint is listed.
        /// </summary>
        public XmlDocument ListSecurityKeys()
        {
            XmlDocument responseXml = new XmlDocument();
            AmazonEC2 ec2 = CreateClient();

            DescribeKeyPairsRequest describeKeyRequest = new DescribeKeyPairsRequest();
            
            DescribeKeyPairsResponse describeKeyResponse = ec2.DescribeKeyPairs(describeKeyRequest);
            responseXml.LoadXml(describeKeyResponse.ToXML());
            return responseXml;
        }

        /// <summary>
        /// No filter is set, so every security group visible to the credentials at the configured
        /// endpoint is listed.
        /// </summary>
        public XmlDocument ListSecurityGroups()
        {
            XmlDocument responseXml = new XmlDocument();
            AmazonEC2 ec2 = CreateClient();

            DescribeSecurityGroupsRequest describeSecurityGroupRequest = new DescribeSecurityGroupsRequest();

            DescribeSecurityGroupsResponse describeSecurityGroupResponse = ec2.DescribeSecurityGroups(describeSecurityGroupRequest);
            responseXml.LoadXml(describeSecurityGroupResponse.ToXML());
            return responseXml;
        }

        public XmlDocument ListImages()
        {
            XmlDocument responseXml = new XmlDocument();

            List<string> listImageOwners = new List<string> { };

            // The owner filter is a '|'-separated list with empty pieces dropped: "self||amazon|"
            // gives the owners "self" and "amazon". If the field was never set on this thread it
            // is null, and Split throws.
            string[] parameters = Globals.imageOwnerFilter.Split('|');

            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].Length > 0)
                {
                    listImageOwners.Add(parameters[i]);
                }
            }

            AmazonEC2 ec2 = CreateClient();
            DescribeImagesRequest describeImagesRequest = new DescribeImagesRequest();
            // Images are requested for the collected owners; a filter string made only of
            // separators leaves this list empty.
            describeImagesRequest.Owner = listImageOwners;

            DescribeImagesResponse describeImagesResponse = ec2.DescribeImages(describeImagesRequest);
            
            responseXml.LoadXml(describeImagesResponse.ToXML());

            return responseXml;
        }
    }
}
