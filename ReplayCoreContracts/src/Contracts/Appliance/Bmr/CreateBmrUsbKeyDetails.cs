using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Appliance.Bmr
{
    /// <summary>
    /// The state of the last (or running) creation of the recovery USB key, with the step it is at
    /// and the text shown for it or its error.
    /// </summary>
    [DataContract(Name = "createBmrUsbKeyDetails", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CreateBmrUsbKeyDetails
    {
        [DataMember(Name = "state")]
        public CreateBmrUsbKeyState State { get; set; }

        [DataMember(Name = "currentStep")]
        public string CurrentStep { get; set; }

        [DataMember(Name = "displayString")]
        public string DisplayString { get; set; }

        [DataMember(Name = "errorString")]
        public string ErrorString { get; set; }
    }
}
