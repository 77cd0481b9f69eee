using System.Collections.Generic;
using System.Reflection;

namespace Replay.Core.Contracts.Utilities
{
    /// <summary>
    /// What the dependency injector found on a type: the properties to set and the method to call afterwards.
    /// </summary>
    public class DependencyStructureInfo
    {
        public IEnumerable<PropertyInfo> DependencyProperties { get; set; }

        public MethodInfo InitializationMethod { get; set; }
    }
}
