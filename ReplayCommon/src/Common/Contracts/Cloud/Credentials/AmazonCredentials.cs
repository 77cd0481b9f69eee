/*
 * Amazon credentials of access key, secret key and region, which can drop the secret before they
 * are shared and take it back from stored credentials when they return. Equality rests on the
 * access key only.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud.Credentials
{
    [Serializable]
    [DataContract(Name = "amazonCredentials", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AmazonCredentials : CloudCredentials
    {
        [DataMember(Name = "accessKey")]
        public string AccessKey { get; set; }

        [DataMember(Name = "secretKey")]
        public string SecretKey { get; set; }

        [DataMember(Name = "region")]
        public string Region { get; set; }
        
        /// <summary>
        /// Only the secret is cleared; the access key and region stay, so the credentials still
        /// compare equal to the stored ones.
        /// </summary>
        public override void ClearAccountSensitiveInformation()
        {
            SecretKey = null;
        }
        
        public override void RestoreAccountSensitiveInformation(CloudCredentials storedCredentials)
        {
            var stored = storedCredentials as AmazonCredentials;
            // Keeps a secret the caller supplied and copies the stored one only when this one is
            // null or empty; stored credentials of another type, or null, change nothing.
            if (stored != null && string.IsNullOrEmpty(SecretKey))
            {
                SecretKey = stored.SecretKey;
            }
        }
        
        public override bool Equals(object obj)
        {
            var other = obj as AmazonCredentials;
            // Compares access keys case-sensitively; two null keys count as equal, which matches
            // the hash, since a null key hashes as an empty string.
            return other != null && string.Equals(AccessKey, other.AccessKey, StringComparison.Ordinal);
        }
        
        public override int GetHashCode()
        {
            return (AccessKey ?? string.Empty).GetHashCode();
        }
    }
}
