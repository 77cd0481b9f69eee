/*
 * Carries the credentials of an Azure storage account. The account key is the only secret:
 * ClearAccountSensitiveInformation nulls the key before the object is handed out.
 * RestoreAccountSensitiveInformation later fills the key back in from the stored copy. Equality
 * and hashing ignore both the key and the protocol.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud.Credentials
{
    [Serializable]
    [DataContract(Name = "windowsAzureCredentials", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class WindowsAzureCredentials : CloudCredentials
    {
        [DataMember(Name = "accountName")]
        public string AccountName { get; set; }

        [DataMember(Name = "accountKey")]
        public string AccountKey { get; set; }

        [DataMember(Name = "protocol")]
        public string Protocol { get; set; }

        [DataMember(Name = "endpointSuffix")]
        public string EndpointSuffix { get; set; }
        
        public override void ClearAccountSensitiveInformation()
        {
            AccountKey = null;
        }
        
        public override void RestoreAccountSensitiveInformation(CloudCredentials storedCredentials)
        {
            var stored = storedCredentials as WindowsAzureCredentials;
            // A non-empty key from the caller is kept even if it differs from the stored one. Only
            // a null or empty key is filled. Nothing changes when the stored credentials are null
            // or of another type.
            if (stored != null && string.IsNullOrEmpty(AccountKey))
            {
                AccountKey = stored.AccountKey;
            }
        }
        
        public override bool Equals(object obj)
        {
            var other = obj as WindowsAzureCredentials;
            // Equal when account name and endpoint suffix match ignoring case, so "Backup" and
            // "BACKUP" on the same suffix count as one account.
            return other != null
                   && string.Equals(AccountName, other.AccountName, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(EndpointSuffix, other.EndpointSuffix, StringComparison.OrdinalIgnoreCase);
        }
        
        public override int GetHashCode()
        {
            // Only the upper-cased name is hashed, so values that Equals treats as equal hash
            // alike; a null name hashes as the empty string.
            return (AccountName ?? string.Empty).ToUpperInvariant().GetHashCode();
        }
    }
}
