/*
 * Puts a namespace below the database path of a client configuration: either the repository id
 * alone, or the repository id joined with the device name as a subdirectory. AdjustConfiguration
 * changes the configuration it is given and returns that same object.
 */
using System.IO;
using DatabaseClient.Contracts.DatabaseClient;

namespace Replay.Core.Implementation.O3E.Phantom.MetadataCaching
{
    public class DatabaseClientConfigurationAdjuster : IConfigurationAdjuster
    {
        public DatabaseClientConfigurationAdjuster(string repositoryId)
        {
            Namespace = repositoryId;
        }

        public DatabaseClientConfigurationAdjuster(string repositoryId, string deviceName)
        {
            Namespace = System.IO.Path.Combine(repositoryId, deviceName);
        }

        public string Namespace { get; set; }

        public IClientConfiguration AdjustConfiguration(IClientConfiguration sourceConfiguration)
        {
            // With DatabasePath "db" and Namespace "r\d", the path becomes "db\r\d". A rooted
            // Namespace would replace the path entirely, as Path.Combine does.
            sourceConfiguration.DatabasePath = Path.Combine(sourceConfiguration.DatabasePath, Namespace);
            return sourceConfiguration;
        }
    }
}
