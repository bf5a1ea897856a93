/*
 * Stages one PowerShell command together with a CmdLetName that says which kind of command it is.
 * EMSCmdLet owns a single list: SetCommand empties it and adds the new command, GetCommands hands
 * out that same list object, and Clear empties it. Staging a new command therefore drops the
 * previous one.
 */
using System.Collections.Generic;
using System.Management.Automation.Runspaces;

namespace BribeVio
{
    enum CmdLetName
    {
        CheckEWSPermission,
        CheckDiscoveryManagementPermissions,
        CheckOrganizationManagementPermissions,
        CheckImpersonationPermissions,
        CheckExchangeVersion,
        CreateRecoveryDB,
        IsExistingRecoveryDB,
        ListRecoveryDBs,
        MountDatabase,
        DisMountDatabase,
        RemoveMailBoxRDB,
        PrepareDBWithEseUtil,
        GetSMTPAddress,
        GetMailBoxes,
        GetExchangeMailBoxes,
        GetMailBoxDatabase,
        GetMailBoxFolders,
        GetExchangeServers,
        GetExchangeDomainNames,
        GetApplicationRoleGroup,
        SearchMailboxes,
        SearchRecoveryDB,
        RestoreMailBox,
        MailboxRestoreRequestStatistics,
        RemoveMailboxRestoreRequest,
        MailboxRepairRequestDetect,
        MailboxRepairRequest,
        GetEventLog,
        ResetSearchIndex,
        NewMailBox
    }

    enum AttachmentStatus
    {
        with,
        without,
        withAndwithout
    }

    /// <summary>
    /// One Exchange Management Shell command staged for CmdLet.ExecuteCmdlet, with the name that
    /// tells ExecuteCmdlet how to read its output.
    /// </summary>
    class EMSCmdLet
    {
        /// <summary>
        /// Holds one command after SetCommand; it can grow only if a caller adds to the list that
        /// GetCommands returns.
        /// </summary>
        List<Command> arrCommands = new List<Command>();

        public CmdLetName CmdletName { get; set; }

        public void SetCommand(Command cmd)
        {
            arrCommands.Clear();
            arrCommands.Add(cmd);
        }

        public List<Command> GetCommands()
        {
            // Returns the field itself, so a caller's changes to this list change what is staged
            // here.
            return arrCommands;
        }

        public void Clear()
        {
            arrCommands.Clear();
        }
    }
}
