namespace Replay.Core.Implementation.Cloud.Deployment
{
    /// <summary>
    /// Deploys one exported machine as a virtual machine of a cloud: prepares the environment, creates the machine,
    /// and cleans up after a failure or after the deploy.
    /// </summary>
    public interface ICloudVirtualMachineDeploymentEngine
    {
        /// <summary>
        /// Whether the virtual machine was created in the cloud; a created machine is left in place on failure.
        /// </summary>
        bool IsVirtualMachineCreated { get; }

        void Prepare();

        void StartDeploy();

        void EndDeploy();

        /// <summary>
        /// Removes what the deploy made before the virtual machine was created.
        /// </summary>
        void Revert();

        /// <summary>
        /// Removes the exported disks from the source container.
        /// </summary>
        void RemoveSourceContainerDisks();
    }
}
