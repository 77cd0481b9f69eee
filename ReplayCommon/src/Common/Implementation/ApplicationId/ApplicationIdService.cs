using System;

using Replay.Common.Contracts.ApplicationId;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Common.Implementation.ApplicationId
{
    /// <summary>
    /// Keeps the Core id in the configuration: the first Core start draws a new id and stores it,
    /// every later start reads it back.
    /// </summary>
    public class ApplicationIdService : IApplicationIdService
    {
        public const string CoreIdSettingName = "CoreId";

        private readonly object _lock = new object();
        private readonly IConfigurationService _configurationService;
        private Guid _coreId;

        public ApplicationIdService(IConfigurationService configurationService)
        {
            _configurationService = configurationService;
        }

        public Guid CoreId
        {
            get
            {
                lock (_lock)
                {
                    if (_coreId == Guid.Empty)
                    {
                        _coreId = ReadOrCreateCoreId();
                    }

                    return _coreId;
                }
            }
        }

        private Guid ReadOrCreateCoreId()
        {
            // The same setting as CoreMetadataService keeps the Core's id in, stored as a Guid.
            Guid coreId;
            if (_configurationService.TryReadSingleSetting(CoreIdSettingName, out coreId)
                && coreId != Guid.Empty)
            {
                return coreId;
            }

            coreId = Guid.NewGuid();
            _configurationService.WriteSingleSetting(CoreIdSettingName, coreId);
            return coreId;
        }
    }
}
