// Stands in for the EWS Managed API (no EWS client library is served here): items, messages,
// addresses and attachments, working over the stand-in organization's mailbox folders (a message
// is one *.eml MIME file, read and written with MimeKit).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MimeKit;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum Importance { Low, Normal, High }

    /// <summary>A message's id, "&lt;smtp&gt;/&lt;folder path&gt;/&lt;file&gt;.eml".</summary>
    public class ItemId
    {
        public ItemId(string uniqueId) { UniqueId = uniqueId; }

        public string UniqueId { get; private set; }
    }

    public class MessageBody
    {
        internal MessageBody(string text) { Text = text; }

        public string Text { get; private set; }
    }

    public class MimeContent
    {
        public MimeContent(string characterSet, byte[] content) { Content = content; }

        public byte[] Content { get; private set; }
    }

    public class EmailAddress
    {
        internal EmailAddress(string name, string address)
        {
            Name = name;
            Address = address;
        }

        public string Name { get; private set; }
        public string Address { get; private set; }
    }

    public class EmailAddressCollection : IEnumerable<EmailAddress>
    {
        readonly List<EmailAddress> addresses;

        internal EmailAddressCollection(List<EmailAddress> addresses) { this.addresses = addresses; }

        public IEnumerator<EmailAddress> GetEnumerator() => addresses.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>An attachment; an attached message is one of these, not a FileAttachment.</summary>
    public class Attachment
    {
        internal Attachment(string name) { Name = name; }

        public string Name { get; private set; }
    }

    /// <summary>An attached file: a MIME part of the message.</summary>
    public class FileAttachment : Attachment
    {
        readonly ExchangeService service;
        readonly string itemId;
        readonly MimePart part;

        internal FileAttachment(ExchangeService service, string itemId, MimePart part)
            : base(part.FileName ?? "attachment")
        {
            this.service = service;
            this.itemId = itemId;
            this.part = part;
        }

        /// <summary>The content is read with the message, so this only records the request.</summary>
        public void Load() { service.Trace("GetAttachment " + itemId + " " + Name); }

        /// <summary>Writes the decoded content bytes to the stream.</summary>
        public void Load(Stream stream)
        {
            service.Trace("GetAttachment " + itemId + " " + Name);
            if (part.Content != null)
                part.Content.DecodeTo(stream);
            stream.Flush();
        }
    }

    public class AttachmentCollection : IEnumerable<Attachment>
    {
        readonly List<Attachment> attachments;

        internal AttachmentCollection(List<Attachment> attachments) { this.attachments = attachments; }

        public IEnumerator<Attachment> GetEnumerator() => attachments.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// An item read from its .eml file. The MIME Date is DateTimeSent, DateTimeReceived and
    /// DateTimeCreated; LastModifiedTime is the file's last write time; LastModifiedName is null.
    /// </summary>
    public class Item
    {
        internal readonly ExchangeService Service;

        internal Item(ExchangeService service) { Service = service; }

        public ItemId Id { get; internal set; }
        public FolderId ParentFolderId { get; internal set; }
        public string Subject { get; private set; }
        public MessageBody Body { get; private set; }
        public bool HasAttachments { get; private set; }
        public AttachmentCollection Attachments { get; private set; }
        public Importance Importance { get; private set; }
        public string Culture { get; private set; }
        public string LastModifiedName { get; private set; }
        public DateTime LastModifiedTime { get; private set; }
        public DateTime DateTimeCreated { get; private set; }
        public DateTime DateTimeReceived { get; private set; }
        public DateTime DateTimeSent { get; private set; }
        public MimeContent MimeContent { get; set; }

        /// <summary>Reads the item's file again and fills every property. Throws if it is gone.</summary>
        public void Load(PropertySet propertySet)
        {
            ItemLocation location = Store.ResolveItem(Id);
            Service.Trace("GetItem " + location.Id);
            Read(location);
        }

        internal void Read(ItemLocation location)
        {
            if (!File.Exists(location.File))
                throw new Exception("The item '" + location.Id + "' was not found in the store.");
            byte[] bytes = File.ReadAllBytes(location.File);
            MimeMessage message;
            using (MemoryStream stream = new MemoryStream(bytes))
                message = MimeMessage.Load(stream);

            Id = new ItemId(location.Id);
            ParentFolderId = new FolderId(location.Folder.Id);
            MimeContent = new MimeContent("utf-8", bytes);
            Subject = message.Subject;
            Body = new MessageBody(BodyText(message));

            List<Attachment> attachments = new List<Attachment>();
            foreach (MimeEntity entity in message.BodyParts)
            {
                MessagePart attachedMessage = entity as MessagePart;
                MimePart part = entity as MimePart;
                if (attachedMessage != null)
                    attachments.Add(new Attachment(attachedMessage.Message != null && attachedMessage.Message.Subject != null ? attachedMessage.Message.Subject : "message"));
                else if (part != null && (part.IsAttachment || part.FileName != null))
                    attachments.Add(new FileAttachment(Service, location.Id, part));
            }
            Attachments = new AttachmentCollection(attachments);
            HasAttachments = attachments.Count > 0;

            Importance = message.Importance == MessageImportance.High ? Importance.High : message.Importance == MessageImportance.Low ? Importance.Low : Importance.Normal;

            // MimeKit keeps Content-* headers on the body entity.
            string language = message.Headers["Content-Language"] ?? (message.Body == null ? null : message.Body.Headers["Content-Language"]);
            Culture = string.IsNullOrWhiteSpace(language) ? null : language.Trim();
            LastModifiedName = null;
            LastModifiedTime = File.GetLastWriteTime(location.File);
            DateTime date = message.Date == DateTimeOffset.MinValue ? LastModifiedTime : message.Date.LocalDateTime;
            DateTimeCreated = date;
            DateTimeReceived = date;
            DateTimeSent = date;
            Fill(message);
        }

        internal virtual void Fill(MimeMessage message) { }

        // The body as text, the only body type the callers ask for; an HTML-only body comes as it is.
        static string BodyText(MimeMessage message)
        {
            return message.TextBody ?? message.HtmlBody ?? "";
        }
    }

    /// <summary>A message; ReceivedBy is the first To recipient, Sender the Sender header or else From.</summary>
    public class EmailMessage : Item
    {
        readonly Dictionary<ExtendedPropertyDefinition, object> extendedProperties = new Dictionary<ExtendedPropertyDefinition, object>();

        public EmailMessage(ExchangeService service)
            : base(service) { }

        public EmailAddress From { get; private set; }
        public EmailAddress Sender { get; private set; }
        public EmailAddress ReceivedBy { get; private set; }
        public EmailAddressCollection ToRecipients { get; private set; }
        public EmailAddressCollection CcRecipients { get; private set; }
        public EmailAddressCollection BccRecipients { get; private set; }

        /// <summary>The message an id names, loaded. Throws if its file is not there.</summary>
        public static EmailMessage Bind(ExchangeService service, ItemId id, PropertySet propertySet)
        {
            ItemLocation location = Store.ResolveItem(id);
            service.Trace("GetItem " + location.Id);
            EmailMessage message = new EmailMessage(service);
            message.Read(location);
            return message;
        }

        /// <summary>
        /// Converted to the property's type as EWS converts it (an array type takes only an array)
        /// and kept on this object; the stand-in store has no MAPI properties.
        /// </summary>
        public void SetExtendedProperty(ExtendedPropertyDefinition extendedPropertyDefinition, object value)
        {
            if (extendedPropertyDefinition.MapiType == MapiPropertyType.IntegerArray && !(value is int[]))
                throw new ArgumentException("The value of an IntegerArray property must be an array of integers.", "value");
            if (extendedPropertyDefinition.MapiType == MapiPropertyType.Integer)
                value = Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
            extendedProperties[extendedPropertyDefinition] = value;
        }

        /// <summary>
        /// Writes MimeContent as a new, uniquely named .eml in the folder (in whatever mailbox the
        /// id names) and sets Id and ParentFolderId.
        /// </summary>
        public void Save(FolderId parentFolderId)
        {
            FolderLocation folder = Store.ResolveFolder(Service, parentFolderId);
            string fileName = Store.NewFileName();
            Service.Trace("CreateItem " + folder.ItemId(fileName));
            File.WriteAllBytes(Path.Combine(folder.Dir, fileName), MimeContent.Content);
            Id = new ItemId(folder.ItemId(fileName));
            ParentFolderId = new FolderId(folder.Id);
        }

        internal override void Fill(MimeMessage message)
        {
            ToRecipients = Addresses(message.To);
            CcRecipients = Addresses(message.Cc);
            BccRecipients = Addresses(message.Bcc);
            From = null;
            foreach (MailboxAddress mailbox in message.From.Mailboxes)
            {
                From = Address(mailbox);
                break;
            }
            Sender = message.Sender != null ? Address(message.Sender) : From;
            ReceivedBy = null;
            foreach (EmailAddress address in ToRecipients)
            {
                ReceivedBy = address;
                break;
            }
        }

        static EmailAddressCollection Addresses(InternetAddressList list)
        {
            List<EmailAddress> addresses = new List<EmailAddress>();
            foreach (MailboxAddress mailbox in list.Mailboxes)
                addresses.Add(Address(mailbox));
            return new EmailAddressCollection(addresses);
        }

        // As Exchange does, an address without a display name is its own name.
        static EmailAddress Address(MailboxAddress mailbox)
        {
            return new EmailAddress(string.IsNullOrEmpty(mailbox.Name) ? mailbox.Address : mailbox.Name, mailbox.Address);
        }
    }
}
