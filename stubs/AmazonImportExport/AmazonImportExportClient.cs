// Stands in for the client of Amazon's import/export service (AWSSDK.ImportExport: disks shipped to and from Amazon to seed
// or take out the data of S3 buckets), which no package registry serves and whose service can't be reached from here: the
// members the Core's Amazon provider calls, doing the service's work on the jobs it keeps as files in a folder, one folder for
// each access key. A job waits for its device, which never comes here; a cancelled job stays listed as cancelled.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace Amazon.ImportExport
{
    public class AmazonImportExportClient
    {
        private const string JobFileExtension = ".job";

        private static readonly DataContractSerializer Serializer = new DataContractSerializer(typeof(Job));

        private readonly string _folder;

        public AmazonImportExportClient(string accessKeyId, string jobsFolder)
        {
            if (string.IsNullOrWhiteSpace(jobsFolder))
            {
                throw new AmazonImportExportException("NoJobsFolder", "The import/export service's stand-in was given no folder for its jobs.");
            }

            _folder = Path.Combine(Path.GetFullPath(jobsFolder), accessKeyId ?? string.Empty);
        }

        /// <summary>A new job of the type for the manifest, which names the bucket of an import or of an export.</summary>
        public Job CreateJob(JobType jobType, string manifest)
        {
            CheckManifest(jobType, manifest);
            var job = new Job
            {
                JobId = Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant(),
                JobType = jobType,
                Status = Job.Pending,
                CreationDate = DateTime.UtcNow,
                Manifest = manifest
            };
            Write(job);
            return job;
        }

        /// <summary>The jobs of the access key, the oldest first.</summary>
        public IList<Job> ListJobs()
        {
            if (!Directory.Exists(_folder))
            {
                return new List<Job>();
            }

            return Directory.GetFiles(_folder, "*" + JobFileExtension).Select(Read).OrderBy(job => job.CreationDate).ToList();
        }

        public void UpdateJob(string jobId, JobType jobType, string manifest)
        {
            CheckManifest(jobType, manifest);
            var job = Find(jobId);
            job.JobType = jobType;
            job.Manifest = manifest;
            Write(job);
        }

        public void CancelJob(string jobId)
        {
            var job = Find(jobId);
            job.Status = Job.Canceled;
            Write(job);
        }

        private static void CheckManifest(JobType jobType, string manifest)
        {
            var field = jobType == JobType.Import ? "bucket:" : "exportBucket:";
            if (manifest == null || !manifest.Split('\n').Any(line => line.StartsWith(field, StringComparison.Ordinal) && line.Length > field.Length + 1))
            {
                throw new AmazonImportExportException("MissingManifestField", "The manifest of an " + jobType.ToString().ToLowerInvariant() + " job names its bucket (" + field + ").");
            }
        }

        /// <summary>A job of the access key that is not cancelled; else the service refuses the id.</summary>
        private Job Find(string jobId)
        {
            var path = string.IsNullOrEmpty(jobId) || jobId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ? null : Path.Combine(_folder, jobId + JobFileExtension);
            if (path == null || !File.Exists(path))
            {
                throw new AmazonImportExportException("InvalidJobId", "No job has the id '" + jobId + "'.");
            }

            var job = Read(path);
            if (job.Status == Job.Canceled)
            {
                throw new AmazonImportExportException("CanceledJobId", "The job '" + jobId + "' was cancelled.");
            }

            return job;
        }

        private static Job Read(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return (Job)Serializer.ReadObject(stream);
            }
        }

        private void Write(Job job)
        {
            Directory.CreateDirectory(_folder);
            using (var stream = File.Create(Path.Combine(_folder, job.JobId + JobFileExtension)))
            {
                Serializer.WriteObject(stream, job);
            }
        }
    }
}
