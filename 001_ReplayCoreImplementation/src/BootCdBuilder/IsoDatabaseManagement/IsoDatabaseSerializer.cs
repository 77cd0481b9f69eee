using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.BootCdBuilder.IsoDatabaseManagement
{
    /// <summary>
    /// Keeps the ISO database as a setting of the Core's configuration ("BootCdBuilder/IsoDatabase").
    /// </summary>
    public class IsoDatabaseSerializer : IIsoDatabaseSerializer
    {
        private const string NamespaceName = "BootCdBuilder";

        private const string SettingName = "IsoDatabase";

        private readonly IConfigurationService _configurationService;

        public IsoDatabaseSerializer(IConfigurationService configurationService)
        {
            _configurationService = configurationService.OpenChildNamespace(NamespaceName);
        }

        public void WriteIsoDatabase(IsoDatabase isoDatabase)
        {
            _configurationService.WriteSingleSetting(SettingName, isoDatabase);
        }

        /// <summary>
        /// The stored database, or an empty one when none is stored yet.
        /// </summary>
        public IsoDatabase ReadIsoDatabase()
        {
            IsoDatabase isoDatabase;
            if (!_configurationService.TryReadSingleSetting(SettingName, out isoDatabase) || isoDatabase == null)
            {
                return new IsoDatabase();
            }

            if (isoDatabase.Entries == null)
            {
                isoDatabase.Entries = new Replay.Core.Contracts.BootCdBuilder.IsoEntriesCollection();
            }

            return isoDatabase;
        }
    }
}
