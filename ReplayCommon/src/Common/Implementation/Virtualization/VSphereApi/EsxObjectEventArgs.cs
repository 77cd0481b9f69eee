using System;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// An inventory object that was added or updated.
    /// </summary>
    public class EsxObjectEventArgs : EventArgs
    {
        public EsxObjectEventArgs(EsxObjectBase esxObject)
        {
            EsxObject = esxObject;
        }

        public EsxObjectBase EsxObject { get; private set; }
    }
}
