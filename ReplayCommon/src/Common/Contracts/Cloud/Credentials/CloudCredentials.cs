using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud.Credentials
{
    [Serializable]
    [KnownType(typeof(WindowsAzureCredentials))]
    [KnownType(typeof(AmazonCredentials))]
    [DataContract(Name = "cloudCredentials", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CloudCredentials
    {
        /// <summary>
        /// Blanks the secrets, so the credentials can be handed out.
        /// </summary>
        public virtual void ClearAccountSensitiveInformation()
        {
        }
        
        /// <summary>
        /// Takes back the secrets that were blanked on the way out from the stored credentials.
        /// </summary>
        public virtual void RestoreAccountSensitiveInformation(CloudCredentials storedCredentials)
        {
        }
    }
}
