using System;
using System.Globalization;
using System.Linq;

namespace Replay.Core.Implementation.HyperV
{
    /// <summary>
    /// The address of a Hyper-V virtual machine as its agent descriptor keeps it: the host agent's address (scheme, owner
    /// node, port) with the machine's id as the path, e.g. https://node1.domain:8006/6a9f...-...
    /// </summary>
    public static class HyperVVMLocation
    {
        public static string CreateLocation(string scheme, string host, int port, string machineId)
        {
            if (string.IsNullOrEmpty(host))
            {
                throw new ArgumentException("The host of a Hyper-V virtual machine location is empty.", "host");
            }

            if (string.IsNullOrEmpty(machineId))
            {
                throw new ArgumentException("The id of a Hyper-V virtual machine location is empty.", "machineId");
            }

            return new UriBuilder(scheme, host, port, "/" + machineId).Uri.ToString();
        }

        /// <summary>The machine id: the last segment of the path of <paramref name="location"/>.</summary>
        public static string GetMachineIdFromLocation(Uri location)
        {
            if (location == null)
            {
                throw new ArgumentNullException("location");
            }

            string machineId = location.Segments.Select(segment => segment.Trim('/')).LastOrDefault(segment => segment.Length > 0);
            if (machineId == null)
            {
                throw new FormatException(string.Format(CultureInfo.InvariantCulture, "'{0}' holds no virtual machine id.", location));
            }

            return Uri.UnescapeDataString(machineId);
        }
    }
}
