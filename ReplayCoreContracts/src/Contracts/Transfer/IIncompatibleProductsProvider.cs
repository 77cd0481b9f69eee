/*
 * Supplies the products known to be incompatible, returned in one call as an
 * IncompatibleProductCollection.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Transfer
{
    public interface IIncompatibleProductsProvider
    {
        Replay.Common.Contracts.Transfer.IncompatibleProductCollection GetKnownIncompatibleProducts();
    }
}
