// Part of the stand-in for the Windows BCD stores (see BootConfigurationService): a list of object identifiers.
namespace Replay.Common.Implementation.WmiApi.BootConfiguration
{
    using Replay.Common.Contracts.WmiApi.BootConfiguration;

    public class BcdObjectListElement : IBcdObjectListElement
    {
        public BcdObjectListElement(string[] objectIds)
        {
            ObjectIds = objectIds;
        }

        public string[] ObjectIds { get; private set; }
    }
}
