using System;

namespace AcceleratorAWSAdapter
{
    /// <summary>
    /// Process-wide settings; concurrent requests for different clients overwrite each other's
    /// values.
    /// </summary>
    public class Globals
    {
        public static String awsEndpoint;
        public static String awsAccessKey;
        public static String awsSecretKey;
        public static String imageOwnerFilter;
        public static String useStaticImageList;
    }
}
