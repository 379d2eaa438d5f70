// Replacement for the old AWS SDK for .NET (NuGet id AWSSDK), which is not served here: only the
// members that src/ calls. Every call is handed on to the served AWSSDK.EC2 (extern alias V4),
// which signs it and sends it to ServiceURL.
extern alias V4;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Amazon.EC2;
using Amazon.EC2.Model;
using M = V4::Amazon.EC2.Model;

namespace Amazon
{
    public static class AWSClientFactory
    {
        public static AmazonEC2 CreateAmazonEC2Client(string accessKey, string secretKey, AmazonEC2Config config)
        {
            return new AmazonEC2Client(new V4::Amazon.EC2.AmazonEC2Client(accessKey, secretKey, new V4::Amazon.EC2.AmazonEC2Config { ServiceURL = config.ServiceURL }));
        }
    }
}

namespace Amazon.EC2
{
    public class AmazonEC2Config
    {
        public string ServiceURL { get; set; }
    }

    public interface AmazonEC2
    {
        RunInstancesResponse RunInstances(RunInstancesRequest request);
        /// <summary>
        /// Returns nothing in this stub, while the old SDK's CreateTags returns a
        /// CreateTagsResponse.
        /// </summary>
        void CreateTags(CreateTagsRequest request);
        RebootInstancesResponse RebootInstances(RebootInstancesRequest request);
        StopInstancesResponse StopInstances(StopInstancesRequest request);
        StartInstancesResponse StartInstances(StartInstancesRequest request);
        TerminateInstancesResponse TerminateInstances(TerminateInstancesRequest request);
        DescribeInstancesResponse DescribeInstances(DescribeInstancesRequest request);
        CreateSnapshotResponse CreateSnapshot(CreateSnapshotRequest request);
        DescribeSnapshotsResponse DescribeSnapshots(DescribeSnapshotsRequest request);
        DescribeKeyPairsResponse DescribeKeyPairs(DescribeKeyPairsRequest request);
        DescribeSecurityGroupsResponse DescribeSecurityGroups(DescribeSecurityGroupsRequest request);
        DescribeImagesResponse DescribeImages(DescribeImagesRequest request);
    }

    internal class AmazonEC2Client : AmazonEC2
    {
        private readonly V4::Amazon.EC2.AmazonEC2Client ec2;

        public AmazonEC2Client(V4::Amazon.EC2.AmazonEC2Client ec2)
        {
            this.ec2 = ec2;
        }

        public RunInstancesResponse RunInstances(RunInstancesRequest request)
        {
            var response = ec2.RunInstances(new M.RunInstancesRequest
            {
                InstanceType = request.InstanceType, ImageId = request.ImageId, MinCount = request.MinCount, MaxCount = request.MaxCount,
                KeyName = request.KeyName, SecurityGroupIds = request.SecurityGroupId,
                Monitoring = request.Monitoring?.Enabled
            });
            return new RunInstancesResponse { RunInstancesResult = new RunInstancesResult { Reservation = Map(response.Reservation) } };
        }

        public void CreateTags(CreateTagsRequest request)
        {
            ec2.CreateTags(new M.CreateTagsRequest(request.ResourceId, request.Tag.Select(t => new M.Tag(t.Key, t.Value)).ToList()));
        }

        public RebootInstancesResponse RebootInstances(RebootInstancesRequest request)
        {
            return new RebootInstancesResponse { ResponseMetadata = Map(ec2.RebootInstances(new M.RebootInstancesRequest(request.InstanceId)).ResponseMetadata) };
        }

        public StopInstancesResponse StopInstances(StopInstancesRequest request)
        {
            // Only the request id is kept. The old SDK's stop, start and terminate responses also
            // carry a result that lists each instance's state change.
            return new StopInstancesResponse { ResponseMetadata = Map(ec2.StopInstances(new M.StopInstancesRequest(request.InstanceId)).ResponseMetadata) };
        }

        public StartInstancesResponse StartInstances(StartInstancesRequest request)
        {
            return new StartInstancesResponse { ResponseMetadata = Map(ec2.StartInstances(new M.StartInstancesRequest(request.InstanceId)).ResponseMetadata) };
        }

