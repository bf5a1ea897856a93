// Stands in for the EWS Managed API (no EWS client library is served here): this part finds
// mailboxes, folders and messages in the stand-in organization's mailbox folders.
//
// Layout (see the organization notes): org.json in the working directory maps a mailbox's
// PrimarySmtpAddress to <EdbFilePath of its database>/<ExchangeGuid>/, the mailbox's message
// folder root. Folders are directories named by display name; messages are *.eml MIME files.
//
// Ids are plain and self-locating:
//   folder  "<smtp>/<folder path>"         e.g. "alice@contoso.local/Inbox/Projects" ("<smtp>/" is the root)
//   message "<smtp>/<folder path>/<file>"  e.g. "alice@contoso.local/Inbox/3f2a....eml"
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>A folder found on disk: the mailbox address, the path below the root and the directory.</summary>
    internal sealed class FolderLocation
    {
        internal string Smtp;
        internal string Rel;   // "" for the message folder root, else "Inbox/Projects"
        internal string Dir;

        internal string Id
        {
            get { return Smtp + "/" + Rel; }
        }

        internal FolderLocation Child(string name)
        {
            FolderLocation child = new FolderLocation();
            child.Smtp = Smtp;
            child.Rel = Rel == "" ? name : Rel + "/" + name;
            child.Dir = Path.Combine(Dir, name);
            return child;
        }

        internal string ItemId(string fileName)
        {
            return Rel == "" ? Smtp + "/" + fileName : Smtp + "/" + Rel + "/" + fileName;
        }
    }

    /// <summary>A message file: its folder, its full path and its id.</summary>
    internal sealed class ItemLocation
    {
        internal FolderLocation Folder;
        internal string File;
        internal string Id;
    }

    internal static class Store
    {
        internal const string RootDisplayName = "Top of Information Store";

        // Indexed by WellKnownFolderName; "" is the message folder root itself.
        static readonly string[] WellKnownNames =
        {
            "", "Calendar", "Contacts", "Deleted Items", "Drafts", "Inbox", "Junk Email",
            "Journal", "Notes", "Outbox", "Sent Items", "Tasks"
        };

        /// <summary>
        /// The folder a FolderId names. A well-known id is taken in the mailbox impersonated now
        /// and its directory is created if missing; any other folder must exist.
        /// </summary>
        internal static FolderLocation ResolveFolder(ExchangeService service, FolderId id)
        {
            FolderLocation location = new FolderLocation();
            if (id.WellKnown.HasValue)
            {
                if (service.ImpersonatedUserId == null)
                    throw new Exception("No mailbox is impersonated, so the well-known folder " + id.WellKnown.Value + " names no mailbox.");
                string root = MailboxRoot(service.ImpersonatedUserId.Address, out location.Smtp);
                location.Rel = WellKnownNames[(int)id.WellKnown.Value];
                location.Dir = location.Rel == "" ? root : Path.Combine(root, location.Rel);
                Directory.CreateDirectory(location.Dir);
                return location;
            }
            string uniqueId = id.UniqueId ?? "";
            int slash = uniqueId.IndexOf('/');
            if (slash <= 0)
                throw new Exception("The folder id '" + uniqueId + "' is malformed.");
            location.Rel = uniqueId.Substring(slash + 1).TrimEnd('/');
            string mailboxRoot = MailboxRoot(uniqueId.Substring(0, slash), out location.Smtp);
            location.Dir = location.Rel == "" ? mailboxRoot : Path.Combine(mailboxRoot, location.Rel);
            if (!Directory.Exists(location.Dir))
                throw new Exception("The folder '" + uniqueId + "' was not found in the store.");
            return location;
        }

        /// <summary>The file an ItemId names. Whether the file exists is left to the caller.</summary>
        internal static ItemLocation ResolveItem(ItemId id)
        {
            string uniqueId = id.UniqueId ?? "";
            int slash = uniqueId.IndexOf('/');
            int last = uniqueId.LastIndexOf('/');
            if (slash <= 0 || !uniqueId.EndsWith(".eml", StringComparison.OrdinalIgnoreCase))
                throw new Exception("The item id '" + uniqueId + "' is malformed.");
            FolderLocation folder = new FolderLocation();
            folder.Rel = last == slash ? "" : uniqueId.Substring(slash + 1, last - slash - 1);
            string fileName = uniqueId.Substring(last + 1);
            string root = MailboxRoot(uniqueId.Substring(0, slash), out folder.Smtp);
            folder.Dir = folder.Rel == "" ? root : Path.Combine(root, folder.Rel);
            ItemLocation item = new ItemLocation();
            item.Folder = folder;
            item.File = Path.Combine(folder.Dir, fileName);
            item.Id = folder.ItemId(fileName);
            return item;
        }

        /// <summary>
        /// The message folder root of a mailbox, read fresh from org.json; the directory is made if
        /// missing. The canonical address is the PrimarySmtpAddress as org.json spells it.
        /// </summary>
        internal static string MailboxRoot(string smtp, out string canonicalSmtp)
        {
            string orgFile = Path.GetFullPath("org.json");
            if (!File.Exists(orgFile))
                throw new Exception("The organization file " + orgFile + " does not exist.");
            using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(orgFile)))
            {
                foreach (JsonElement mailbox in Elements(doc.RootElement, "Mailboxes"))
                {
                    string address = Text(mailbox, "PrimarySmtpAddress");
                    if (address == null || !address.Equals(smtp, StringComparison.OrdinalIgnoreCase))
                        continue;
                    string guid = Text(mailbox, "ExchangeGuid");
                    string databaseName = Text(mailbox, "Database");
                    foreach (JsonElement database in Elements(doc.RootElement, "Databases"))
                    {
                        if (Text(database, "Name") != databaseName)
                            continue;
                        JsonElement mounted;
                        if (database.TryGetProperty("Mounted", out mounted) && mounted.ValueKind == JsonValueKind.False)
                            throw new Exception("The mailbox database " + databaseName + " of " + address + " is not mounted.");
                        string edb = Text(database, "EdbFilePath");
                        if (edb == null || guid == null)
                            break;
                        string root = Path.GetFullPath(Path.Combine(edb.Replace('\\', '/'), guid));
                        Directory.CreateDirectory(root);
                        canonicalSmtp = address;
                        return root;
                    }
                    throw new Exception("The mailbox " + address + " has no database with a file path in org.json.");
                }
            }
            throw new Exception("No mailbox in the organization has the SMTP address '" + smtp + "'.");
        }

        /// <summary>A new, unique file name for a message.</summary>
        internal static string NewFileName() { return Guid.NewGuid().ToString("N") + ".eml"; }

        // An array property; PowerShell's ConvertTo-Json may write a one-element array as the object.
        static IEnumerable<JsonElement> Elements(JsonElement parent, string name)
        {
            List<JsonElement> list = new List<JsonElement>();
            JsonElement value;
            if (parent.TryGetProperty(name, out value))
            {
                if (value.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement element in value.EnumerateArray())
                        list.Add(element);
                }
                else if (value.ValueKind == JsonValueKind.Object)
                    list.Add(value);
            }
            return list;
        }

        static string Text(JsonElement element, string name)
        {
            JsonElement value;
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.String)
                return value.GetString();
            return null;
        }
    }
}
