// Stands in for the exceptions of Amazon's import/export service's client (AWSSDK.ImportExport): a refusal of the service,
// with its error code, as the SDK's other service exceptions give it.
using System.Net;
using Amazon.Runtime;

namespace Amazon.ImportExport
{
    public class AmazonImportExportException : AmazonServiceException
    {
        public AmazonImportExportException(string errorCode, string message)
            : base(message, ErrorType.Sender, errorCode, null, HttpStatusCode.BadRequest)
        {
        }
    }
}
