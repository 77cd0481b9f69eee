using System;
using System.Runtime.Serialization;

namespace MailboxRestore.Contracts.Common
{
    /// <summary>
    /// One Exchange library that the mailbox restore needs to read a database of an Exchange version: where
    /// it is (or would be), the version found there and the lowest version that works.
    /// </summary>
    [DataContract(Name = "RequiredDll", Namespace = "http://schemas.datacontract.org/2004/07/MailboxRestore.Contracts.Common")]
    public class RequiredDll
    {
        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public EdbFileVersion ExchangeVersion { get; set; }

        [DataMember]
        public string CurrentFilePath { get; set; }

        [DataMember]
        public Version CurrentVersion { get; set; }

        [DataMember]
        public Version MinRequiredVersion { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the mailbox restore also works without this library.
        /// </summary>
        [DataMember]
        public bool IsOptional { get; set; }

        /// <summary>
        /// Gets a value indicating whether the library is found and its version is not below the required one.
        /// </summary>
        public bool IsPresentAndCompatible
        {
            get
            {
                return CurrentVersion != null && (MinRequiredVersion == null || CurrentVersion >= MinRequiredVersion);
            }
        }
    }
}
