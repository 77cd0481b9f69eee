/*
 * Finds the largest TotalCapacity among a file version and all of its ancestors by following
 * ParentVersion links; a null version gives 0.
 */
using System;
using System.Linq;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.Repositories.FileAbstraction
{
    public static class FileVersionExtensions
    {
        public static ulong GetMaxTotalCapacity(this IFileVersion fileVersion)
        {
            var result = 0UL;
            for (var current = fileVersion; current != null; current = current.ParentVersion)
            {
                result = Math.Max(result, current.TotalCapacity);
            }

            return result;
        }
    }
}
