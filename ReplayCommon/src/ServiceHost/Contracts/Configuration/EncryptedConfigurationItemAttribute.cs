using System;

namespace Replay.ServiceHost.Contracts.Configuration
{
    /// <summary>
    /// Marks a property of a configuration whose value is kept encrypted.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class EncryptedConfigurationItemAttribute : Attribute
    {
    }
}
