/*
 * Holds a serializable pair: the display name and the code of a Rackspace region.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud.Rackspace
{
    [Serializable]
    [DataContract(Name = "rackspaceRegion", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RackspaceRegion
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "code")]
        public string Code { get; set; }
        
        public RackspaceRegion()
        {
        }
        
        /// <summary>
        /// Sets both values with no checks, so null or empty strings are kept as given; the
        /// parameterless constructor supports object initializers.
        /// </summary>
        public RackspaceRegion(string name, string code)
        {
            Name = name;
            Code = code;
        }
    }
}
