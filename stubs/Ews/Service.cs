// Stands in for the EWS Managed API (no EWS client library is served here): the service with its
// credentials, impersonation and tracing, and the service calls (FindFolders, FindItems,
// CopyItems), working over the stand-in organization's mailbox folders.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2007_SP1, Exchange2010, Exchange2010_SP1, Exchange2010_SP2, Exchange2013 }

    public enum ConnectingIdType { SmtpAddress }

    public enum ServiceResult { Success, Warning, Error }

    public interface ITraceListener
    {
        void Trace(string traceType, string traceMessage);
    }

    /// <summary>User name and password. Nothing in the stand-in organization checks them.</summary>
    public class WebCredentials
    {
        public WebCredentials(string username, string password) { }

        public WebCredentials(string username, string password, string domain) { }
    }

    /// <summary>The mailbox the service acts as; well-known folder ids are taken in it.</summary>
    public class ImpersonatedUserId
    {
        internal readonly string Address;

        public ImpersonatedUserId(ConnectingIdType idType, string id) { Address = id; }
    }

    /// <summary>An SMTP address naming a mailbox.</summary>
    public class Mailbox
    {
        internal readonly string Address;

        Mailbox(string address) { Address = address; }

        public static implicit operator Mailbox(string smtpAddress) { return new Mailbox(smtpAddress); }
    }

    public class ExchangeService
    {
        public ExchangeService(ExchangeVersion requestedServerVersion)
        {
            RequestedServerVersion = requestedServerVersion;
        }

        public ExchangeVersion RequestedServerVersion { get; private set; }
        public Uri Url { get; set; }
        public WebCredentials Credentials { get; set; }
        public ImpersonatedUserId ImpersonatedUserId { get; set; }
        public ITraceListener TraceListener { get; set; }
        public bool TraceEnabled { get; set; }

        public FindFoldersResults FindFolders(FolderId parentFolderId, FolderView view)
        {
            return FindFolders(parentFolderId, null, view);
        }

        /// <summary>
        /// The folders below parentFolderId that match the filter (all when it is null): the
        /// children, or with FolderTraversal.Deep every descendant, parents before children,
        /// names in ordinal order. At most view's page size are returned.
        /// </summary>
        public FindFoldersResults FindFolders(FolderId parentFolderId, SearchFilter searchFilter, FolderView view)
        {
            FolderLocation parent = Store.ResolveFolder(this, parentFolderId);
            Trace("FindFolders " + parent.Id);
            List<Folder> found = new List<Folder>();
            AddFolders(parent, view.Traversal == FolderTraversal.Deep, searchFilter, view.PageSize, found);
            return new FindFoldersResults(found);
        }

        void AddFolders(FolderLocation parent, bool deep, SearchFilter searchFilter, int pageSize, List<Folder> found)
        {
            string[] dirs = Directory.GetDirectories(parent.Dir);
            Array.Sort(dirs, StringComparer.Ordinal);
            foreach (string dir in dirs)
            {
                if (found.Count >= pageSize)
                    return;
                FolderLocation child = parent.Child(Path.GetFileName(dir));
                Folder folder = Folder.At(this, child);
                if (searchFilter == null || searchFilter.Matches(folder))
                    found.Add(folder);
                if (deep)
                    AddFolders(child, deep, searchFilter, pageSize, found);
            }
        }

        /// <summary>The messages (*.eml files) in one folder, in ordinal file name order, loaded.</summary>
        public FindItemsResults<Item> FindItems(FolderId parentFolderId, ItemView view)
        {
            FolderLocation folder = Store.ResolveFolder(this, parentFolderId);
            Trace("FindItems " + folder.Id);
            string[] files = Directory.GetFiles(folder.Dir);
            Array.Sort(files, StringComparer.Ordinal);
            List<Item> items = new List<Item>();
            foreach (string file in files)
            {
                if (items.Count >= view.PageSize)
                    break;
                if (!file.EndsWith(".eml", StringComparison.OrdinalIgnoreCase))
                    continue;
                ItemLocation location = new ItemLocation();
                location.Folder = folder;
                location.File = file;
                location.Id = folder.ItemId(Path.GetFileName(file));
                EmailMessage message = new EmailMessage(this);
                message.Read(location);
                items.Add(message);
            }
            return new FindItemsResults<Item>(items);
        }

        /// <summary>
        /// Copies each message file, under a new name, into the destination folder (which may be
        /// in another mailbox). One response per id, in order: Error (traced) for an id whose file is
        /// not there. A destination that cannot be found throws.
        /// </summary>
        public ServiceResponseCollection<MoveCopyItemResponse> CopyItems(IEnumerable<ItemId> itemIds, FolderId destinationFolderId)
        {
            FolderLocation destination = Store.ResolveFolder(this, destinationFolderId);
            List<ItemId> ids = new List<ItemId>(itemIds);
            List<string> names = new List<string>();
            foreach (ItemId id in ids)
                names.Add(id == null ? "(null)" : id.UniqueId);
            Trace("CopyItems " + string.Join(",", names) + " to " + destination.Id);
            List<MoveCopyItemResponse> responses = new List<MoveCopyItemResponse>();
            foreach (ItemId id in ids)
            {
                try
                {
                    ItemLocation source = Store.ResolveItem(id);
                    if (!File.Exists(source.File))
                        throw new Exception("The item '" + id.UniqueId + "' was not found in the store.");
                    File.Copy(source.File, Path.Combine(destination.Dir, Store.NewFileName()));
                    responses.Add(new MoveCopyItemResponse(ServiceResult.Success));
                }
                catch (Exception e) { Trace("CopyItems " + e.Message); responses.Add(new MoveCopyItemResponse(ServiceResult.Error)); }
            }
            return new ServiceResponseCollection<MoveCopyItemResponse>(responses);
        }

        internal void Trace(string message)
        {
            if (TraceEnabled && TraceListener != null)
                TraceListener.Trace("EwsRequest", message);
        }
    }

    public class FindFoldersResults : IEnumerable<Folder>
    {
        readonly List<Folder> folders;

        internal FindFoldersResults(List<Folder> folders) { this.folders = folders; }

        public IEnumerator<Folder> GetEnumerator() => folders.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class FindItemsResults<TItem> where TItem : Item
    {
        internal FindItemsResults(IList<TItem> items) { Items = new Collection<TItem>(items); }

        public Collection<TItem> Items { get; private set; }
    }

    public class MoveCopyItemResponse
    {
        internal MoveCopyItemResponse(ServiceResult result)
        {
            Result = result;
        }

        public ServiceResult Result { get; private set; }
    }

    public class ServiceResponseCollection<TResponse> : IEnumerable<TResponse>
    {
        readonly List<TResponse> responses;

        internal ServiceResponseCollection(List<TResponse> responses) { this.responses = responses; }

        public IEnumerator<TResponse> GetEnumerator() => responses.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
