using System.ServiceModel;
using System.ServiceModel.Web;

namespace Replay.ServiceHost.Implementation.Hosting
{
    /// <summary>
    /// What the host answers at its base address.
    /// </summary>
    [ServiceContract]
    public interface IServiceHostStatus
    {
        [OperationContract]
        [WebGet(UriTemplate = "", ResponseFormat = WebMessageFormat.Xml)]
        ServiceHostStatusInfo GetStatus();
    }
}
