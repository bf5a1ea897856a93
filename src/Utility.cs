using System;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation;
using System.Resources;

namespace BribeVio
{
    class Utility
    {
        static ResourceManager resourceManager = new ResourceManager("BribeVio.Strings", typeof(Utility).Assembly);

        public static string GetString(string sName)
        {
            return resourceManager.GetString(sName);
        }

        /// <summary>
        /// System mailboxes by display name: the discovery mailbox and the "Microsoft Exchange"
        /// system, federation and migration mailboxes.
        /// </summary>
        public static bool IsSystemMailBox(string sDisplayName)
        {
            if (sDisplayName == null)
                return false;
            return sDisplayName.StartsWith("SystemMailbox{") || sDisplayName.StartsWith("Microsoft Exchange")
                || sDisplayName.StartsWith("DiscoverySearchMailbox") || sDisplayName == "Discovery Search Mailbox";
        }

        public static bool IsSystemMailBox(string sSMTPAddress, string sDisplayName)
        {
            if (sSMTPAddress != null)
            {
                string[] arrPrefixes = { "SystemMailbox{", "DiscoverySearchMailbox{", "FederatedEmail.", "Migration." };
                foreach (string sPrefix in arrPrefixes)
                {
                    if (sSMTPAddress.StartsWith(sPrefix, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return IsSystemMailBox(sDisplayName);
        }

        public static void CopyEmailRecipients(Microsoft.Exchange.WebServices.Data.EmailMessage iEmailMessage, EmailEntity iEmailEntity)
        {
            iEmailEntity.ToRecipients = CopyAddresses(iEmailMessage.ToRecipients);
            iEmailEntity.CcRecipients = CopyAddresses(iEmailMessage.CcRecipients);
            iEmailEntity.BccRecipients = CopyAddresses(iEmailMessage.BccRecipients);
        }

        static EmailAddress[] CopyAddresses(IEnumerable<Microsoft.Exchange.WebServices.Data.EmailAddress> arrAddresses)
        {
            List<EmailAddress> list = new List<EmailAddress>();
            if (arrAddresses != null)
            {
                foreach (Microsoft.Exchange.WebServices.Data.EmailAddress address in arrAddresses)
                {
                    EmailAddress iEmailAddress = new EmailAddress();
                    iEmailAddress.Address = address.Address;
                    iEmailAddress.Name = address.Name;
                    list.Add(iEmailAddress);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// The base name of the transaction logs in a folder: the first three letters of a log file
        /// name, such as E00 for E00.log and E0000000001.log. "" when the folder holds no log.
        /// </summary>
        public static string GetLogfileBaseName(string sLogFolderPath)
        {
            string sBaseName = "";
            try
            {
                foreach (string sFile in Directory.GetFiles(sLogFolderPath, "*.log"))
                {
                    string sName = Path.GetFileNameWithoutExtension(sFile);
                    if (sName.Length >= 3)
                    {
                        sBaseName = sName.Substring(0, 3);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("GetLogfileBaseName", e);
                SeldaraTrace.Trace("GetLogfileBaseName: sLogFolderPath=", sLogFolderPath);
                throw e;
            }
            return sBaseName;
        }

        /// <summary>
        /// Asks Active Directory, through PowerShell's ActiveDirectory module, whether the user is
        /// a member of the group, directly or through nested groups. A "DOMAIN\user" name is
        /// compared by its user part.
        /// </summary>
        public static bool ValidateUserGroupMembership(string sUser, string sGroup, string sDomain)
        {
            bool bRetVal = false;
            try
            {
                string sSamAccountName = sUser.Substring(sUser.IndexOf('\\') + 1);
                using (PowerShell ps = PowerShell.Create())
                {
                    ps.AddCommand("Import-Module").AddParameter("Name", "ActiveDirectory");
                    ps.AddStatement().AddCommand("Get-ADGroupMember").AddParameter("Identity", sGroup).AddParameter("Recursive").AddParameter("Server", sDomain);
                    foreach (PSObject member in ps.Invoke())
                    {
                        if (member.Properties["SamAccountName"].Value.ToString().Equals(sSamAccountName, StringComparison.OrdinalIgnoreCase))
                        {
                            bRetVal = true;
                            break;
                        }
                    }
                    if (ps.HadErrors && ps.Streams.Error.Count > 0)
                    {
                        throw new Exception(ps.Streams.Error[0].ToString());
                    }
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("ValidateUserGroupMembership", e);
                SeldaraTrace.Trace("ValidateUserGroupMembership: sUser=", sUser, ",sGroup=", sGroup, ",sDomain=", sDomain);
                throw e;
            }
            return bRetVal;
        }

        /// <summary>
        /// Clears the checkpoint, log and reserve files of an earlier mount from the database
        /// folder, so that the recovery database starts from the database file alone. The paths
        /// are the mailbox server's, as the account of the mail server credentials reaches them.
        /// </summary>
        public static void CleanDatabaseFolder(string sDomain, string sUser, string sPassword, string sServerName, string sEdbFilePath, string sLogFolderPath)
        {
            try
            {
                string sDBFolder = Path.GetDirectoryName(sEdbFilePath);
                string[] arrPatterns = { "*.chk", "*.log", "*.jrs" };
                foreach (string sPattern in arrPatterns)
                {
                    foreach (string sFile in Directory.GetFiles(sDBFolder, sPattern))
                    {
                        File.Delete(sFile);
                    }
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("CleanDatabaseFolder", e);
                SeldaraTrace.Trace("CleanDatabaseFolder: sDomain=", sDomain, ",sUser=", sUser, ",sServerName=", sServerName, ",sEdbFilePath=", sEdbFilePath, ",sLogFolderPath=", sLogFolderPath);
                throw e;
            }
        }

        /// <summary>
        /// Makes a fresh folder for the recovery database's own logs under the given log folder and
        /// returns it.
        /// </summary>
        public static string CreateFolder(string sDomain, string sUser, string sPassword, string sServerName, string sFolderPath)
        {
            string sNewFolder = sFolderPath.TrimEnd('\\', '/') + "/RDB_Logs_" + DateTime.Now.ToString("yyyyMMddHHmmss");
            try
            {
                Directory.CreateDirectory(sNewFolder);
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("CreateFolder", e);
                SeldaraTrace.Trace("CreateFolder: sDomain=", sDomain, ",sUser=", sUser, ",sServerName=", sServerName, ",sFolderPath=", sFolderPath);
                throw e;
            }
            return sNewFolder;
        }
    }
}
