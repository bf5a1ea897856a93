/*
 * Plain holders for what commands return and what searches take, each implementing the empty
 * IEntity marker. Program.Convert builds any of them from typed "name=value;name=value" text by
 * public field name. Program.Format prints them back the same way and leaves out null fields, so a
 * field's name is also what a user types and reads.
 */
using System;

namespace BribeVio
{
    /// <summary>
    /// What CmdLet.ExecuteCmdlet makes of a command's output; each entity holds the fields one
    /// kind of command gives.
    /// </summary>
    interface IEntity
    {
    }

    class EWSPermissionEntity : IEntity
    {
        public string sInternalUrl;
    }

    class DiscoveryPermissionEntity : IEntity
    {
        public string sUserName;
    }

    class OrganizationPermissionEntity : IEntity
    {
        public string sUserName;
    }

    class ImpersonationPermissionEntity : IEntity
    {
        public string sUserName;
    }

    class ImpersonationRoleGroupEntity : IEntity
    {
        public string[] ImpersonationRoleGroupName;
    }

    class ExchangeVersionEntity : IEntity
    {
        public string sVersion;
    }

    class ExchangeServerEntity : IEntity
    {
        public string[] sDomainName;
        public string[] sServerName;
        public string[] sServerRole;
        public string[] sVersion;
    }

    class RecoveryDBEntity : IEntity
    {
        public string sRecoveryDB;
        public string sServerName;
    }

    class RDBEntityCollection : IEntity
    {
        public RecoveryDBEntity[] arrRDBEntity;
    }

    class MailBoxDataBaseEntity : IEntity
    {
        public string[] arrDatabaseName;
        public string[] arrServerName;
    }

    class MailBoxEntity : IEntity
    {
        public string Name;
        public string SMTPAddress;
        public string sServerName;
    }

    class MailBoxCollection : IEntity
    {
        public string[] arrMailBoxes;
        public string[] arrSMTPAddress;
        public string[] arrServerName;
    }

    class FolderNamesEntity : IEntity
    {
        public string[] sArrFolders;
    }

    /// <summary>
    /// A mailbox's SMTP address and display name. EWS's own EmailAddress cannot be an IEntity, so
    /// the tool keeps its own.
    /// </summary>
    class EmailAddress : IEntity
    {
        public string Address;
        public string Name;
    }

    class EmailEntity : IEntity
    {
        public string Id;
        public string Subject;
        public string Body;
        public string FromAddress;
        public string FromName;
        public string ReceivedByAddress;
        public string ReceivedByName;
        /// <summary>
        /// Utility.CopyEmailRecipients fills these three lists with an empty array, never null,
        /// when EWS gives no addresses; Format prints each list as its addresses joined by commas,
        /// without names.
        /// </summary>
        public EmailAddress[] ToRecipients;
        public EmailAddress[] CcRecipients;
        public EmailAddress[] BccRecipients;
        public string ParentFolderId;
        public string ParentFolderName;
        /// <summary>
        /// Format prints a nested entity inside braces, such as OriginalMailBox={SMTPAddress=a@x}
        /// when only that field is set.
        /// </summary>
        public MailBoxEntity OriginalMailBox;
        public string Culture;
        public string Importance;
        public bool HasAttachments;
        public DateTime DateTimeCreated;
        public DateTime DateTimeReceived;
        public DateTime DateTimeSent;
        public string LastModifiedName;
        public DateTime LastModifiedTime;
    }

    /// <summary>
    /// The criteria of a search. An empty string, or a list holding one empty string, is no
    /// criterion; unset dates stay default(DateTime).
    /// </summary>
    class SearchRecoveryDBEntity : IEntity
    {
        public string recoveryDBName = "";
        public string recoveryMailboxName = "";
        public string subject = "";
        public string Body = "";
        /// <summary>
        /// Typed as "Senders=a@x,b@x" inside the entity text, Convert splits on commas with no
        /// trimming and gives { "a@x", "b@x" }; a pair "Senders=" gives { "" }, the same as no
        /// criterion.
        /// </summary>
        public string[] Senders = { "" };
        public string[] Recipients = { "" };
        /// <summary>
        /// Convert parses typed dates with DateTime.Parse under the invariant culture, so the order
        /// of month and day does not follow the machine's settings.
        /// </summary>
        public DateTime startDate;
        public DateTime endDate;
        /// <summary>
        /// Given as "arrSourceMailboxesEntity=a,b", Convert fills only arrMailBoxes with { "a", "b"
        /// }, and arrSMTPAddress and arrServerName stay null. A value holding ';' is cut at that
        /// ';', because Convert splits the pairs first.
        /// </summary>
        public MailBoxCollection arrSourceMailboxesEntity = new MailBoxCollection();
    }

    class SearchRecoveryDBResultEntity : IEntity
    {
        public string Alias;
        public string DisplayName;
        public string DistinguishedName;
        public string EndTime;
        public string Identity;
        public string MailboxSize;
    }

    class RestoreMailboxEntity : IEntity
    {
        public string sRequestId;
    }

    class MailboxRestoreRequestEntity : IEntity
    {
        public string sStatus;
        public string sPercentComplete;
    }

    class NewMailboxRepairRequestDetectEntity : IEntity
    {
        public string rdbName;
        public string requestID;
    }

    class NewMailboxRepairRequestEntity : IEntity
    {
        public string rdbName;
        public string requestID;
    }

    class GetEventLogEntity : IEntity
    {
        public string computerName;
        public string instanceID;
    }
}
