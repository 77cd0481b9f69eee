using System.ServiceModel;

using Cloud.Common.Contracts.Common;

namespace Cloud.Common.Contracts.Commands
{
    /// <summary>
    /// Reports the state of the commands that the vendor cloud gave this Core.
    /// </summary>
    [ServiceContract]
    public interface ICommandsService : ICloudService
    {
        [OperationContract]
        void SetInProgress(string commandId);

        [OperationContract]
        void SetProgress(string commandId, CommandProgress progress);

        [OperationContract]
        void SetCompleted(string commandId);

        [OperationContract]
        void SetFailed(string commandId, string failureReason);

        [OperationContract]
        void SetCancelled(string commandId);
    }
}
