// Stands in for the EWS Managed API (no EWS client library is served here): property
// definitions, property sets and item views. Over the stand-in organization's mailbox folders a
// message is always read whole, its body as text, so a property set chooses nothing.
namespace Microsoft.Exchange.WebServices.Data
{
    public enum BasePropertySet { IdOnly }

    public enum BodyType { Text }

    public enum MapiPropertyType { Integer, IntegerArray }

    /// <summary>A token naming a property.</summary>
    public class PropertyDefinitionBase
    {
        internal PropertyDefinitionBase() { }
    }

    /// <summary>A MAPI property by tag, set on a message with SetExtendedProperty.</summary>
    public class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        public ExtendedPropertyDefinition(int tag, MapiPropertyType mapiType) { MapiType = mapiType; }

        public MapiPropertyType MapiType { get; private set; }
    }

    /// <summary>
    /// The properties to load. Every property is loaded whatever the set names, the body as text.
    /// </summary>
    public class PropertySet
    {
        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties) { }

        public PropertySet(params PropertyDefinitionBase[] additionalProperties) { }

        public BodyType RequestedBodyType { get; set; }
    }

    public class ItemView
    {
        internal readonly int PageSize;

        public ItemView(int pageSize) { PageSize = pageSize; }

        public PropertySet PropertySet { get; set; }
    }

    public static class ItemSchema
    {
        public static readonly PropertyDefinitionBase Id = new PropertyDefinitionBase();
        public static readonly PropertyDefinitionBase ParentFolderId = new PropertyDefinitionBase();
        public static readonly PropertyDefinitionBase Subject = new PropertyDefinitionBase();
        public static readonly PropertyDefinitionBase Body = new PropertyDefinitionBase();
        public static readonly PropertyDefinitionBase HasAttachments = new PropertyDefinitionBase();
        public static readonly PropertyDefinitionBase Attachments = new PropertyDefinitionBase();
        public static readonly PropertyDefinitionBase Importance = new PropertyDefinitionBase();
        public static readonly PropertyDefinitionBase Culture = new PropertyDefinitionBase();
        public static readonly PropertyDefinitionBase LastModifiedName = new PropertyDefinitionBase();
        public static readonly PropertyDefinitionBase LastModifiedTime = new PropertyDefinitionBase();
        public static readonly PropertyDefinitionBase DateTimeCreated = new PropertyDefinitionBase();
        public static readonly PropertyDefinitionBase DateTimeReceived = new PropertyDefinitionBase();
        public static readonly PropertyDefinitionBase DateTimeSent = new PropertyDefinitionBase();
        public static readonly PropertyDefinitionBase MimeContent = new PropertyDefinitionBase();
    }

    public static class EmailMessageSchema
    {
        public static readonly PropertyDefinitionBase ToRecipients = new PropertyDefinitionBase();
        public static readonly PropertyDefinitionBase CcRecipients = new PropertyDefinitionBase();
        public static readonly PropertyDefinitionBase BccRecipients = new PropertyDefinitionBase();
        public static readonly PropertyDefinitionBase From = new PropertyDefinitionBase();
        public static readonly PropertyDefinitionBase Sender = new PropertyDefinitionBase();
        public static readonly PropertyDefinitionBase ReceivedBy = new PropertyDefinitionBase();
    }

    public static class FolderSchema
    {
        public static readonly PropertyDefinitionBase DisplayName = new PropertyDefinitionBase();
    }
}
