using System;
using System.Net;
using System.ServiceModel;

using Replay.Logging;

namespace Replay.Core.Implementation.CloudCommunication.Helpers
{
    /// <summary>
    /// Logs a failure of a call to the vendor cloud: an unreachable cloud is expected now and then
    /// and is logged as a warning, anything else as an error with the exception.
    /// </summary>
    public static class ExceptionHandling
    {
        public static void LogException(ILogger logger, Exception exception, string action)
        {
            if (logger == null || exception == null)
            {
                return;
            }

            if (exception is EndpointNotFoundException || exception is CommunicationException || exception is TimeoutException || exception is WebException)
            {
                logger.Warn("Failed to {0}: the cloud could not be reached ({1}).", action, exception.Message);
                return;
            }

            logger.ErrorException(exception, "Failed to {0}.", action);
        }
    }
}
