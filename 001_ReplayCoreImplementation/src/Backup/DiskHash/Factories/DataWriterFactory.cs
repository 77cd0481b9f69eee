/*
 * Creates a data writer for the given file path; the writer still needs Initialize before use.
 */
namespace Replay.Core.Implementation.Backup.DiskHash.Factories
{
	public class DataWriterFactory<TKey, TValue> : IDataWriterFactory<TKey, TValue>
		where TKey : struct
	{
		public IDataWriter<TKey, TValue> Create(string file)
		{
			return new DataWriter<TKey, TValue>(file);
		}
	}
}
