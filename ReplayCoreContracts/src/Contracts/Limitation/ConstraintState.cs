/*
 * Pairs a constraint's name with its current state, both plain strings, as one entry of what
 * ILimitedValuesHelper returns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Limitation
{
    [DataContract(Name = "constraintState", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ConstraintState
    {
        [DataMember(Name = "constraintName")]
        public string ConstraintName { get; set; }

        [DataMember(Name = "currentState")]
        public string CurrentState { get; set; }
    }
}
