using System;
using System.Globalization;
using System.Net;
using VimApi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// Creates web service clients that keep the session cookie and take note of the server certificate's thumbprint.
    /// </summary>
    public class VimServiceFactory : IVimServiceFactory
    {
        public VimService Create(string server, int port, TimeSpan timeout)
        {
            if (string.IsNullOrEmpty(server))
            {
                throw new ArgumentNullException(nameof(server));
            }

            return new ThumbprintCapturingVimService
            {
                Url = string.Format(CultureInfo.InvariantCulture, "https://{0}:{1}/sdk", server, port > 0 ? port : 443),
                CookieContainer = new CookieContainer(),
                Timeout = (int)Math.Min(int.MaxValue, Math.Max(1, timeout.TotalMilliseconds))
            };
        }
    }
}
