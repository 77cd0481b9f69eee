/*
 * Event data with one settable repository id; unlike the request types, it carries no
 * serialization attributes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    public class DeleteRepositoryStartedEventArgs : EventArgs
    {
        public Guid RepositoryId { get; set; }
    }
}