        public TerminateInstancesResponse TerminateInstances(TerminateInstancesRequest request)
        {
            return new TerminateInstancesResponse { ResponseMetadata = Map(ec2.TerminateInstances(new M.TerminateInstancesRequest(request.InstanceId)).ResponseMetadata) };
        }

        public DescribeInstancesResponse DescribeInstances(DescribeInstancesRequest request)
        {
            var response = ec2.DescribeInstances(new M.DescribeInstancesRequest { Filters = Map(request.Filter) });
            return new DescribeInstancesResponse { DescribeInstancesResult = new DescribeInstancesResult { Reservation = List(response.Reservations).Select(Map).ToList() } };
        }

        public CreateSnapshotResponse CreateSnapshot(CreateSnapshotRequest request)
        {
            var response = ec2.CreateSnapshot(new M.CreateSnapshotRequest(request.VolumeId, request.Description));
            // Only SnapshotId is carried over. The old SDK's Snapshot also reports the volume,
            // status and description.
            return new CreateSnapshotResponse { CreateSnapshotResult = new CreateSnapshotResult { Snapshot = new Snapshot { SnapshotId = response.Snapshot.SnapshotId } } };
        }

        public DescribeSnapshotsResponse DescribeSnapshots(DescribeSnapshotsRequest request)
        {
            // The answer from AWSSDK.EC2 is dropped and an empty response is returned, so callers
            // see no snapshots. The old SDK's response carries them in a DescribeSnapshotsResult.
            ec2.DescribeSnapshots(new M.DescribeSnapshotsRequest { Filters = Map(request.Filter) });
            return new DescribeSnapshotsResponse();
        }

        public DescribeKeyPairsResponse DescribeKeyPairs(DescribeKeyPairsRequest request)
        {
            var response = ec2.DescribeKeyPairs(new M.DescribeKeyPairsRequest());
            return new DescribeKeyPairsResponse { DescribeKeyPairsResult = new DescribeKeyPairsResult { KeyPair = List(response.KeyPairs).Select(k => new KeyPair { KeyName = k.KeyName, KeyFingerprint = k.KeyFingerprint }).ToList() } };
        }

        public DescribeSecurityGroupsResponse DescribeSecurityGroups(DescribeSecurityGroupsRequest request)
        {
            var response = ec2.DescribeSecurityGroups(new M.DescribeSecurityGroupsRequest());
            return new DescribeSecurityGroupsResponse { DescribeSecurityGroupsResult = new DescribeSecurityGroupsResult { SecurityGroup = List(response.SecurityGroups).Select(g => new SecurityGroup { GroupId = g.GroupId, GroupName = g.GroupName }).ToList() } };
        }

        public DescribeImagesResponse DescribeImages(DescribeImagesRequest request)
        {
            var response = ec2.DescribeImages(new M.DescribeImagesRequest { Owners = request.Owner });
            return new DescribeImagesResponse { DescribeImagesResult = new DescribeImagesResult { Image = List(response.Images).Select(i => new Image { ImageId = i.ImageId, Name = i.Name }).ToList() } };
        }

        // AWSSDK.EC2 leaves a list that the answer does not hold as null.
        private static List<T> List<T>(List<T> list)
        {
            return list ?? new List<T>();
        }

        private static List<M.Filter> Map(List<Filter> filters)
        {
            return filters?.Select(f => new M.Filter(f.Name, f.Value)).ToList();
        }

        private static ResponseMetadata Map(global::Amazon.Runtime.ResponseMetadata metadata)
        {
            return new ResponseMetadata { RequestId = metadata.RequestId };
        }

        private static Reservation Map(M.Reservation reservation)
        {
            return new Reservation
            {
                RunningInstance = List(reservation.Instances).Select(i => new RunningInstance
                {
                    InstanceId = i.InstanceId, InstanceState = new InstanceState { Name = i.State.Name }, PublicDnsName = i.PublicDnsName ?? "", IpAddress = i.PublicIpAddress ?? "",
                    Tag = List(i.Tags).Select(t => new Tag { Key = t.Key, Value = t.Value }).ToList(),
                    BlockDeviceMapping = List(i.BlockDeviceMappings).Select(b => new BlockDeviceMapping { Ebs = new EbsBlockDevice { VolumeId = b.Ebs.VolumeId } }).ToList()
                }).ToList()
            };
        }
    }
}

