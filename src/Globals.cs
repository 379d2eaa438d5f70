using System;

namespace AcceleratorAWSAdapter
{
    /// <summary>
    /// Settings of the request that the thread serves: concurrent requests keep their own.
    /// </summary>
    public class Globals
    {
        [ThreadStatic] public static String awsEndpoint;
        [ThreadStatic] public static String awsAccessKey;
        [ThreadStatic] public static String awsSecretKey;
        [ThreadStatic] public static String imageOwnerFilter;
        [ThreadStatic] public static String useStaticImageList;
    }
}
