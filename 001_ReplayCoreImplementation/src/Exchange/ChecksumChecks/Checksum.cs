namespace Replay.Core.Implementation.Exchange.ChecksumChecks
{
    using System.CodeDom.Compiler;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Holds the checksum result for Exchange 2003.
    /// </summary>
    [GeneratedCode("Manually", "N/A")]
    public struct ChecksumVerificationResultExchange2003
    {
        /// <summary>
        /// Gets or sets a value indicating whether this instance is valid.
        /// </summary>
        /// <value><c>true</c> if this instance is valid; otherwise, <c>false</c>.</value>
        public bool IsValid { get; set; }

        /// <summary>
        /// Gets or sets the CRC checksum.
        /// </summary>
        /// <value>The CRC checksum.</value>
        public uint CrcChecksum { get; set; }

        /// <summary>
        /// Gets or sets the ECC checksum.
        /// </summary>
        /// <value>The ECC checksum.</value>
        public uint EccChecksum { get; set; }
    }

    /// <summary>
    /// Holds the checksum result for Exchange 2007.
    /// </summary>
    [GeneratedCode("Manually", "N/A")]
    public struct ChecksumVerificationResultExchange2007
    {
        /// <summary>
        /// Gets or sets a value indicating whether this instance is valid.
        /// </summary>
        /// <value><c>true</c> if this instance is valid; otherwise, <c>false</c>.</value>
        public bool IsValid { get; set; }

        /// <summary>
        /// Gets or sets the CRC checksum.
        /// </summary>
        /// <value>The CRC checksum.</value>
        public uint CrcChecksum { get; set; }

        /// <summary>
        /// Gets or sets the ECC checksum.
        /// </summary>
        /// <value>The ECC checksum.</value>
        public uint EccChecksum { get; set; }
    }

    /// <summary>
    /// Holds the checksum result for Exchange 2010.
    /// </summary>
    [GeneratedCode("Manually", "N/A")]
    public struct ChecksumVerificationResultExchange2010
    {
        /// <summary>
        /// Gets or sets the first checksum.
        /// </summary>
        /// <value>The first checksum.</value>
        public ChecksumExchange2010 FirstChecksum { get; set; }

        /// <summary>
        /// Gets or sets the second checksum.
        /// </summary>
        /// <value>The second checksum.</value>
        public ChecksumExchange2010 SecondChecksum { get; set; }

        /// <summary>
        /// Gets or sets the third checksum.
        /// </summary>
        /// <value>The third checksum.</value>
        public ChecksumExchange2010 ThirdChecksum { get; set; }

        /// <summary>
        /// Gets or sets the fourth checksum.
        /// </summary>
        /// <value>The fourth checksum.</value>
        public ChecksumExchange2010 FourthChecksum { get; set; }
    }

    /// <summary>
    /// The colleciton of the checksums for Exchange 2010.
    /// </summary>
    [GeneratedCode("Manually", "N/A")]
    public struct ChecksumExchange2010
    {
        /// <summary>
        /// Gets or sets a value indicating whether this instance is valid.
        /// </summary>
        /// <value><c>true</c> if this instance is valid; otherwise, <c>false</c>.</value>
        public bool IsValid { get; set; }

        /// <summary>
        /// Gets or sets the CRC checksum.
        /// </summary>
        /// <value>The CRC checksum.</value>
        public ulong CrcChecksum { get; set; }
    }

    /// <summary>
    /// The checksum verification reuslt.
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "No, it should not")]
    public struct ChecksumVerificationResult
    {
        /// <summary>
        /// Gets or sets the checksum's related exchange version.
        /// </summary>
        /// <value>The exchange server version.</value>
        public Common.Contracts.Metadata.Exchange.ExchangeServerVersion EdbVersion { get; set; }

        /// <summary>
        /// Gets or sets the checksum verification.
        /// </summary>
        /// <value>The checksum verification.</value>
        public ChecksumVerification ChecksumVerification { get; set; }

        /// <summary>
        /// Gets or sets the one-based page number for the checksum.
        /// </summary>
        /// <value>The page number.</value>
        /// <remarks>
        /// The first page in a database is 1.
        /// </remarks>
        public uint PageNumber { get; set; }
    }
}
