using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Diagnostics.Rpfs;
using Replay.Core.Implementation.Repositories;

namespace Replay.Core.Implementation.Diagnostics.Converters
{
    /// <summary>
    /// Creates data contracts from file system objects 
    /// </summary>
    public static class DataContractConverter
    {
        /// <summary>
        /// Creates <see cref="RepositoryContract"/> from repository object
        /// </summary>
        /// <param name="repository">File system object</param>
        /// <returns>Data contract object</returns>
        public static RepositoryContract ToDataContract(this DvmRepository repository)
        {
            // Each extension creates an empty contract, lets a converter fill it and returns it.
            // With the shared WriteObject, a read failure leaves a partly filled contract with
            // DumpError set instead of throwing.
            RepositoryContract result = new RepositoryContract();

            var converter = new RepositoryConverter(repository);
            converter.WriteObject(result);

            return result;
        }

        /// <summary>
        /// Creates <see cref="DirectoryContract"/> from directory object
        /// </summary>
        /// <param name="directory">Directory object</param>
        /// <returns>Data contract object</returns>
        public static DirectoryContract ToDataContract(this IDirectory directory, DvmRepository repository)
        {
            // Always returns a contract. If opening the directory fails, Id and OwnerId are set
            // but Specification stays unset and DumpError holds the error.
            var result = new DirectoryContract();

            var converter = new DirectoryConverter(directory, repository);
            converter.WriteObject(result);

            return result;
        }

        /// <summary>
        /// Creates <see cref="FileContract"/> from file object
        /// </summary>
        /// <param name="file">File object</param>
        /// <returns>Data contract object</returns>
        public static FileContract ToDataContract(this IFile file, DvmRepository repository)
        {
            // The repository is handed to the converter along with the file object.
            var result = new FileContract();

            var converter = new FileConverter(file, repository);
            converter.WriteObject(result);

            return result;
        }

        /// <summary>
        /// Creates <see cref="FileVersionContract"/> from file version object
        /// </summary>
        /// <param name="fileVersion">File version object</param>
        /// <returns>Data contract object</returns>
        public static FileVersionContract ToDataContract(this IFileVersion fileVersion, DvmRepository repository)
        {
            // The repository is handed to the converter along with the version object.
            var result = new FileVersionContract();

            var converter = new FileVersionConverter(fileVersion, repository);
            converter.WriteObject(result);

            return result;
        }
    }
}
