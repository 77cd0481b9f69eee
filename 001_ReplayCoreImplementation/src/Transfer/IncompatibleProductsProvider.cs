/*
 * Loads the list of known incompatible products from KnownIncompatibleProducts.config in the
 * executing assembly's directory. GetKnownIncompatibleProducts never throws. A missing file, an
 * unresolved path, a missing attribute, no matching element or any exception during reading all
 * yield an empty collection, and exceptions are logged.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Transfer;
using Replay.Core.Contracts.Transfer;
using Replay.Logging;

namespace Replay.Core.Implementation.Transfer
{
    public class IncompatibleProductsProvider : IIncompatibleProductsProvider
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private const string KnownIncompatibleProductsFileName = "KnownIncompatibleProducts.config";

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This method has to return result in any case")]
        public IncompatibleProductCollection GetKnownIncompatibleProducts()
        {
            IncompatibleProductCollection knownProducts;
            try
            { 
                string knownProductsFilePath = FindCustomizableFilePath();
                if (File.Exists(knownProductsFilePath))
                {
                    _logger.Debug("Getting list of known incompatible products from {0} file", knownProductsFilePath);
                    using (var stream = XmlReader.Create(knownProductsFilePath))
                    {
                        // The element name and namespace come from the collection's
                        // CollectionDataContract attribute, so content before that element is
                        // skipped. If the attribute is absent, nothing is read.
                        var attCollection = typeof (IncompatibleProductCollection).GetCustomAttributes(false).OfType<System.Runtime.Serialization.CollectionDataContractAttribute>().FirstOrDefault();
                        if (attCollection != null)
                        {
                            if (stream.ReadToFollowing(attCollection.Name, attCollection.Namespace))
                            {
                                var reader = new System.Runtime.Serialization.DataContractSerializer(typeof(Common.Contracts.Transfer.IncompatibleProductCollection));
                                // verifyObjectName is false because ReadToFollowing has already
                                // positioned the reader on the matching element.
                                knownProducts = (IncompatibleProductCollection)reader.ReadObject(stream, false);
                                return knownProducts;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, ex.Message);
            }
            knownProducts = new IncompatibleProductCollection();
            return knownProducts;
        }

        /// <summary>
        /// Converts the assembly's CodeBase URI to a local path and looks for the file beside it.
        /// Returns null when there is no directory, and File.Exists treats null as a missing file.
        /// </summary>
        public static string FindCustomizableFilePath()
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            var uri = new Uri(executingAssembly.CodeBase);
            string executableDirectory = Path.GetDirectoryName(uri.LocalPath);
            return !string.IsNullOrEmpty(executableDirectory) ? Path.Combine(executableDirectory, KnownIncompatibleProductsFileName) : null;
        }
    }
}
