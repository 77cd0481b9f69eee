/*
 * Fills a data contract from a source object through the subclass hook InternalWriteObject. Any
 * failure inside that hook is stored on the contract and logged instead of being thrown, so
 * callers such as DataContractConverter still get a contract back, possibly only partly filled.
 */
using Replay.Core.Implementation.Diagnostics.Rpfs;
using Replay.Logging;
using System;

namespace Replay.Core.Implementation.Diagnostics.Converters
{
    public abstract class BaseRpfsObjectConverter<TContract, TSource> : ConverterBase<TContract, TSource> 
        where TContract : BaseRpfsObjectContract
    {
        protected BaseRpfsObjectConverter(TSource fileSystemObject)
            : base(fileSystemObject)
        {
        }

        protected abstract void InternalWriteObject(TContract contractObject);

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "No matter what exception was throwed here, for handling logic it means the same")]
        public virtual void WriteObject(TContract contractObject)
        {
            // Checked before the try block, so a null contract reaches the caller as
            // ArgumentNullException; otherwise the catch block would have no contract on which to
            // record the error.
            if (contractObject == null)
            {
                throw new ArgumentNullException("contractObject");
            }

            try
            {
                InternalWriteObject(contractObject);
            }
            catch (Exception ex)
            {
                // Every exception type is handled the same way: it is wrapped as the contract's
                // DumpError and logged at debug level, and the partly written contract is kept.
                contractObject.DumpError = new WCFClientBase.ServerError(ex);
                LoggerFactory.Instance.GetCurrentClassLogger().DebugException(ex, "Could not get information.");
            }
        }
    }
}
