/*
 * Tests the dbv check of one Oracle database's datafiles in a recovery point, plus the parent
 * check that skips a database. The process runner is faked: each run records its file name and
 * arguments in _runs, writes the given text through the status writer passed to Create, and
 * reports the given exit code. The volume image applies each UpdateHeader action to the real
 * _header, and Database reads the database back from it, so the results land where the tests
 * inspect them. One test instead initializes an OracleIntegrityCheckJob in a started Core with a
 * real local mount service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Oracle.Enums;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Utilities.ProcessRunner;
using Replay.Common.Contracts.Utilities.StatusWriter;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Common.Ioc;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.Oracle.IntegrityCheck;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Components.Oracle;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Oracle.IntegrityCheck;
using Replay.Reporting.Contracts;
using Xunit;
using DataFile = Replay.Common.Contracts.Metadata.Oracle.OracleDataFile;

namespace Replay.Core.Tests.Applications
{
    /// <summary>
    /// The dbv check of the datafiles of one Oracle database in a mounted recovery point: each file's result goes
    /// into the volume image header, and a failing file marks the database failed and the job as a warning.
    /// </summary>
    public class OracleDatabaseIntegrityCheckJobTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates an empty file, so the datafile path exists on disk; Dispose
        /// deletes it.
        /// </summary>
        private readonly string _dataFilePath = Path.GetTempFileName();
        private readonly VolumeImageHeader _header = new VolumeImageHeader();
        private readonly List<ProcessStartInfoArguments> _runs = new List<ProcessStartInfoArguments>();

        private class ProcessStartInfoArguments
        {
            public string FileName;
            public string Arguments;
        }

        public void Dispose()
        {
            File.Delete(_dataFilePath);
        }

        /// <summary>
        /// Only the count of failing data pages varies; the failing index pages and the pages
        /// marked corrupt are always 0.
        /// </summary>
        private static string DbvOutput(int dataPagesFailing)
        {
            return "DBVERIFY - Verification complete\r\n" +
                   "Total Pages Examined         : 1280\r\n" +
                   "Total Pages Processed (Data) : 600\r\n" +
                   "Total Pages Failing   (Data) : " + dataPagesFailing + "\r\n" +
                   "Total Pages Processed (Index): 200\r\n" +
                   "Total Pages Failing   (Index): 0\r\n" +
                   "Total Pages Marked Corrupt   : 0";
        }

        private OracleDatabaseIntegrityCheckJob CreateJob(string dbvOutput, int exitCode = 0, bool withMissingDataFile = false)
        {
            // The file to check and the database's entry are separate objects sharing FileId 4;
            // the tests expect the result on the header's entry, which carries no path.
            var dataFile = new DataFile { FileId = 4, Path = @"C:\oradata\ORCL\USERS01.DBF" };
            var database = new OracleDatabase { DatabaseId = "db1", DataFiles = new List<DataFile> { new DataFile { FileId = 4 } }, CheckResults = new OracleCheckResult() };
            var dataFiles = new OracleDataFileToCheckCollection { new OracleDataFileToCheck { DataFile = dataFile, PathOnMountedVolume = _dataFilePath } };
            if (withMissingDataFile)
            {
                database.DataFiles.Add(new DataFile { FileId = 3 });
                // The missing file is checked first, at a path that does not exist, while its
                // header entry goes second, at index 1.
                dataFiles.Insert(0, new OracleDataFileToCheck { DataFile = new DataFile { FileId = 3 }, PathOnMountedVolume = _dataFilePath + ".missing" });
            }
            // Each call replaces the header's Oracle components with this single database.
            _header.VolumeImageComponents.OracleComponents = new OracleComponents { Databases = new OracleDatabaseCollection { database } };

            var volumeImage = new Fake<IVolumeImage>()
                .Returns("get_Id", "vi1")
                .Returns("get_VolumeImageComponents", _header.VolumeImageComponents)
                .On("UpdateHeader", args => { ((Action<VolumeImageHeader>)args[0])(_header); return null; });
            var recoveryPoint = new Fake<IRecoveryPoint>().Returns("get_VolumeImages", new[] { volumeImage.Object });
            var processRunnerFactory = new Fake<IProcessRunnerFactory>().On("Create", args =>
            {
                var startInfo = (System.Diagnostics.ProcessStartInfo)args[0];
                var statusWriter = (IStatusWriter)args[1];
                _runs.Add(new ProcessStartInfoArguments { FileName = startInfo.FileName, Arguments = startInfo.Arguments });
                return new Fake<IProcessRunner>()
                    .On("Start", _ => { statusWriter.WriteErrorStatus(dbvOutput); return null; })
                    .Returns("get_ExitCode", exitCode)
                    .Object;
            });

            var job = new OracleDatabaseIntegrityCheckJob(new OracleDatabaseIntegrityCheckJobRequest
            {
                ParentBackgroundJob = new Fake<IParentBackgroundJob>().Object,
                RecoveryPointId = "rp1",
                VolumeImageId = "vi1",
                InstanceName = "ORCL",
                DatabaseId = "db1",
                OracleHomePathOnMountedVolume = "/mnt/rp1/app/oracle/product/12.2.0/dbhome_1",
                DataFiles = dataFiles
            })
            {
                ProcessRunnerFactory = processRunnerFactory.Object,
                RecoveryPointsProvider = new Fake<IRecoveryPointsProvider>().Returns("GetRecoveryPoint", recoveryPoint.Object).Object,
                RateCalculatorFactory = new RateCalculatorFactory()
            };
            job.Initialize();
            return job;
        }

        private static void Run(BackgroundJob job)
        {
            // The property is looked up on BackgroundJob, the base class of both job types here.
            var action = (Action)typeof(BackgroundJob).GetProperty("JobActionInternal", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(job);
            action();
        }

        private OracleDatabase Database
        {
            get { return _header.VolumeImageComponents.OracleComponents.Databases[0]; }
        }

        [Fact]
        public void ADatabaseWhoseOracleHomeIsOnNoVolumeOfTheRecoveryPointGetsNoCheckAndTheJobStillStarts()
        {
            StartedCore.Run(() =>
            {
                // The only volume is D:, while the Oracle home lies on C:, so no volume of the
                // recovery point holds it.
                var name = new VolumeName(@"\\?\Volume{d}\", @"D:\");
                var header = new VolumeImageHeader { Name = name, Metadata = new AgentMetadata() };
                header.Metadata.Volumes.Add(new Volume { Name = name, MountPoints = new List<string> { @"D:\" } });
                header.VolumeImageComponents.OracleComponents = new OracleComponents { Databases = new OracleDatabaseCollection { new OracleDatabase
                {
                    DatabaseId = "db1",
                    OracleHomePath = @"C:\app\oracle\product\12.2.0\dbhome_1",
                    DataFiles = new List<DataFile> { new DataFile { FileId = 4, Path = @"D:\oradata\ORCL\USERS01.DBF" } }
                } } };
                // GetHashCode returns 1 and Equals compares references, so this image equals only
                // itself.
                var volumeImage = new Fake<IVolumeImage>().Returns("ReadHeader", header).Returns("get_VolumeName", name).Returns("get_VolumeDisplayName", "D:").Returns("GetHashCode", 1);
                volumeImage.On("Equals", args => ReferenceEquals(args[0], volumeImage.Object));
                var recoveryPoint = new Fake<IRecoveryPoint>().Returns("get_VolumeImages", new[] { volumeImage.Object });
                var job = new OracleIntegrityCheckJob(new OracleIntegrityCheckJobRequest { RecoveryPointId = "rp1" })
                {
                    RecoveryPointsProvider = new Fake<IRecoveryPointsProvider>().Returns("GetRecoveryPoint", recoveryPoint.Object).Object,
                    LocalMountService = Container.Current.Resolve<ILocalMountService>(),
                    RateCalculatorFactory = new RateCalculatorFactory()
                };

                job.Initialize();

                // Initialize must succeed and create no child job for this database.
                Assert.Empty(job.ChildJobs);
            });
        }

        [Fact]
        public void EachDatafileIsCheckedWithDbvAndTheDatabasePasses()
        {
            var job = CreateJob(DbvOutput(0));

            Run(job);

            // The single dbv run names the datafile's path on the mounted volume.
            Assert.Contains("dbv.exe", Assert.Single(_runs).FileName);
            Assert.Contains(_dataFilePath, _runs[0].Arguments);
            Assert.Equal(OracleCheckFlags.AllDataFilesSuccessfullyChecked, Database.CheckResults.Flags);
            Assert.Equal(FileIntegrityState.Passed, Database.DataFiles[0].LastFileIntegrityState);
            Assert.NotEqual(JobStatus.Warning, job.Status);
        }

        [Fact]
        public void FailingPagesMarkTheFileAndTheDatabaseFailedAndTheJobAWarning()
        {
            // With 3 failing data pages the file fails, the database loses its all-passed flag and
            // the job ends as a warning.
            var job = CreateJob(DbvOutput(3));

            Run(job);

            Assert.Equal(FileIntegrityState.Failed, Database.DataFiles[0].LastFileIntegrityState);
            Assert.NotEqual(OracleCheckFlags.AllDataFilesSuccessfullyChecked, Database.CheckResults.Flags);
            Assert.Equal(JobStatus.Warning, job.Status);
        }

        [Fact]
        public void AMissingDatafileIsSkippedAndTheOthersAreStillChecked()
        {
            var job = CreateJob(DbvOutput(0), withMissingDataFile: true);

            Run(job);

            // Only the existing file is run; the missing one, at index 1 in the header, stays
            // NotChecked.
            Assert.Contains(_dataFilePath, Assert.Single(_runs).Arguments);
            Assert.Equal(FileIntegrityState.Passed, Database.DataFiles[0].LastFileIntegrityState);
            Assert.Equal(FileIntegrityState.NotChecked, Database.DataFiles[1].LastFileIntegrityState);
        }

        [Fact]
        public void ADbvThatFailsToRunIsRecordedAsTheDatabasesError()
        {
            // The output is not a dbv summary and the exit code is 1, so the failure is recorded
            // as the database's last error.
            var job = CreateJob("ORA-01031: insufficient privileges", exitCode: 1);

            Run(job);

            Assert.NotEqual(OracleCheckFlags.AllDataFilesSuccessfullyChecked, Database.CheckResults.Flags);
            Assert.NotNull(Database.CheckResults.LastError);
            Assert.Equal(JobStatus.Warning, job.Status);
        }

        [Fact]
        public void ARecoveryPointThatCannotBeReadFailsTheJob()
        {
            var job = CreateJob(DbvOutput(0));
            var refused = new InvalidOperationException("the recovery point is gone");
            // The provider is replaced after Initialize, so the recovery point is first read
            // during Run.
            job.RecoveryPointsProvider = new Fake<IRecoveryPointsProvider>().On("GetRecoveryPoint", _ => { throw refused; }).Object;

            // The very exception instance the provider threw reaches the test.
            Assert.Same(refused, Assert.Throws<InvalidOperationException>(() => Run(job)));
        }
    }
}
