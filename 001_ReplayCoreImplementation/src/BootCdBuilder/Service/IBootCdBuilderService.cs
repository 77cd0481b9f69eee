/*
 * Declares the boot CD builder service: a default output path, info on the ISO-building job,
 * checks on the host Windows version, the executable named in a request, build parameters and
 * network adapter settings, and starting the build as a background job.
 */
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.BootCdBuilder;

namespace Replay.Core.Implementation.BootCdBuilder.Service
{
    public interface IBootCdBuilderService
    {
        string DefaultOutputPath { get; }

        BackgroundJobInfo GetBuildingIsoJobInfo { get; }

        string GetUltraVncExecutableFilePath(BootCdBuilderRequest request);

        bool VerifyPeimgSupportCurrentWindowsVersion();

        bool VerifyUltraVncExecutableFile(BootCdBuilderRequest request);

        void VerifyBuildingIsoParameters(BootCdBuilderParams parameters);

        BackgroundJobInfo StartBuildingIso(BootCdBuilderRequest request);

        void VerifyNetworkAdapterConfiguration(BootCdBuilderRequest request);
    }
}
