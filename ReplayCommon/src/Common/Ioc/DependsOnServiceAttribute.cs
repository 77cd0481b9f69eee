using System;

namespace Replay.Common.Ioc
{
    /// <summary>
    /// Names a service that must be started before the service that carries this attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class DependsOnServiceAttribute : Attribute
    {
        public DependsOnServiceAttribute(Type serviceType)
        {
            ServiceType = serviceType;
        }

        public Type ServiceType { get; private set; }
    }
}
