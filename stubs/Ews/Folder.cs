// Stands in for the EWS Managed API (no EWS client library is served here): folders, folder
// ids, folder views and search filters, working over the stand-in organization's mailbox
// folders (a folder is a directory named by its display name).
using System;
using System.IO;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum WellKnownFolderName { MsgFolderRoot = 0, Calendar = 1, Contacts, DeletedItems, Drafts, Inbox, JunkEmail, Journal, Notes, Outbox, SentItems, Tasks }

    public enum FolderTraversal { Shallow, Deep }

    public enum DeleteMode { HardDelete }

    /// <summary>
    /// A folder's id, "&lt;smtp&gt;/&lt;folder path&gt;". One made from a WellKnownFolderName
    /// has no UniqueId (null): it is taken in the mailbox impersonated when it is used.
    /// </summary>
    public class FolderId
    {
        internal readonly WellKnownFolderName? WellKnown;

        internal FolderId(string uniqueId) { UniqueId = uniqueId; }

        FolderId(WellKnownFolderName wellKnown) { WellKnown = wellKnown; }

        public string UniqueId { get; private set; }

        public static implicit operator FolderId(WellKnownFolderName folderName) { return new FolderId(folderName); }
    }

    public class FolderView
    {
        internal readonly int PageSize;

        public FolderView(int pageSize) { PageSize = pageSize; }

        public FolderTraversal Traversal { get; set; }
    }

    /// <summary>Restrictions on FolderSchema.DisplayName; other properties are not supported.</summary>
    public abstract class SearchFilter
    {
        readonly string value;

        SearchFilter(PropertyDefinitionBase property, string value)
        {
            this.value = value ?? "";
        }

        internal abstract bool Matches(Folder folder);

        /// <summary>The display name equals the value exactly (ordinal, case-sensitive).</summary>
        public sealed class IsEqualTo : SearchFilter
        {
            public IsEqualTo(PropertyDefinitionBase propertyDefinition, object value)
                : base(propertyDefinition, value == null ? null : value.ToString()) { }

            internal override bool Matches(Folder folder)
            {
                return string.Equals(folder.DisplayName, value, StringComparison.Ordinal);
            }
        }

        /// <summary>The display name contains the value, ignoring case.</summary>
        public sealed class ContainsSubstring : SearchFilter
        {
            public ContainsSubstring(PropertyDefinitionBase propertyDefinition, string value)
                : base(propertyDefinition, value) { }

            internal override bool Matches(Folder folder)
            {
                return folder.DisplayName != null && folder.DisplayName.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }
    }

    /// <summary>A mail folder: a directory in a mailbox's folder tree.</summary>
    public class Folder
    {
        readonly ExchangeService service;

        public Folder(ExchangeService service) { this.service = service; }

        public string DisplayName { get; set; }
        public FolderId Id { get; private set; }

        /// <summary>The parent's id; null for the message folder root.</summary>
        public FolderId ParentFolderId { get; private set; }

        /// <summary>The folder an id names (null for a null id). Throws if it does not exist.</summary>
        public static Folder Bind(ExchangeService service, FolderId id)
        {
            if (id == null)
                return null;
            FolderLocation location = Store.ResolveFolder(service, id);
            service.Trace("GetFolder " + location.Id);
            return At(service, location);
        }

        /// <summary>
        /// Creates the folder as a child of parentFolderId (in whatever mailbox that id names).
        /// Throws if a folder of that name is already there.
        /// </summary>
        public void Save(FolderId parentFolderId)
        {
            FolderLocation parent = Store.ResolveFolder(service, parentFolderId);
            FolderLocation location = parent.Child(DisplayName);
            service.Trace("CreateFolder " + location.Id);
            if (Directory.Exists(location.Dir) || File.Exists(location.Dir))
                throw new Exception("A folder named '" + DisplayName + "' already exists in '" + parent.Id + "'.");
            Directory.CreateDirectory(location.Dir);
            Id = new FolderId(location.Id);
            ParentFolderId = new FolderId(parent.Id);
        }

        /// <summary>
        /// Removes the folder with all its folders and messages. Throws for a folder that is gone.
        /// </summary>
        public void Delete(DeleteMode deleteMode)
        {
            FolderLocation location = Store.ResolveFolder(service, Id);
            service.Trace("DeleteFolder " + location.Id);
            Directory.Delete(location.Dir, true);
        }

        internal static Folder At(ExchangeService service, FolderLocation location)
        {
            Folder folder = new Folder(service);
            folder.Id = new FolderId(location.Id);
            if (location.Rel == "")
            {
                folder.DisplayName = Store.RootDisplayName;
                return folder;
            }
            int slash = location.Rel.LastIndexOf('/');
            folder.DisplayName = location.Rel.Substring(slash + 1);
            folder.ParentFolderId = new FolderId(location.Smtp + "/" + (slash < 0 ? "" : location.Rel.Substring(0, slash)));
            return folder;
        }
    }
}
