using System;
using System.Runtime.Serialization;
using System.Xml;

namespace Replay.Common.Contracts.Diagnostics
{
    /// <summary>
    /// Writes data contracts into an open XML writer, one element each.
    /// </summary>
    public class CustomXmlSerializer
    {
        public void SerializeDataContract(XmlWriter writer, object dataContract, Type dataContractType)
        {
            if (dataContract == null)
            {
                return;
            }
            var serializer = new DataContractSerializer(dataContractType ?? dataContract.GetType());
            serializer.WriteObject(writer, dataContract);
        }
    }
}
