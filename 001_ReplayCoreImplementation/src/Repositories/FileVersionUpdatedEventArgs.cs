/*
 * Plain event payload pairing an unsigned 64-bit number with a file version specification, both
 * freely settable.
 */
namespace Replay.Core.Implementation.Repositories
{
    using System;

    using FileAbstraction.DataContracts;

    public class FileVersionUpdatedEventArgs : EventArgs
    {
        public ulong Number { get; set; }
        public FileVersionSpecification FileVersionSpecification { get; set; }
    }
}
