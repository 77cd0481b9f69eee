/*
 * Gives a list of per-machine nightly job states a collection contract whose items serialize as
 * nightlyJobSettingsState elements.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.NightlyJobs
{
    [CollectionDataContract(Name = "nightlyJobSettingsStates", ItemName = "nightlyJobSettingsState", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class NightlyJobSettingsStateCollection : List<NightlyJobSettingsState>
    {
    }
}
