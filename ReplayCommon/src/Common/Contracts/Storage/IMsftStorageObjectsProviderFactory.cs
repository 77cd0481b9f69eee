/*
 * Gives the IMsftStorageObjectsProvider to use; this interface does not fix whether each call
 * returns a new one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Storage
{
    public interface IMsftStorageObjectsProviderFactory
    {
        IMsftStorageObjectsProvider GetMsftStorageObjectsProvider();
    }
}
