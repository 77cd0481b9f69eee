/*
 * Everything needed to send one e-mail through IEmailsService.SendEmail: recipients, subject, body
 * and attachments.
 */
using System.Collections.ObjectModel;
using Replay.Common.Contracts.CollectionDataContracts;

namespace Replay.Core.Contracts.Emails
{
    public class SendEmailRequest
    {
        /// <summary>
        /// Backing fields stay null until first read; each getter then makes an empty collection,
        /// so callers can Add without assigning first.
        /// </summary>
        private StringCollection _to;
        private StringCollection _cc;
        private StringCollection _bcc;
        private Collection<AttachmentDescriptor> _attachments;

        public StringCollection To
        {
            get { return _to ?? (_to = new StringCollection()); }
            // Setting null is allowed; the next read hands out a new empty collection instead of
            // null.
            set { _to = value; }
        }

        public StringCollection CC
        {
            get { return _cc ?? (_cc = new StringCollection()); }
            set { _cc = value; }
        }

        public StringCollection Bcc
        {
            get { return _bcc ?? (_bcc = new StringCollection()); }
            set { _bcc = value; }
        }

        public string Subject { get; set; }

        public string Body { get; set; }

        public bool IsBodyHtml { get; set; }

        public Collection<AttachmentDescriptor> Attachments
        {
            get { return _attachments ?? (_attachments = new Collection<AttachmentDescriptor>()); }
            set { _attachments = value; }
        }
    }
}
