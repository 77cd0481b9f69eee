namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.CloudServiceManagement
{
    /// <summary>
    /// The deployment slots of an Azure cloud service, as the Service Management API names them.
    /// </summary>
    public static class DeploymentSlots
    {
        public const string Production = "Production";

        public const string Staging = "Staging";
    }
}
