/*
 * Attribute placed on job classes to declare their type at construction, with optional
 * cancelability, progress unit name and kind.
 */
using System;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.BackgroundJobs
{
    /// <summary>
    /// Derived job classes inherit this attribute from a base class, and each class may carry only
    /// one.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class, Inherited = true, AllowMultiple = false )]
    public sealed class BackgroundJobStaticInfoAttribute : Attribute
    {
        public BackgroundJobStaticInfoAttribute( BackgroundJobType jobType )
        {
            JobType = jobType;
        }

        public BackgroundJobType JobType { get; private set; }

        public bool IsCancelable { get; set; }

        public string JobProgressUnitName { get; set; }

        public BackgroundJobKind JobKind { get; set; }
    }
}
