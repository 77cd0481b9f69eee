using System;

namespace Replay.ServiceHost.Contracts.Configuration
{
    /// <summary>
    /// Names a service whose configuration must be restored before that of the service carrying this attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RestoreAfterAttribute : Attribute
    {
        public RestoreAfterAttribute(Type service)
        {
            Service = service;
        }

        public Type Service { get; private set; }
    }
}
