/*
 * Turns exceptions into a headline (Message) and an optional Detail. A known job error gives its
 * short and detailed texts. A VDS error with a code the beautifier has no entry for gets the
 * localized VDS headline, with the exception's own message as detail. A VSS error expands its
 * inner exception, but a VSS snapshot timeout does not. An offline agent gets a localized headline
 * with the inner message.
 */
using System;
using Microsoft.Storage.Vds;
using Replay.Agent.Contracts.ShadowCopy;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.Diagnostics;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    public class ExceptionBeautifierTests
    {
        [Fact]
        public void KnownJobErrorShowsShortMessageAsHeadlineAndDetailedMessageAsDetail()
        {
            // PrettyPrintExceptionTree takes the whole exception tree, whereas
            // PrettyPrintException handles the single exception passed in.
            var text = new ExceptionBeautifier().PrettyPrintExceptionTree(new KnownJobErrorException("Short", "Detailed"));

            Assert.Equal("Short", text.Message);
            Assert.Equal("Detailed", text.Detail);
        }

        [Fact]
        public void VdsErrorWithUnlistedCodeFallsBackToExceptionMessage()
        {
            // The code 1u is the value this test treats as unlisted. The detail falls back to the
            // exception's message, "vds failed".
            var text = new ExceptionBeautifier().PrettyPrintException(new VdsException("vds failed", 1u));

            Assert.Equal(DiagnosticsLocalization.VdsError, text.Message);
            Assert.Equal("vds failed", text.Detail);
        }

        [Fact]
        public void VssErrorExpandsItsInnerExceptionButVssTimeoutDoesNot()
        {
            var beautifier = new ExceptionBeautifier();
            var inner = new InvalidOperationException("writer failed");

            var vss = beautifier.PrettyPrintExceptionTree(new VssException("vss", inner));
            // The timeout is given the same inner exception, so only its type can explain the
            // different detail.
            var timeout = beautifier.PrettyPrintExceptionTree(new VssTimeoutTakingSnapshotException("timeout", inner));

            Assert.Equal(DiagnosticsLocalization.VssError, vss.Message);
            Assert.Contains("writer failed", vss.Detail);
            Assert.Equal(DiagnosticsLocalization.VssError, timeout.Message);
            // The timeout's Detail may be null, and "?? string.Empty" keeps DoesNotContain from
            // receiving null.
            Assert.DoesNotContain("writer failed", timeout.Detail ?? string.Empty);
        }

        [Fact]
        public void OfflineAgentShowsTheLocalizedHeadlineAndTheInnerMessage()
        {
            var text = new ExceptionBeautifier().PrettyPrintException(
                new AgentIsOfflineException("outer", new InvalidOperationException("no route")));

            Assert.Equal("The agent is offline.", text.Message);
            Assert.Equal("no route", text.Detail);
        }
    }
}
