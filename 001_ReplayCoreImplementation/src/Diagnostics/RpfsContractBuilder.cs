/*
 * Writes an XML report of repositories by walking each repository's file system and serializing
 * contracts for the repository, every directory, file and file version, while raising a percentage
 * Progress event. Build first counts the total work in parallel, then writes all repositories one
 * after another inside a "repositories" element. Each repository writes its contract, then a
 * RepositoryStructure element with its Id followed by the recursive directory dump. A failure in
 * one repository is logged and written as a contract carrying the error, so the rest are still
 * written; cancellation stops the whole build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Replay.Common.Contracts.Diagnostics;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Diagnostics.Converters;
using Replay.Core.Implementation.Diagnostics.Rpfs;
using Replay.Core.Implementation.Repositories;
using Replay.Logging;

namespace Replay.Core.Implementation.Diagnostics
{
	/// <summary>
	/// Builds <see cref="RepositoryContract"/> and all data contracts for <see cref="FileContract"/>.
	/// </summary>
	public class RpfsContractBuilder
	{
		/// <summary>
		/// Logger.
		/// </summary>
		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		/// <summary>
		/// Repositories.
		/// </summary>
		private readonly IEnumerable<IDvmRepository> _repositories;

		/// <summary>
		/// Cancellation token to stop working on this job.
		/// </summary>
		private readonly CancellationToken _cancellationToken;

		/// <summary>
		/// Xml serializer.
		/// </summary>
		private readonly CustomXmlSerializer _xmlSerializer;

		/// <summary>
		/// Event to indicate job progress.
		/// </summary>
		public event EventHandler<OnJobProgressEventArgs> Progress;

		/// <summary>
		/// Total computed by CalculateTotalWork: the number of files plus the number of their
		/// versions, summed over all repositories; subdirectories are not counted.
		/// </summary>
		private long _rpfsEntryCount = 0L;
		/// <summary>
		/// Incremented only by UpdateProgress on the sequential dump path, so it is not updated
		/// atomically.
		/// </summary>
		private long _filesProcessed = 0L;

		/// <summary>
		/// Gets RPFS entry count.
		/// </summary>
		public long GetRpfsEntryCount { get { return _rpfsEntryCount; } }

		/// <summary>
		/// Initializes a new instance of the <see cref="RpfsContractBuilder"/> class.
		/// </summary>
		/// <param name="repositories">List of repositories.</param>
		/// <param name="cancellationToken">Cancellation token.</param>
		public RpfsContractBuilder(IEnumerable<IDvmRepository> repositories, CancellationToken cancellationToken)
		{
			_repositories = repositories;
			_cancellationToken = cancellationToken;
			_xmlSerializer = new CustomXmlSerializer();
		}

		/// <summary>
		/// Build RPFS report.
		/// </summary>
		/// <param name="xmlWriter">Output.</param>
		public void Build(XmlWriter xmlWriter)
		{
			// Must run before the dump so that UpdateProgress divides by the final total.
			CalculateTotalWork();
			xmlWriter.WriteStartElement("repositories");
			foreach (var repository in _repositories)
			{
				_cancellationToken.ThrowIfCancellationRequested();
				// The cast is outside DumpRepository's try, so a repository of another type ends
				// the whole Build with an exception.
				DumpRepository(xmlWriter, (DvmRepository)repository);
			}

			xmlWriter.WriteEndElement();
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We should catch all")]
		private void DumpRepository(XmlWriter xmlWriter, DvmRepository repository)
		{
			RepositoryContract dataContract = null;
			bool repositoryElementOpen = false;
			try
			{
				dataContract = DataContractConverter.ToDataContract(repository);

				var rootDirectory = repository.FileSystem.GetRootDirectory();
				var rootDirectoryDataContract = DataContractConverter.ToDataContract(rootDirectory, repository);

				dataContract.RootDirectory = rootDirectoryDataContract;

				const string RepositoryTag = "RepositoryStructure";

				_xmlSerializer.SerializeDataContract(xmlWriter, dataContract, typeof(RepositoryContract));

				xmlWriter.WriteStartElement(RepositoryTag);
				// Tracks whether the catch must close RepositoryStructure to keep the XML nesting
				// balanced.
				repositoryElementOpen = true;
				xmlWriter.WriteStartElement("Id");
				xmlWriter.WriteString(repository.Id.ToString());
				xmlWriter.WriteEndElement();

				DumpDirectory(xmlWriter, repository, rootDirectory);

				xmlWriter.WriteEndElement(); // RepositoryTag
				repositoryElementOpen = false;
			}
			catch (OperationCanceledException)
			{
				// Cancellation bypasses the per-repository error handling and ends Build.
				throw;
			}
			catch (Exception exception)
			{
				_logger.DebugException(exception, "Information couldn't be read for repository '{0}'", repository.Name);
				if (repositoryElementOpen)
				{
					xmlWriter.WriteEndElement(); // RepositoryTag
				}

				// Conversion itself failed, so a minimal contract with only Name and Id is built
				// to carry the error.
				if (dataContract == null)
				{
					dataContract = new RepositoryContract()
					{
						Name = repository.Name,
						Id = repository.Id
					};
				}

				dataContract.ErrorDetails = new WCFClientBase.ServerError(exception);
				// If the failure came after the first serialization, the contract is written a
				// second time, now with ErrorDetails.
				_xmlSerializer.SerializeDataContract(xmlWriter, dataContract, typeof(RepositoryContract));
			}
		}

		private void DumpDirectory(XmlWriter xmlWriter, DvmRepository repository, IDirectory directory)
		{
			// Checked once per directory; DumpFile also checks after every version.
			_cancellationToken.ThrowIfCancellationRequested();
			foreach (var subDirectory in directory.Subdirectories)
			{
				var subDirectoryDataContract = DataContractConverter.ToDataContract(subDirectory, repository);
				_xmlSerializer.SerializeDataContract(xmlWriter, subDirectoryDataContract, typeof(DirectoryContract));
				// Depth-first: a subdirectory's contents follow its own contract, before the next
				// sibling.
				DumpDirectory(xmlWriter, repository, subDirectory);
				// Directories add to progress although the total excludes them, which is why
				// UpdateProgress caps the percentage at 100.
				UpdateProgress(1);
			}

			foreach (var file in directory.Files)
			{
				var fileDataContract = DataContractConverter.ToDataContract(file, repository);
				_xmlSerializer.SerializeDataContract(xmlWriter, fileDataContract, typeof(FileContract));

				DumpFile(xmlWriter, repository, file);
				UpdateProgress(1);
			}
		}

		private void DumpFile(XmlWriter xmlWriter, DvmRepository repository, IFile file)
		{
			foreach (var fileVersion in file.Versions)
			{
				var dataContract = DataContractConverter.ToDataContract(fileVersion, repository);
				_xmlSerializer.SerializeDataContract(xmlWriter, dataContract, typeof(FileVersionContract));
				UpdateProgress(1);
				_cancellationToken.ThrowIfCancellationRequested();
			}
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We should catch all")]
		private void CalculateTotalWork()
		{
			// Repositories are counted concurrently, so the shared total is added with
			// Interlocked.
			Parallel.ForEach(_repositories, repository =>
			{
				try
				{
					var filesCount = GetFilesCount(repository.FileSystem.GetRootDirectory());
					Interlocked.Add(ref _rpfsEntryCount, filesCount);
				}
				catch (Exception exception)
				{
					// A repository that fails to count adds nothing, which leaves the total
					// smaller and progress reaching 100 sooner.
					_logger.DebugException(exception, "Calculation of entries for repository '{0}' failed", repository.Name);
				}
			});
		}

		private long GetFilesCount(IDirectory directory)
		{
			var result = (long)directory.Files.Count();
			// For example, 2 files with 3 and 1 versions give 2 + 3 + 1 = 6 for this directory
			// before subdirectories are added.
			result = directory.Files.Aggregate(result, (current, file) => current + file.Versions.Count());

			return directory.Subdirectories.Aggregate(result, (current, subDirectory) => current + GetFilesCount(subDirectory));
		}

		private void UpdateProgress(uint delta)
		{
			_filesProcessed += delta;
			if (Progress != null)
			{
				ulong progressPercentage = 0;
				if (_rpfsEntryCount > 0)
				{
					// For example, 50 processed out of 200 gives 5000 / 200 = 25; integer division
					// rounds down.
					progressPercentage = (ulong)((_filesProcessed * 100) / _rpfsEntryCount);
				}

				// A zero total would otherwise leave progress at 0, so it reports 100.
				if (_rpfsEntryCount <= 0 || progressPercentage > 100)
				{
					progressPercentage = 100;
				}

				Progress(this, new OnJobProgressEventArgs { Progress = progressPercentage });
			}
		}
	}
}
