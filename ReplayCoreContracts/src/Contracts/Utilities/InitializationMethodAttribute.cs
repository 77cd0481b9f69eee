using System;

namespace Replay.Core.Contracts.Utilities
{
    /// <summary>
    /// Marks the public method that the dependency injector calls once every external dependency is set.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class InitializationMethodAttribute : Attribute
    {
    }
}
