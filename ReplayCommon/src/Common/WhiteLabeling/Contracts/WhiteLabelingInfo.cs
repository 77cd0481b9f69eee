/*
 * Holds the names the product shows (the members of IWhiteLabelingInformation) together with its
 * Windows and Linux service, package, utility and repository names and two web addresses. It is a
 * data contract, so the whole set can be stored and read back as one setting.
 */
using System.Runtime.Serialization;

namespace Replay.Common.WhiteLabeling.Contracts
{
    /// <summary>
    /// The names under which the product shows itself.
    /// </summary>
    [DataContract]
    public class WhiteLabelingInfo : IWhiteLabelingInformation
    {
        [DataMember]
        public string ProductName { get; set; }

        [DataMember]
        public string ShortProductName { get; set; }

        [DataMember]
        public string CompanyName { get; set; }

        [DataMember]
        public string ShortCompanyName { get; set; }

        [DataMember]
        public string CoreProductName { get; set; }

        [DataMember]
        public string AgentProductName { get; set; }

        [DataMember]
        public string AgentProductNamePlural { get; set; }

        /// <summary>
        /// This member and the ones below it are not part of IWhiteLabelingInformation, so code
        /// that holds only the interface cannot read them.
        /// </summary>
        [DataMember]
        public string AgentServiceName { get; set; }

        [DataMember]
        public string AgentServiceNameLinux { get; set; }

        [DataMember]
        public string AgentPackageNameLinux { get; set; }

        [DataMember]
        public string MonoPackageNameLinux { get; set; }

        [DataMember]
        public string ConfigurationUtilityNameLinux { get; set; }

        [DataMember]
        public string SoftwareRepositoryNameLinux { get; set; }

        [DataMember]
        public string BucketWebAddress { get; set; }

        [DataMember]
        public string LinuxBucketWebAddress { get; set; }
    }
}
