/*
 * Identifies a repository by a core Guid plus a repository Guid and converts it to and from a
 * folder name. ToString writes "core" alone when the repository Guid is empty and
 * "core_repository" otherwise, and TryParse reads either form back. Equality and hashing use both
 * Guids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.O3E.Phantom.Contracts.Diagnostic;
using Replay.Common.O3E.Phantom.Contracts.DvmCompatibility;
using Replay.Common.O3E.Phantom.Contracts.Internal.LockingPolicy;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data.StorageLayerApiTypes;
using Replay.Common.O3E.Phantom.Contracts.Operations.O3E;
using Replay.Common.O3E.Phantom.Contracts.Storage;
using Replay.Common.O3E.Phantom.Implementation;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.Common.O3E.Phantom.Implementation.Internal.DvmCompatibility;
using Replay.Common.O3E.Phantom.Implementation.Internal.LockingPolicy;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Common.O3E.Phantom.Contracts
{
    public class O3ERepositoryId : IEquatable<O3ERepositoryId>
    {
        private const char Separator = '_';

        public O3ERepositoryId(Guid coreId, Guid repositoryId)
        {
            CoreId = coreId;
            RepositoryId = repositoryId;
        }

        public Guid CoreId { get; }

        /// <summary>Empty for repositories created before ids of repositories were kept.</summary>
        public Guid RepositoryId { get; }

        /// <summary>
        /// Same as the constructor and likewise unchecked, so Guid.Empty is accepted for either
        /// part.
        /// </summary>
        public static O3ERepositoryId Build(Guid coreId, Guid repositoryId)
        {
            return new O3ERepositoryId(coreId, repositoryId);
        }

        /// <summary>Parses "core" or "core_repository", the name of a repository's folder.</summary>
        public static bool TryParse(string value, out O3ERepositoryId result)
        {
            result = null;
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            var parts = value.Split(Separator);
            // repositoryId starts as Guid.Empty, so a one-part name parses to the same value that
            // ToString prints in short form.
            Guid coreId, repositoryId = Guid.Empty;
            // Rejects more than two parts ("a_b_c") and an unparsable core; a trailing '_' leaves
            // an empty second part, which Guid.TryParse rejects, so "core_" fails.
            if (parts.Length > 2 || !Guid.TryParse(parts[0], out coreId) || (parts.Length == 2 && !Guid.TryParse(parts[1], out repositoryId)))
            {
                return false;
            }

            result = new O3ERepositoryId(coreId, repositoryId);
            return true;
        }

        public bool Equals(O3ERepositoryId other)
        {
            // Compares both Guids; a null other is unequal, and != here is a reference test since
            // the class defines no operators.
            return other != null && other.CoreId == CoreId && other.RepositoryId == RepositoryId;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as O3ERepositoryId);
        }

        public override int GetHashCode()
        {
            // XOR is symmetric, so swapping the two Guids gives the same hash, and equal Guids
            // give 0; Equals still tells such ids apart.
            return CoreId.GetHashCode() ^ RepositoryId.GetHashCode();
        }

        public override string ToString()
        {
            // Guids print in their default hyphenated form, which contains no '_', so the
            // separator splits cleanly in TryParse.
            return RepositoryId == Guid.Empty
                ? CoreId.ToString()
                : string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1}{2}", CoreId, Separator, RepositoryId);
        }
    }
}
