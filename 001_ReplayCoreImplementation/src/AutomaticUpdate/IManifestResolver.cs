/*
 * Looks up update information for a given current version. It returns the update manifest, and a
 * fixed-issues list that also depends on an international flag.
 */
using Replay.Core.Contracts.AutomaticUpdate;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Replay.Core.Implementation.AutomaticUpdate
{
    public interface IManifestResolver
    {
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "1#", Justification = "I need it")]
        UpdateManifest GetManifest(Version currentVersion);
        UpdateFixedIssues GetUpdateFixes(Version currentVersion, bool isInternational);
    }
}
