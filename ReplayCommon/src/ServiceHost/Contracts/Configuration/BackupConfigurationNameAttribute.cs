using System;

namespace Replay.ServiceHost.Contracts.Configuration
{
    /// <summary>
    /// Backs up the configuration of the service carrying this attribute under the name of another
    /// service type, so that either of the two can restore it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BackupConfigurationNameAttribute : Attribute
    {
        public BackupConfigurationNameAttribute(Type serviceType)
        {
            ServiceType = serviceType;
        }

        public Type ServiceType { get; private set; }
    }
}
