namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;

    /// <summary>
    /// Creates the builders of new volume images.
    /// </summary>
    public interface IVolumeImageBuilderFactory
    {
        IVolumeImageBuilder CreateVolumeImageBuilder(VolumeImageBuilderParameters builderParameters);

        IVolumeImageBuilder CreateIncrementalVolumeImageBuilder(VolumeImageBuilderParameters parameters, IVolumeImage previousVolumeImage);

        IVolumeImageBuilderDirectToTarget CreateVolumeImageBuilderDirectToTarget(VolumeImageBuilderParametersDirectToTarget builderParameters);

        IVolumeImageBuilderDirectToTarget CreateIncrementalVolumeImageBuilderDirectToTarget(VolumeImageBuilderParametersDirectToTarget parameters, IVolumeImage previousVolumeImage);

        ICloudVolumeImageBuilder CreateCloudVolumeImageBuilder(CloudVolumeImageBuilderParameters parameters);

        ICloudVolumeImageBuilder CreateCloudIncrementalVolumeImageBuilder(CloudVolumeImageBuilderParameters parameters, IVolumeImage previousVolumeImage);

        /// <summary>
        /// Creates a builder from stored records whose image is first kept in the staging area of the repository.
        /// </summary>
        IVolumeImageRawBuilder CreateRawVolumeImageBuilderInStagingArea(VolumeImageBuilderParameters builderParameters);

        IVolumeImageRawBuilder CreateRawVolumeImageBuilder(VolumeImageBuilderParameters builderParameters);

        IO3EDirectVolumeImageBuilder CreateRawVolumeImageBuilderO3EDirectReplication(VolumeImageBuilderParameters builderParameters);
    }
}
