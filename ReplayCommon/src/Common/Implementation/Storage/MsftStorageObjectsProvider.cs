/*
 * Reads disks and partitions from the local machine's storage management WMI namespace and wraps
 * each result in MsftDisk or MsftPartition, handing this provider to every wrapper. Every query
 * goes through Query, which reads all results into a list at once and turns the listed failures
 * into MsftException. Invoke is the shared path for calling a WMI method on a storage object, and
 * it turns a non-zero ReturnValue into MsftException. No state is kept between calls, so each call
 * sees the machine as it is at that moment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using Replay.Common.Contracts.Storage;

namespace Replay.Common.Implementation.Storage
{
    /// <summary>
    /// Reads MSFT_Disk and MSFT_Partition of the local machine; each call queries WMI again. Where
    /// the storage management API is not there (not Windows), every query fails with MsftException.
    /// </summary>
    public class MsftStorageObjectsProvider : IMsftStorageObjectsProvider
    {
        /// <summary>
        /// The "." host in the path means the local machine.
        /// </summary>
        internal const string StorageNamespace = @"\\.\root\Microsoft\Windows\Storage";

        public IMsftDisk GetDiskByNumber(uint diskNumber)
        {
            // The invariant culture keeps the number as plain digits in the WQL text. If no disk
            // matches, FirstOrDefault gives null, which is reported below.
            var disk = Query(string.Format(CultureInfo.InvariantCulture, "SELECT * FROM MSFT_Disk WHERE Number = {0}", diskNumber)).FirstOrDefault();
            if (disk == null)
            {
                throw new MsftException(string.Format(CultureInfo.InvariantCulture, "There is no disk number {0}.", diskNumber));
            }

            return new MsftDisk(disk, this);
        }

        public IEnumerable<IMsftDisk> GetAllDisks()
        {
            // ToList creates the wrappers now, so enumerating the result twice gives the same
            // wrapper objects and does not query again.
            return Query("SELECT * FROM MSFT_Disk").Select(o => (IMsftDisk)new MsftDisk(o, this)).ToList();
        }

        public IEnumerable<IMsftPartition> GetAllPartitions()
        {
            return Query("SELECT * FROM MSFT_Partition").Select(o => (IMsftPartition)new MsftPartition(o, this)).ToList();
        }

        internal IEnumerable<IMsftPartition> GetPartitionsOfDisk(uint diskNumber)
        {
            return Query(string.Format(CultureInfo.InvariantCulture, "SELECT * FROM MSFT_Partition WHERE DiskNumber = {0}", diskNumber))
                .Select(o => (IMsftPartition)new MsftPartition(o, this))
                .ToList();
        }

        internal static List<ManagementObject> Query(string query)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(new ManagementScope(StorageNamespace), new ObjectQuery(query)))
                {
                    // The results are read into a list before the searcher is disposed.
                    return searcher.Get().OfType<ManagementObject>().ToList();
                }
            }
            catch (Exception e) when (e is ManagementException || e is PlatformNotSupportedException || e is NotImplementedException || e is TypeInitializationException || e is System.Runtime.InteropServices.COMException)
            {
                // The original error is kept as the inner exception.
                throw new MsftException("The storage management API could not be queried: " + e.Message, e);
            }
        }

        /// <summary>
        /// Calls a method of a storage object; a non-zero return value fails with MsftException.
        /// </summary>
        internal static ManagementBaseObject Invoke(ManagementObject storageObject, string methodName, IDictionary<string, object> parameters)
        {
            try
            {
                // This is the input-parameter object of the named method; each dictionary key
                // below must name one of its parameters.
                var inParameters = storageObject.GetMethodParameters(methodName);
                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        inParameters[parameter.Key] = parameter.Value;
                    }
                }

                var outParameters = storageObject.InvokeMethod(methodName, inParameters, null);
                // Out-parameters of null count as success. A ReturnValue of 5 from "Format" gives
                // "Format failed with code 5."
                var returnValue = outParameters == null ? 0u : Convert.ToUInt32(outParameters["ReturnValue"], CultureInfo.InvariantCulture);
                if (returnValue != 0)
                {
                    throw new MsftException(string.Format(CultureInfo.InvariantCulture, "{0} failed with code {1}.", methodName, returnValue));
                }

                return outParameters;
            }
            catch (ManagementException e)
            {
                // Only ManagementException is wrapped here; the MsftException thrown above
                // propagates as it is.
                throw new MsftException(methodName + " failed: " + e.Message, e);
            }
        }
    }
}
