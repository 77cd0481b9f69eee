/*
 * Exercises ReplicatedKeyNamesValidator.HasKeyNameRepeatingHostName, which takes a current key
 * name and a candidate name. In these cases it answers true when the candidate extends the current
 * name by repeating its trailing " from ..." part. It answers false when the candidate adds a new
 * source, when the current name has no such part, or when the candidate starts from a different
 * base name.
 */
using Replay.Core.Implementation.Encryption;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    public class ReplicatedKeyNamesValidatorTests
    {
        [Fact]
        public void NameThatRepeatsItsLastSourceIsFound()
        {
            var validator = new ReplicatedKeyNamesValidator();

            Assert.True(validator.HasKeyNameRepeatingHostName("Key from CoreA", "Key from CoreA from CoreA"));
        }

        [Fact]
        public void NameThatRepeatsAWholeChainOfSourcesIsFound()
        {
            var validator = new ReplicatedKeyNamesValidator();

            // The repeated unit here is the whole two-source chain " from CoreA from CoreB", not a
            // single source.
            Assert.True(validator.HasKeyNameRepeatingHostName("Key from CoreA from CoreB", "Key from CoreA from CoreB from CoreA from CoreB"));
        }

        [Fact]
        public void NameThatAddsANewSourceIsNotARepetition()
        {
            var validator = new ReplicatedKeyNamesValidator();

            Assert.False(validator.HasKeyNameRepeatingHostName("Key from CoreA", "Key from CoreA from CoreB"));
        }

        [Fact]
        public void NameWithoutASourceOrNotExtendingTheCurrentOneIsNotChecked()
        {
            var validator = new ReplicatedKeyNamesValidator();

            // The first current name carries no " from" part, so even a doubled suffix in the
            // candidate is not reported; in the second call the candidate begins with a different
            // base name.
            Assert.False(validator.HasKeyNameRepeatingHostName("Key", "Key from CoreA from CoreA"));
            Assert.False(validator.HasKeyNameRepeatingHostName("Key from CoreA", "Other from CoreA from CoreA"));
        }
    }
}
