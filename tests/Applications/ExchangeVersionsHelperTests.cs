/*
 * Checks the round trip between a list of ExchangeServerVersion values and the
 * ExchangeServerVersions flags. Duplicates collapse into one flag, the list comes back oldest
 * first, and Unknown has no flag.
 */
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Implementation.Exchange;
using Xunit;

namespace Replay.Core.Tests.Applications
{
    public class ExchangeVersionsHelperTests
    {
        [Fact]
        public void VersionsSentToASlaveCoreComeBackOnceEachOldestFirst()
        {
            // Exchange2016 given twice still sets a single flag, and the reverse conversion puts
            // 2010 ahead of 2016.
            var flags = ExchangeVersionsHelper.ConvertCommonExchangeServerVersionToFlags(new[]
            {
                ExchangeServerVersion.Exchange2016, ExchangeServerVersion.Exchange2010, ExchangeServerVersion.Exchange2016
            });

            Assert.Equal(ExchangeServerVersions.Exchange2010 | ExchangeServerVersions.Exchange2016, flags);
            Assert.Equal(new[] { ExchangeServerVersion.Exchange2010, ExchangeServerVersion.Exchange2016 },
                ExchangeVersionsHelper.ConvertFlagsToCommonExchangeServerVersions(flags));
        }

        [Fact]
        public void UnknownVersionIsSkipped()
        {
            // Unknown maps to None, which converts back to an empty list.
            var flags = ExchangeVersionsHelper.ConvertCommonExchangeServerVersionToFlags(new[] { ExchangeServerVersion.Unknown });

            Assert.Equal(ExchangeServerVersions.None, flags);
            Assert.Empty(ExchangeVersionsHelper.ConvertFlagsToCommonExchangeServerVersions(flags));
        }
    }
}
