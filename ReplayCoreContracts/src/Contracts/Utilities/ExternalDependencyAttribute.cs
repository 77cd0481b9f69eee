using System;

namespace Replay.Core.Contracts.Utilities
{
    /// <summary>
    /// Marks a public property that the dependency injector sets from the container after the object is created.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class ExternalDependencyAttribute : Attribute
    {
    }
}
