namespace Replay.Core.Implementation.Licensing
{
    using System;

    using GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts;

    using Replay.Core.Contracts.Licensing;

    /// <summary>
    /// The core status converter.
    /// </summary>
    public static class CoreStatusConverter
    {
        /// <summary>
        /// The to core contract.
        /// </summary>
        /// <param name="coreStatusEnum">
        /// The core status enum.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public static string ToCoreContract(this CoreStatusEnum coreStatusEnum)
        {
            // The mapping goes by numeric value, not by name. Any number that CoreStatus does not
            // define becomes Undefined instead of a raw number string.
            var isDefined = Enum.IsDefined(typeof(CoreStatus), (int)coreStatusEnum);
            return isDefined ? ((CoreStatus)coreStatusEnum).ToString() : CoreStatus.Undefined.ToString();
        }

        /// <summary>
        /// The parse safe.
        /// </summary>
        /// <param name="coreStatus">
        /// The core status.
        /// </param>
        /// <returns>
        /// The <see cref="CoreStatus"/>.
        /// </returns>
        public static CoreStatus ParseSafe(string coreStatus)
        {
            CoreStatus result;
            // The match ignores case, and null, empty or unknown names give Undefined.
            // Enum.TryParse also accepts numeric strings, even ones CoreStatus does not define.
            return Enum.TryParse(coreStatus, true, out result) ? result : CoreStatus.Undefined;
        }
    }
}
