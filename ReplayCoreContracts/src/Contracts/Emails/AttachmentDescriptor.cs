using System.IO;

namespace Replay.Core.Contracts.Emails
{
    /// <summary>
    /// A file attached to an e-mail: its contents, MIME type and name.
    /// </summary>
    public class AttachmentDescriptor
    {
        public Stream Contents { get; set; }

        public string AttachmentType { get; set; }

        public string FileName { get; set; }
    }
}
