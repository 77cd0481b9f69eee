/*
 * Returns the current states of the constraints whose kinds are passed in, as one collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Limitation
{
    public interface ILimitedValuesHelper
    {
        ConstraintStateCollection GetConstraintStates(ConstraintTypeDefinition[] usedConstraints);
    }
}
