/*
 * Extension methods that return the storage group name, the first segment, or the device name, the
 * last segment, from the default or encrypted path of an O3ERepositoryPath. If O3EPath.Split
 * yields G and D, the storage group is G and the device is D; a single segment gives the same
 * value for both. Each method goes through SafeDo. For a null input it retries with a new
 * O3ERepositoryPath, and any other failure is logged and rethrown.
 */
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Logging;
using System;
using System.Globalization;
using System.Linq;

namespace Replay.Core.Implementation.O3E.Phantom
{
    internal static class O3ERepositoryPathExtensions
    {
        public static string DefaultStorageGroupName(this O3ERepositoryPath path)
        {
            return SafeDo(inputPath => O3EPath.Split(inputPath.Default).First(), path);
        }

        public static string DefaultDeviceName(this O3ERepositoryPath path)
        {
            return SafeDo(inputPath => O3EPath.Split(inputPath.Default).Last(), path);
        }

        public static string EncryptedStorageGroupName(this O3ERepositoryPath path)
        {
            return SafeDo(inputPath => O3EPath.Split(inputPath.Encrypted).First(), path);
        }

        public static string EncryptedDeviceName(this O3ERepositoryPath path)
        {
            return SafeDo(inputPath => O3EPath.Split(inputPath.Encrypted).Last(), path);
        }

        /// <summary>
        /// A null input reaches the catch because the lambda dereferences it. The retry then runs
        /// on a default-constructed path, and an exception from that retry is not caught here. For
        /// a non-null input, such as a path that splits into no segments so that First or Last
        /// throws, both paths are logged and `throw;` rethrows with the stack intact.
        /// </summary>
        private static string SafeDo(Func<O3ERepositoryPath, string> getPathComponetFunction, O3ERepositoryPath input)
        {
            try
            {
                return getPathComponetFunction.Invoke(input);
            }
            catch (Exception e)
            {
                if (null == input)
                {
                    _logger.Warn("O3E repository path was empty. The default path will be used.");
                    return getPathComponetFunction.Invoke(new O3ERepositoryPath());
                }

                _logger.WarnException(e, string.Format(CultureInfo.InvariantCulture, "While parsing repository path Default/Encrypted: '{0}'/'{1}'", input.Default, input.Encrypted));
                throw;
            }
        }

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
    }
}