namespace Amazon.EC2.Model
{
    public class RunInstancesRequest
    {
        public string InstanceType, ImageId, KeyName;
        public int MinCount, MaxCount;
        public MonitoringSpecification Monitoring;
        public List<string> SecurityGroupId;
    }

    public class MonitoringSpecification { public bool Enabled; }
    public class CreateTagsRequest { public List<Tag> Tag = new List<Tag>(); public List<string> ResourceId; }
    public class Tag { public string Key, Value; }

    public abstract class InstancesRequest { public List<string> InstanceId = new List<string>(); }
    public class RebootInstancesRequest : InstancesRequest { }
    public class StopInstancesRequest : InstancesRequest { }
    public class StartInstancesRequest : InstancesRequest { }
    public class TerminateInstancesRequest : InstancesRequest { }
    public class Filter { public string Name; public List<string> Value; }
    public class DescribeInstancesRequest { public List<Filter> Filter; }
    public class CreateSnapshotRequest { public string VolumeId, Description; }
    public class DescribeSnapshotsRequest { public List<Filter> Filter; }
    public class DescribeKeyPairsRequest { }
    public class DescribeSecurityGroupsRequest { }
    public class DescribeImagesRequest { public List<string> Owner; }

    public abstract class Response
    {
        public ResponseMetadata ResponseMetadata;

        /// <summary>
        /// The response as XML in no namespace, each list as repeated elements.
        /// </summary>
        public string ToXML()
        {
            StringWriter writer = new StringWriter();
            new XmlSerializer(GetType()).Serialize(writer, this, new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty }));
            return writer.ToString();
        }
    }
    public class ResponseMetadata { public string RequestId; }
    public class RebootInstancesResponse : Response { }
    public class StopInstancesResponse : Response { }
    public class StartInstancesResponse : Response { }
    public class TerminateInstancesResponse : Response { }
    public class DescribeSnapshotsResponse : Response { }
    public class RunInstancesResponse : Response { public RunInstancesResult RunInstancesResult; }
    public class RunInstancesResult { public Reservation Reservation; }
    public class DescribeInstancesResponse : Response { public DescribeInstancesResult DescribeInstancesResult; }
    public class DescribeInstancesResult { [XmlElement] public List<Reservation> Reservation; }
    public class Reservation { [XmlElement] public List<RunningInstance> RunningInstance; }
    public class RunningInstance
    {
        public string InstanceId;
        public InstanceState InstanceState;
        public string PublicDnsName, IpAddress;
        [XmlElement] public List<Tag> Tag;
        [XmlElement] public List<BlockDeviceMapping> BlockDeviceMapping;
    }
    public class InstanceState { public string Name; }
    public class BlockDeviceMapping { public EbsBlockDevice Ebs; }
    public class EbsBlockDevice { public string VolumeId; }
    public class CreateSnapshotResponse : Response { public CreateSnapshotResult CreateSnapshotResult; }
    public class CreateSnapshotResult { public Snapshot Snapshot; }
    public class Snapshot { public string SnapshotId; }
    public class DescribeKeyPairsResponse : Response { public DescribeKeyPairsResult DescribeKeyPairsResult; }
    public class DescribeKeyPairsResult { [XmlElement] public List<KeyPair> KeyPair; }
    public class KeyPair { public string KeyName, KeyFingerprint; }
    public class DescribeSecurityGroupsResponse : Response { public DescribeSecurityGroupsResult DescribeSecurityGroupsResult; }
    public class DescribeSecurityGroupsResult { [XmlElement] public List<SecurityGroup> SecurityGroup; }
    public class SecurityGroup { public string GroupId, GroupName; }
    public class DescribeImagesResponse : Response { public DescribeImagesResult DescribeImagesResult; }
    public class DescribeImagesResult { [XmlElement] public List<Image> Image; }
    public class Image { public string ImageId, Name; }
}
