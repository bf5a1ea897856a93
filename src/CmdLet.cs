/*
 * Runs Exchange PowerShell commands for recovery databases, mailbox restores, searches, repair
 * requests and permission checks, and uses EWS to list, copy and download the messages they
 * produce. The command methods clear the shared filter sb, store a Command in cmdlet with a
 * CmdLetName, and call ExecuteCmdlet. ExecuteCmdlet runs it locally or remotely, filters the
 * output through Where-Object when sb is set, and maps the results into an entity picked by that
 * name. Initialize must run first: it sets the credentials ExecuteCmdlet checks and opens the EWS
 * service impersonating the Discovery Search Mailbox. Static fields hold the runspaces,
 * credentials, filter and service for every instance.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Text;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.Generic;
using System.Security;
using System.Data;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Principal;
using System.Linq;

using Microsoft.Exchange.WebServices.Data;

namespace BribeVio
{
    /// <summary>
    /// Per instance it holds only the EMSCmdLet being built and the well-known folder tables.
    /// Everything else it works with is static, so runspaces, credentials, the filter and the EWS
    /// service are shared across instances.
    /// </summary>
    class CmdLet
    {
        #region Variables

        public static bool IsMounted = false;
        /// <summary>
        /// Shell resource URI that GetRemoteRunSpace passes with the WSMan connection. It names the
        /// endpoint configuration the remote runspace opens against.
        /// </summary>
        public static string SHELL_URI = "http://schemas.microsoft.com/powershell/Microsoft.Exchange";
        /// <summary>
        /// Built by Initialize from the user name and password. ExecuteCmdlet refuses to run while
        /// this is null, GetRemoteRunSpace connects with it, and Initialize compares a new login
        /// against it.
        /// </summary>
        public static PSCredential credentials = null;
        /// <summary>
        /// Server name or FQDN stored by Initialize. It is the host of the remote PowerShell URI,
        /// and ExecuteCmdlet refuses to run while it is empty.
        /// </summary>
        public static string serverName = "";
        /// <summary>
        /// Plain user name and password kept by Initialize. When service is null, the EWS methods
        /// call Initialize again with these values.
        /// </summary>
        public static string username = "";
        /// <summary>
        /// Kept as a string because the EWS web credentials and a repeated Initialize call both
        /// take the password in that form.
        /// </summary>
        public static string password = "";
        /// <summary>
        /// Created lazily by GetRemoteRunSpace and then reused. Initialize sets it to null when the
        /// login check fails, so the next remote command reconnects.
        /// </summary>
        public static Runspace remoteRunspace = null;
        /// <summary>
        /// Created once by GetLocalRunSpace with the Exchange management snap-in. It runs most
        /// commands and every Where-Object filter from ApplyFilter.
        /// </summary>
        public static Runspace localrunspace = null;
        /// <summary>
        /// These three fields are written only while GetLocalRunSpace builds the local runspace for
        /// the first time.
        /// </summary>
        public static RunspaceConfiguration rsConfig = null;
        public static PSSnapInException snapInException = null;
        public static PSSnapInInfo info = null;
        /// <summary>
        /// WSMan settings for the remote runspace. They are built, together with serverUri, on the
        /// first GetRemoteRunSpace call after the runspace was null.
        /// </summary>
        public static WSManConnectionInfo connectionInfo = null;
        /// <summary>
        /// Filter that ExecuteCmdlet applies to pipeline output when it is non-null. Being static,
        /// it survives between calls. A method that runs a command without a filter resets it to
        /// null first, and a method that filters sets it after any helper call that could overwrite
        /// it.
        /// </summary>
        public static ScriptBlock sb = null;
        public static Uri serverUri = null;
        /// <summary>
        /// EWS service opened by Initialize, impersonating the Discovery Search Mailbox.
        /// RestoreEmailsToTarget and RestoreEmailsToOriginal switch the impersonated mailbox and
        /// set it back to sSMTPAddressDiscovery in their finally blocks.
        /// </summary>
        public static ExchangeService service = null;
        /// <summary>
        /// Address and display name of the Discovery Search Mailbox, filled by Initialize.
        /// Impersonation returns to the address. The display name is the Restore-Mailbox ID in
        /// SearchRecoveryDB and the restore target in SearchRecoveryDB2013.
        /// </summary>
        public static string sSMTPAddressDiscovery = string.Empty;
        public static string sSMTPAddressDiscoveryDisplayName = string.Empty;
        /// <summary>
        /// Domain passed to Utility.ValidateUserGroupMembership by the membership and impersonation
        /// checks.
        /// </summary>
        public static string sDomainName = string.Empty;
        /// <summary>
        /// Name of the top-level recovery folder shared by successive SearchRecoveryDB2013 calls.
        /// CreateRecoveryDB clears it, so the next search starts a new folder.
        /// </summary>
        public static string sRecoveryDBSession = string.Empty;
        /// <summary>
        /// Command under construction. Each command method replaces it with a new EMSCmdLet, and
        /// ExecuteCmdlet clears it after running.
        /// </summary>
        public EMSCmdLet cmdlet;
        /// <summary>
        /// Parallel arrays filled by setWellKnownFolders: the display string at index i belongs to
        /// the WellKnownFolderName value at index i.
        /// </summary>
        string[] sWellKnownFolders;
        int[] nWellKnownFolderNames;
        #endregion

        #region CmdLet Related
        /// <summary>
        /// Prepares a value for a single-quoted PowerShell string by doubling every character
        /// PowerShell accepts as a single quote: the ASCII one and the four typographic ones. A
        /// filter such as {$_.Name -eq '...'} then keeps the value as one literal. For example,
        /// it's becomes it''s, which PowerShell reads back as it's. A null input returns null, and
        /// other characters pass through unchanged.
        /// </summary>
        private static string EscapeScriptLiteral(string value)
        {
            if (value == null)
                return null;
            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                escaped.Append(c);
                // Each quote is appended a second time right after the first, which is how
                // single-quoted PowerShell strings escape a quote.
                if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201A' || c == '\u201B')
                {
                    escaped.Append(c);
                }
            }
            return escaped.ToString();
        }
        /// <summary>
        /// Builds the local runspace on first use, from a configuration that adds the Exchange
        /// management snap-in named below, then opens it if it is not open. Callers can ask for it
        /// repeatedly and get the same instance.
        /// </summary>
        private Runspace GetLocalRunSpace()
        {
            if (localrunspace == null)
            {
                rsConfig = RunspaceConfiguration.Create();
                snapInException = null;
                info = rsConfig.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out snapInException);
                localrunspace = RunspaceFactory.CreateRunspace(rsConfig);
            }
            // The state is checked on every call, not only after creation, so a runspace that
            // exists but is not open is opened before a pipeline is created on it.
            if (localrunspace.RunspaceStateInfo.State != RunspaceState.Opened)
            {
                localrunspace.Open();
            }
            return localrunspace;
        }
        /// <summary>
        /// Builds a WSMan runspace to the PowerShell endpoint on serverName, authenticating with
        /// credentials by Kerberos, and opens it when it is not open. The host part of the URI is
        /// serverName as given, so mbx1 and an FQDN produce different URIs.
        /// </summary>
        private Runspace GetRemoteRunSpace()
        {
            if (remoteRunspace == null)
            {
                // Built only while the runspace is null. Changing serverName or credentials later
                // has no effect until the runspace is set to null again.
                serverUri = new Uri(String.Format("http://{0}/powershell?serializationLevel=Full", serverName));
                connectionInfo = new WSManConnectionInfo(serverUri, SHELL_URI, credentials);
                connectionInfo.AuthenticationMechanism = AuthenticationMechanism.Kerberos;
                connectionInfo.OperationTimeout = 240000;    // 4 minutes
                connectionInfo.OpenTimeout = 60000;       // 1 minute
                remoteRunspace = RunspaceFactory.CreateRunspace(connectionInfo);
            }
            // Opens a runspace that exists but is not in the Opened state.
            if (remoteRunspace.RunspaceStateInfo.State != RunspaceState.Opened)
            {
                remoteRunspace.Open();
            }
            return remoteRunspace;
        }
        /// <summary>
        /// Sets up what the other methods rely on, in an order that matters. Credentials and
        /// serverName are stored first, because the lookups below run through ExecuteCmdlet, which
        /// throws while they are unset. Then the discovery mailbox, the server version and the EWS
        /// URL are read with cmdlets, and the EWS service is opened impersonating that mailbox.
        /// Returns true, or traces and rethrows.
        /// </summary>
        public bool Initialize(string sServerName, string sUserName, string sPassword)
        {
            SecureString iSecuredPassword = null;
            ExchangeVersionEntity iExchangeVersionEntity = null;
            try
            {
                SeldaraTrace.Trace("Initialize: sServerName=", sServerName, ",sUserName=", sUserName);
                // Stored in plain form so later EWS calls can repeat Initialize with the same
                // values when service is null.
                password = sPassword;
                iSecuredPassword = new SecureString();
                // Copies the password into a SecureString one character at a time, the form
                // PSCredential takes.
                foreach (char c in sPassword.ToArray())
                {
                    iSecuredPassword.AppendChar(c);
                }
                username = sUserName;
                // When a remote runspace exists for earlier credentials, it is closed, disposed
                // and set to null if the user name differs case-insensitively or the password
                // comparison fails. The next remote command then reconnects instead of reusing the
                // old session.
                if (credentials != null && remoteRunspace != null)
                {
                    if (!credentials.UserName.Equals(sUserName, StringComparison.CurrentCultureIgnoreCase) || !credentials.Password.Equals(iSecuredPassword))
                    {
                        remoteRunspace.Close();
                        remoteRunspace.Dispose();
                        remoteRunspace = null;
                    }
                }
                // Replaced on every call, after the comparison above has looked at the previous
                // value.
                credentials = new PSCredential(sUserName, iSecuredPassword);
                serverName = sServerName;
                // A fresh EMSCmdLet exists before the lookups; each of them replaces it again with
                // its own.
                cmdlet = new EMSCmdLet();
                // Runs through the local runspace, so the snap-in must load there. A missing
                // discovery mailbox stops Initialize with an exception before service is set.
                EmailAddress iEmailAddress = GetDiscoverySearchMailboxSMTPAddress();
                if (iEmailAddress == null)
                {
                    throw new Exception("No SMTP Address is associated with the Discovery Search Mailbox");
                }
                sSMTPAddressDiscovery = iEmailAddress.Address;
                sSMTPAddressDiscoveryDisplayName = iEmailAddress.Name;
                // The server named by sServerName must be found by Get-ExchangeServer, since its
                // version string is read on the next line and passed into the EWS connection data.
                iExchangeVersionEntity = this.GetExchangeVersion(sServerName);
                // Opens the EWS service at the InternalUrl of the server's web services virtual
                // directory. It impersonates the discovery mailbox, so the search and restore
                // folders created there can be read.
                service = Service.ConnectToServiceWithImpersonation(UserData.GetUserData(sUserName, sPassword, GetEWSURL(sServerName), iExchangeVersionEntity.sVersion), sSMTPAddressDiscovery, new TraceListener());
                if (sUserName.Contains('\\'))
                {
                    string domainName = sUserName.Substring(0, sUserName.IndexOf('\\'));
                    string userName = sUserName.Substring(sUserName.IndexOf('\\') + 1);
                    service.Credentials = new WebCredentials(userName, sPassword, domainName);
                }
            }
            catch (Exception e)
            {
                // Traces the exception together with the server and user, but not the password,
                // then rethrows it.
                SeldaraTrace.Trace("Initialize", e);
                SeldaraTrace.Trace("Initialize: sServerName=", sServerName, ",sUserName=", sUserName);
                throw e;
            }
            return true;
        }
        /// <summary>
        /// Chooses where a command runs by its CmdLetName. Only CreateRecoveryDB can go remote: it
        /// runs locally when Controller.mailServerunm equals Controller.CASNodeName, and through
        /// GetRemoteRunSpace otherwise, including when mailServerunm is null. Every other name,
        /// PrepareDBWithEseUtil included, uses the local runspace.
        /// </summary>
        private Runspace GetRunspace(CmdLetName cmd)
        {
            switch (cmd)
            {
                case CmdLetName.CreateRecoveryDB:
                    if (Controller.mailServerunm != null && Controller.mailServerunm.Equals(Controller.CASNodeName))
                    {
                        return GetLocalRunSpace();
                    }
                    else
                    {
                        return GetRemoteRunSpace();
                    }
                case CmdLetName.PrepareDBWithEseUtil:
                    return GetLocalRunSpace();
                default:
                    return GetLocalRunSpace();
            }
        }
        /// <summary>
        /// Runs the commands held by cmdlet as one pipeline and turns the output into an entity
        /// chosen by cmdlet.CmdletName. Steps: check initialization, build the pipeline, honour a
        /// cancel, invoke, honour a cancel again, turn error records into one exception, filter
        /// through sb, then map. Names without a mapping, or output without a usable first object,
        /// mostly give null. Once past the initialization check, the pipeline is disposed and
        /// cmdlet cleared in the finally block.
        /// </summary>
        public IEntity ExecuteCmdlet()
        {
            // Guards against use before Initialize: with no credentials or an empty server name,
            // nothing runs and the caller gets an exception. This check sits outside the try, so
            // cmdlet is not cleared in that case.
            if (credentials == null || serverName == "")
            {
                throw new Exception("Credentials or Server Name have not been initialized. Please provide correct credentials and FQDN for the server");
            }
            Pipeline cmdPipeline = null;
            Collection<PSObject> objCollection = null;
            IEntity iEntity = null;
            // Shared by the CreateRecoveryDB, IsExistingRecoveryDB and ListRecoveryDBs cases
            // below.
            RecoveryDBEntity iRecoveryDBEntity = null;
            MailBoxCollection iMailBoxCollection = null;
            // Running index shared by the cases below that fill arrays. Each of those cases sets
            // it to 0 before use.
            int j = 0;
            try
            {
                // Commands are added in the order GetCommands yields them, so in a multi-command
                // cmdlet each receives the previous one's output.
                cmdPipeline = GetRunspace(cmdlet.CmdletName).CreatePipeline();
                foreach (Command command in cmdlet.GetCommands())
                {
                    cmdPipeline.Commands.Add(command);
                }
                // Checked before the possibly long Invoke. The flag is reset before throwing, so
                // the cancellation ends only this operation and the next call runs normally.
                if (Controller.bCancelSearch)
                {
                    Controller.bCancelSearch = false;
                    throw new Exception("user cancelled the search operation.");
                }
                // The first command's text is traced before and after Invoke, which brackets how
                // long the server took.
                SeldaraTrace.Trace("ExecuteCmdLet", "Start: " + cmdPipeline.Commands[0].CommandText);
                objCollection = cmdPipeline.Invoke();
                SeldaraTrace.Trace("ExecuteCmdLet", "End: " + cmdPipeline.Commands[0].CommandText);
                // A cancel that arrived during Invoke discards the results instead of mapping
                // them, and resets the flag the same way.
                if (Controller.bCancelSearch)
                {
                    Controller.bCancelSearch = false;
                    throw new Exception("user cancelled the search operation.");
                }
                // Non-terminating errors do not make Invoke throw; they land in the Error stream.
                // They are read here and joined into one exception: "Error calling Cmdlet."
                // followed by one line per error record.
                if (cmdPipeline.Error != null && cmdPipeline.Error.Count > 0)
                {
                    StringBuilder sErrorList = new StringBuilder();
                    sErrorList.AppendFormat("Error calling Cmdlet.");
                    foreach (Object errObj in cmdPipeline.Error.ReadToEnd())
                    {
                        sErrorList.AppendFormat("{0}\n", errObj.ToString());
                    }
                    throw new Exception(sErrorList.ToString());
                }
                // When a caller set sb, the output is narrowed by Where-Object in the local
                // runspace, even if the command itself ran remotely. With sb null, the full output
                // is mapped.
                if (objCollection != null)
                {
                    if (sb != null)
                    {
                        objCollection = ApplyFilter(objCollection, sb);
                    }
                }
                // Maps output by command. The single-result cases read properties of the first
                // object only, and the list cases size their arrays from objCollection.Count.
                // Names without a case here, such as the mount, dismount, removal, eseutil and
                // index reset commands, leave iEntity null.
                switch (cmdlet.CmdletName)
                {
                    #region cmdlet.CmdletName
                    // A web services virtual directory was found when the first object carries
                    // InternalUrl. Its value becomes the EWS URL that GetEWSURL returns and
                    // Initialize connects to.
                    case (CmdLetName.CheckEWSPermission):
                        EWSPermissionEntity iEWSPermissionEntity = null;
                        if (objCollection != null && objCollection.Count > 0)
                        {
                            if (objCollection[0] != null)
                            {
                                if (objCollection[0].Properties["InternalUrl"] != null)
                                {
                                    iEWSPermissionEntity = new EWSPermissionEntity();
                                    iEWSPermissionEntity.sInternalUrl = objCollection[0].Properties["InternalUrl"].Value.ToString();
                                }
                            }
                        }
                        iEntity = iEWSPermissionEntity;
                        break;
                    // Takes the Name of the first object as the user name. The entity is null when
                    // the output is empty or has no Name property.
                    case (CmdLetName.CheckDiscoveryManagementPermissions):
                        DiscoveryPermissionEntity iDiscoveryPermissionEntity = null;
                        if (objCollection != null && objCollection.Count > 0)
                        {
                            if (objCollection[0] != null)
                            {
                                if (objCollection[0].Properties["Name"] != null)
                                {
                                    iDiscoveryPermissionEntity = new DiscoveryPermissionEntity();
                                    iDiscoveryPermissionEntity.sUserName = objCollection[0].Properties["Name"].Value.ToString();
                                }
                            }
                        }
                        iEntity = iDiscoveryPermissionEntity;
                        break;
                    // Same mapping as the Discovery Management case, into an
                    // OrganizationPermissionEntity.
                    case (CmdLetName.CheckOrganizationManagementPermissions):
                        OrganizationPermissionEntity iOrganizationPermissionEntity = null;
                        if (objCollection != null && objCollection.Count > 0)
                        {
                            if (objCollection[0] != null)
                            {
                                if (objCollection[0].Properties["Name"] != null)
                                {
                                    iOrganizationPermissionEntity = new OrganizationPermissionEntity();
                                    iOrganizationPermissionEntity.sUserName = objCollection[0].Properties["Name"].Value.ToString();
                                }
                            }

                        }
                        iEntity = iOrganizationPermissionEntity;
                        break;
                    // Reads the Name that New-MailboxDatabase reports for the created database.
                    // CreateRecoveryDB returns it, or "" when this entity is null.
                    case (CmdLetName.CreateRecoveryDB):
                        iRecoveryDBEntity = null;
                        if (objCollection != null && objCollection.Count > 0)
                        {
                            if (objCollection[0] != null)
                            {
                                if (objCollection[0].Properties["Name"] != null)
                                {
                                    iRecoveryDBEntity = new RecoveryDBEntity();
                                    iRecoveryDBEntity.sRecoveryDB = objCollection[0].Properties["Name"].Value.ToString();
                                }
                            }
                        }
                        iEntity = iRecoveryDBEntity;
                        break;
                    // The first result is tested for a Name property, and the user name is read
                    // from EffectiveUserName. CheckImpersonationPermissionsForUser only checks
                    // whether an entity came back.
                    case (CmdLetName.CheckImpersonationPermissions):
                        ImpersonationPermissionEntity iImpersonationPermissionEntity = null;
                        if (objCollection != null && objCollection.Count > 0)
                        {
                            if (objCollection[0] != null)
                            {
                                if (objCollection[0].Properties["Name"] != null)
                                {
                                    iImpersonationPermissionEntity = new ImpersonationPermissionEntity();
                                    iImpersonationPermissionEntity.sUserName = objCollection[0].Properties["EffectiveUserName"].Value.ToString();
                                }
                            }
                        }
                        iEntity = iImpersonationPermissionEntity;
                        break;
                    // Keeps the AdminDisplayVersion text of the first server the filter kept.
                    // IsExchange2010SP2 and IsExchange2013 parse its second word as a number, and
                    // Initialize hands it to the EWS connection.
                    case (CmdLetName.CheckExchangeVersion):
                        ExchangeVersionEntity iExchangeVersionEntity = null;
                        if (objCollection != null && objCollection.Count > 0)
                        {
                            if (objCollection[0] != null)
                            {
                                if (objCollection[0].Properties["AdminDisplayVersion"] != null)
                                {
                                    iExchangeVersionEntity = new ExchangeVersionEntity();
                                    iExchangeVersionEntity.sVersion = objCollection[0].Properties["AdminDisplayVersion"].Value.ToString();
                                }
                            }
                        }
                        iEntity = iExchangeVersionEntity;
                        break;
                    // Any object that passed the EdbFilePath filter counts as an existing
                    // database. Its Name is what IsExistingRecoveryDB returns.
                    case (CmdLetName.IsExistingRecoveryDB):
                        if (objCollection != null && objCollection.Count > 0)
                        {
                            if (objCollection[0] != null)
                            {
                                iRecoveryDBEntity = new RecoveryDBEntity();
                                iRecoveryDBEntity.sRecoveryDB = objCollection[0].Properties["Name"].Value.ToString();
                            }
                        }
                        iEntity = iRecoveryDBEntity;
                        break;
                    // Builds one RecoveryDBEntity per object, with its Name and Server, in output
                    // order. Three recovery databases give an arrRDBEntity of three entries.
                    case (CmdLetName.ListRecoveryDBs):
                        RDBEntityCollection iRDBEntityCollection = null;
                        if (objCollection != null && objCollection.Count > 0)
                        {
                            if (objCollection[0] != null)
                            {
                                iRDBEntityCollection = new RDBEntityCollection();
                                iRDBEntityCollection.arrRDBEntity = new RecoveryDBEntity[objCollection.Count];
                                j = 0;
                                foreach (PSObject psoObject in objCollection)
                                {
                                    iRDBEntityCollection.arrRDBEntity[j] = new RecoveryDBEntity();
                                    iRDBEntityCollection.arrRDBEntity[j].sRecoveryDB = psoObject.Properties["Name"].Value.ToString();
                                    iRDBEntityCollection.arrRDBEntity[j].sServerName = psoObject.Properties["Server"].Value.ToString();
                                    j++;
                                }
                            }
                        }
                        iEntity = iRDBEntityCollection;
                        break;
                    // Only the first mailbox the filter kept is used. If two mailboxes share a
                    // display name, the second is ignored. DisplayName is read once
                    // PrimarySmtpAddress is present.
                    case (CmdLetName.GetSMTPAddress):
                        string PrimarySmtpAddress = string.Empty;
                        string sDisplayName = string.Empty;
                        EmailAddress iEmailAddress = null;
                        if (objCollection != null && objCollection.Count > 0)
                        {
                            if (objCollection[0] != null)
                            {
                                if (objCollection[0].Properties["PrimarySmtpAddress"] != null)
                                {
                                    PrimarySmtpAddress = objCollection[0].Properties["PrimarySmtpAddress"].Value.ToString();
                                    sDisplayName = objCollection[0].Properties["DisplayName"].Value.ToString();
                                    iEmailAddress = new EmailAddress();
                                    iEmailAddress.Address = PrimarySmtpAddress;
                                    iEmailAddress.Name = sDisplayName;
                                }
                            }
                        }
                        iEntity = iEmailAddress;
                        break;

                    // Entries are "DisplayName (MailboxGuid)" for mailboxes that
                    // Utility.IsSystemMailBox does not flag, such as "Sales (<guid>)". The array
                    // is sized to the kept entries. When every mailbox is flagged, the collection
                    // comes back with arrMailBoxes unset, and GetMailBoxes then returns null.
                    case (CmdLetName.GetMailBoxes):
                        ArrayList arrMailBoxes = new ArrayList();
                        if (objCollection != null && objCollection.Count > 0)
                        {
                            if (objCollection[0] != null)
                            {
                                iMailBoxCollection = new MailBoxCollection();
                                j = 0;
                                foreach (PSObject psoObject in objCollection)
                                {
                                    string displayName = psoObject.Properties["DisplayName"].Value.ToString();
                                    if (!Utility.IsSystemMailBox(displayName))
                                    {
                                        string guid = psoObject.Properties["MailboxGuid"].Value.ToString();
                                        arrMailBoxes.Add(displayName + " (" + guid + ")");
                                    }
                                }
                                if (arrMailBoxes.Count > 0)
                                {
                                    iMailBoxCollection.arrMailBoxes = new string[arrMailBoxes.Count];
                                    // Copies the ArrayList into a string array of the same length;
                                    // j was reset to 0 above for this case.
                                    foreach (string sName in arrMailBoxes)
                                    {
                                        iMailBoxCollection.arrMailBoxes[j] = sName;
                                        j++;
                                    }
                                }
                            }
                        }
                        iEntity = iMailBoxCollection;
                        break;
                    // The mailbox search output is not mapped, and SearchMailBoxes ignores the
                    // return value.
                    case (CmdLetName.SearchMailboxes):
                        if (objCollection != null && objCollection.Count > 0)
                        {
                            if (objCollection[0] != null)
                            {
                            }
                        }
                        break;
                    // Maps the first object's Alias, DisplayName, DistinguishedName, EndTime,
                    // Identity and MailboxSize as strings. The SearchRecoveryDB methods return
                    // their folder name and do not read this entity.
                    case (CmdLetName.SearchRecoveryDB):
                        SearchRecoveryDBResultEntity iSearchRecoveryDBResultEntity = null;
                        if (objCollection != null && objCollection.Count > 0)
                        {
                            if (objCollection[0] != null)
                            {
                                if (objCollection[0].Properties["Alias"] != null)
                                {
                                    iSearchRecoveryDBResultEntity = new SearchRecoveryDBResultEntity();
                                    iSearchRecoveryDBResultEntity.Alias = objCollection[0].Properties["Alias"].Value.ToString();
                                    iSearchRecoveryDBResultEntity.DisplayName = objCollection[0].Properties["DisplayName"].Value.ToString();
                                    iSearchRecoveryDBResultEntity.DistinguishedName = objCollection[0].Properties["DistinguishedName"].Value.ToString();
                                    iSearchRecoveryDBResultEntity.EndTime = objCollection[0].Properties["EndTime"].Value.ToString();
                                    iSearchRecoveryDBResultEntity.Identity = objCollection[0].Properties["Identity"].Value.ToString();
                                    iSearchRecoveryDBResultEntity.MailboxSize = objCollection[0].Properties["MailboxSize"].Value.ToString();
                                }
                            }
                        }
                        iEntity = iSearchRecoveryDBResultEntity;
                        break;
                    // Takes RequestID, or Identity when RequestID is absent, and copies it to
                    // Controller.requestID. GetEventLog later matches that value against event
                    // messages. Without either property, the result is null and
                    // Controller.requestID keeps its old value.
                    case (CmdLetName.MailboxRepairRequestDetect):
                        NewMailboxRepairRequestDetectEntity detectEntity = null;
                        if (objCollection != null && objCollection.Count > 0)
                        {
                            if (objCollection[0] != null)
                            {
                                string requestID = null;
                                if (objCollection[0].Properties["RequestID"] != null)
                                {
                                    requestID = objCollection[0].Properties["RequestID"].Value.ToString();
                                }
                                else if (objCollection[0].Properties["Identity"] != null)
                                {
                                    requestID = objCollection[0].Properties["Identity"].Value.ToString();
                                }

                                if (requestID != null)
                                {
                                    detectEntity = new NewMailboxRepairRequestDetectEntity();
                                    detectEntity.requestID = requestID;
                                    Controller.requestID = detectEntity.requestID;
                                }
                            }
                        }
                        iEntity = detectEntity;
                        break;
                    // A first event with an InstanceID property yields an entity. GetEventLog only
                    // checks that it is not null.
                    case (CmdLetName.GetEventLog):
                        GetEventLogEntity eventLogEntity = null;
                        if (objCollection != null && objCollection.Count > 0)
                        {
                            if (objCollection[0] != null)
                            {
                                if (objCollection[0].Properties["InstanceID"] != null)
                                {
                                    eventLogEntity = new GetEventLogEntity();
                                    eventLogEntity.instanceID = objCollection[0].Properties["InstanceID"].Value.ToString();
                                }
                            }
                        }
                        iEntity = eventLogEntity;
                        break;
                    // Same RequestID-or-Identity rule as the detect-only case. The id likewise
                    // overwrites Controller.requestID.
                    case (CmdLetName.MailboxRepairRequest):
                        NewMailboxRepairRequestEntity repairEntity = null;
                        if (objCollection != null && objCollection.Count > 0)
                        {
                            if (objCollection[0] != null)
                            {
                                string requestID = null;
                                if (objCollection[0].Properties["RequestID"] != null)
                                {
                                    requestID = objCollection[0].Properties["RequestID"].Value.ToString();
                                }
                                else if (objCollection[0].Properties["Identity"] != null)
                                {
                                    requestID = objCollection[0].Properties["Identity"].Value.ToString();
                                }

                                if (requestID != null)
                                {
                                    repairEntity = new NewMailboxRepairRequestEntity();
                                    repairEntity.requestID = requestID;
                                    Controller.requestID = repairEntity.requestID;
                                }
                            }
                        }
                        iEntity = repairEntity;
                        break;
                    // Collects RoleAssigneeName from every assignment the filter kept, one per
                    // object. CheckImpersonationPermissions then tests the user's membership in
                    // each.
                    case (CmdLetName.GetApplicationRoleGroup):
                        j = 0;
                        ImpersonationRoleGroupEntity rolegroupEntity = null;
                        if (objCollection != null && objCollection.Count > 0)
                        {
                            if (objCollection[0] != null)
                            {
                                rolegroupEntity = new ImpersonationRoleGroupEntity();
                                rolegroupEntity.ImpersonationRoleGroupName = new string[objCollection.Count];
                                foreach (PSObject psoObject in objCollection)
                                {
                                    rolegroupEntity.ImpersonationRoleGroupName[j] = psoObject.Properties["RoleAssigneeName"].Value.ToString();
                                    j++;
                                }
                            }
                        }
                        iEntity = rolegroupEntity;
                        break;
                    // The request id is the first object's whole string form, not a property.
                    // RestoreMailBox returns it, and the statistics and removal calls take it as
                    // identity.
                    case (CmdLetName.RestoreMailBox):
                        RestoreMailboxEntity iRestoreMailboxEntity = null;
                        if (objCollection != null && objCollection.Count > 0)
                        {
                            if (objCollection[0] != null)
                            {
                                iRestoreMailboxEntity = new RestoreMailboxEntity();
                                iRestoreMailboxEntity.sRequestId = objCollection[0].ToString();
                            }
                        }
                        iEntity = iRestoreMailboxEntity;
                        break;
                    // Status and PercentComplete come back as text. SearchRecoveryDB2013 compares
                    // the status with "Failed", "Completed" and "CompletedWithWarning" and
                    // converts the percentage with Convert.ToInt32.
                    case (CmdLetName.MailboxRestoreRequestStatistics):
                        MailboxRestoreRequestEntity iMailboxRestoreRequestEntity = null;
                        if (objCollection != null && objCollection.Count > 0)
                        {
                            if (objCollection[0] != null)
                            {
                                iMailboxRestoreRequestEntity = new MailboxRestoreRequestEntity();
                                iMailboxRestoreRequestEntity.sStatus = objCollection[0].Properties["Status"].Value.ToString();
                                iMailboxRestoreRequestEntity.sPercentComplete = objCollection[0].Properties["PercentComplete"].Value.ToString();
                            }
                        }
                        iEntity = iMailboxRestoreRequestEntity;
                        break;
                    // Fills three temporary arrays at the same index k for each mailbox that
                    // Utility.IsSystemMailBox, given address and name, does not flag. It then
                    // copies the first k entries into arrays of exactly that length. Five
                    // mailboxes with two flagged give k = 3, and arrMailBoxes[i],
                    // arrSMTPAddress[i] and arrServerName[i] describe the same mailbox.
                    case (CmdLetName.GetExchangeMailBoxes):
                        if (objCollection != null && objCollection.Count > 0)
                        {
                            if (objCollection[0] != null)
                            {
                                iMailBoxCollection = new MailBoxCollection();
                                int k = 0;
                                string[] arrayMBNames = new string[objCollection.Count];
                                string[] arrayServerNames = new string[objCollection.Count];
                                string[] arraySMTPAddress = new string[objCollection.Count];
                                foreach (PSObject psoObject in objCollection)
                                {
                                    sDisplayName = psoObject.Properties["DisplayName"].Value.ToString();
                                    string SMTPAddress = psoObject.Properties["PrimarySmtpAddress"].Value.ToString();
                                    if (!Utility.IsSystemMailBox(SMTPAddress, sDisplayName))
                                    {
                                        string guid = psoObject.Properties["ExchangeGuid"].Value.ToString();
                                        // The name keeps the ExchangeGuid in parentheses, so two
                                        // mailboxes with one display name still differ and can be
                                        // told apart after sorting.
                                        arrayMBNames[k] = sDisplayName + " (" + guid + ")";
                                        arraySMTPAddress[k] = SMTPAddress;
                                        arrayServerNames[k] = psoObject.Properties["ServerName"].Value.ToString();
                                        k++;
                                    }
                                }
                                iMailBoxCollection.arrMailBoxes = new string[k];
                                iMailBoxCollection.arrServerName = new string[k];
                                iMailBoxCollection.arrSMTPAddress = new string[k];

                                for (int i = 0; i < k; i++)
                                {
                                    iMailBoxCollection.arrMailBoxes[i] = arrayMBNames[i];
                                    iMailBoxCollection.arrServerName[i] = arrayServerNames[i];
                                    iMailBoxCollection.arrSMTPAddress[i] = arraySMTPAddress[i];
                                }
                            }
                        }
                        iEntity = iMailBoxCollection;
                        break;
                    // Keeps every folder Identity in output order but puts ".." in place of the
                    // first one. GetMailBoxFolders never keeps "..", since its depth test needs at
                    // least two path parts. With no output, the entity still comes back with an
                    // empty array.
                    case (CmdLetName.GetMailBoxFolders):
                        string[] arrayFolders = new string[0];
                        string folder = string.Empty;
                        FolderNamesEntity folders = new FolderNamesEntity();
                        j = 0;
                        if (objCollection != null && objCollection.Count > 0)
                        {
                            if (objCollection[0] != null)
                            {
                                arrayFolders = new string[objCollection.Count];
                                foreach (PSObject psoObject in objCollection)
                                {
                                    folder = psoObject.Properties["Identity"].Value.ToString();
                                    if (j == 0)
                                    {
                                        arrayFolders[j] = "..";
                                    }
                                    else
                                    {
                                        arrayFolders[j] = folder;
                                    }
                                    j++;
                                }
                            }
                        }
                        folders.sArrFolders = arrayFolders;
                        iEntity = folders;
                        break;
                    // Two passes over the output. The first counts databases whose Recovery
                    // property prints as "False"; the second fills Name and Server at the same
                    // index. Four databases with one recovery database give arrays of three. A
                    // database whose Recovery prints any other way is left out.
                    case (CmdLetName.GetMailBoxDatabase):
                        MailBoxDataBaseEntity mailBoxDataBaseEntity = null;
                        j = 0;

                        if (objCollection != null && objCollection.Count > 0)
                        {
                            if (objCollection[0] != null)
                            {
                                mailBoxDataBaseEntity = new MailBoxDataBaseEntity();
                                foreach (PSObject psoObject in objCollection)
                                {
                                    if (psoObject.Properties["Recovery"].Value.ToString() == "False")
                                    {
                                        j++;
                                    }
                                }

                                mailBoxDataBaseEntity.arrDatabaseName = new string[j];
                                mailBoxDataBaseEntity.arrServerName = new string[j];

                                j = 0;
                                foreach (PSObject psoObject in objCollection)
                                {
                                    if (psoObject.Properties["Recovery"].Value.ToString() == "False")
                                    {
                                        mailBoxDataBaseEntity.arrDatabaseName[j] = psoObject.Properties["Name"].Value.ToString();
                                        mailBoxDataBaseEntity.arrServerName[j] = psoObject.Properties["Server"].Value.ToString();
                                        j++;
                                    }
                                }
                            }
                        }
                        iEntity = mailBoxDataBaseEntity;
                        break;
                    // New-Mailbox output is not mapped, and NewMailBox ignores the result.
                    case (CmdLetName.NewMailBox):
                        j = 0;
                        if (objCollection != null && objCollection.Count > 0)
                        {
                            if (objCollection[0] != null)
                            {
                            }
                        }
                        break;
                    // Fills four parallel arrays, one entry per server: Domain, Name, ServerRole
                    // and AdminDisplayVersion. The entity is returned even with no output, and its
                    // arrays then stay null.
                    case (CmdLetName.GetExchangeDomainNames):
                        ExchangeServerEntity exchangeServer = new ExchangeServerEntity();
                        j = 0;
                        if (objCollection != null && objCollection.Count > 0)
                        {
                            if (objCollection[0] != null)
                            {
                                exchangeServer.sDomainName = new string[objCollection.Count];
                                exchangeServer.sServerName = new string[objCollection.Count];
                                exchangeServer.sServerRole = new string[objCollection.Count];
                                exchangeServer.sVersion = new string[objCollection.Count];
                                foreach (PSObject psoObject in objCollection)
                                {
                                    exchangeServer.sDomainName[j] = psoObject.Properties["Domain"].Value.ToString();
                                    exchangeServer.sServerName[j] = psoObject.Properties["Name"].Value.ToString();
                                    exchangeServer.sServerRole[j] = psoObject.Properties["ServerRole"].Value.ToString();
                                    exchangeServer.sVersion[j] = psoObject.Properties["AdminDisplayVersion"].Value.ToString();
                                    j++;
                                }
                            }
                        }
                        iEntity = exchangeServer;
                        break;
                    #endregion
                }
                // Clears the cmdlet once mapping is done; the finally block clears it again for
                // the paths that threw.
                cmdlet.Clear();
            }
            catch (Exception e)
            {
                // Traces and rethrows, so cancellations and cmdlet errors reach the calling
                // method, which traces its own context before rethrowing again.
                SeldaraTrace.Trace("ExecuteCmdlet", e);
                throw e;
            }
            finally
            {
                // The pipeline is disposed whatever happened. It is null only when GetRunspace or
                // CreatePipeline threw.
                if (cmdPipeline != null)
                    cmdPipeline.Dispose();
                cmdlet.Clear();
            }
            return iEntity;
        }

        /// <summary>
        /// Closes and disposes whichever of the two runspaces was created.
        /// </summary>
        public void Close()
        {
            if (remoteRunspace != null)
            {
                remoteRunspace.Close();
                remoteRunspace.Dispose();
            }
            if (localrunspace != null)
            {
                localrunspace.Close();
                localrunspace.Dispose();
            }
        }


        /// <summary>
        /// Narrows output by piping it into Where-Object -FilterScript sb on the local runspace and
        /// returns what passes. Filter errors become one exception, as in ExecuteCmdlet. With sb
        /// {$_.Recovery -eq "True"} and five databases of which two are recovery databases, two
        /// objects come back.
        /// </summary>
        Collection<PSObject> ApplyFilter(Collection<PSObject> unfilteredData, ScriptBlock sb)
        {
            Collection<PSObject> objCollection = unfilteredData;
            Pipeline cmdPipeline = null;
            Command cmd = null;
            try
            {
                Runspace runspace = GetLocalRunSpace();
                if (runspace != null)
                {
                    cmdPipeline = runspace.CreatePipeline();
                    cmd = new Command("Where-Object");
                    cmd.Parameters.Add("FilterScript", sb);
                    cmdPipeline.Commands.Add(cmd);
                    // The unfiltered objects are the pipeline input, so $_ inside the script block
                    // is each object in turn.
                    objCollection = cmdPipeline.Invoke(unfilteredData);

                    if (cmdPipeline.Error != null && cmdPipeline.Error.Count > 0)
                    {
                        StringBuilder sErrorList = new StringBuilder();
                        sErrorList.AppendFormat("Error calling Cmdlet.");
                        foreach (Object errObj in cmdPipeline.Error.ReadToEnd())
                        {
                            sErrorList.AppendFormat("{0}\n", errObj.ToString());
                        }
                        throw new Exception(sErrorList.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("ApplyFilter", e);
                throw e;
            }
            finally
            {
                cmdPipeline.Dispose();
            }
            return objCollection;
        }

        /// <summary>
        /// Removes a mailbox database by identity with Remove-MailboxDatabase. Confirm is false, so
        /// no confirmation prompt is raised. RemoveRecoveryDBs dismounts each database before
        /// calling this.
        /// </summary>
        public void RemoveRecoveryDB(string sRDBName)
        {
            sb = null;
            try
            {
                Command cmd = new Command("Remove-MailboxDatabase");
                cmd.Parameters.Add("Identity", sRDBName);
                cmd.Parameters.Add("Confirm", false);
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(cmd);
                cmdlet.CmdletName = CmdLetName.RemoveMailBoxRDB;
                ExecuteCmdlet();
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("RemoveRecoveryDB", e);
                SeldaraTrace.Trace("RemoveRecoveryDB: sRDBName=", sRDBName);
                throw e;
            }
        }

        /// <summary>
        /// Lists recovery databases, optionally only mounted ones, by running Get-MailboxDatabase
        /// -Status and filtering with a script block built as text. The IsMounted parameter hides
        /// the static field of the same name; only the parameter is read. Returns null when nothing
        /// matches.
        /// </summary>
        public RDBEntityCollection ListRecoveryDBs(bool IsMounted)
        {
            sb = null;
            Command cmd;
            using RunspaceInvoke invokeCommand = new RunspaceInvoke();
            RDBEntityCollection rdbCollection = null;
            try
            {
                cmd = new Command("Get-MailboxDatabase");
                // -Status is passed so the databases come back with their Mounted state, which the
                // mounted-only filter reads.
                cmd.Parameters.Add("Status");

                // With IsMounted false the text is {$_.Recovery -eq "True"}; with true it becomes
                // {$_.Recovery -eq "True" -and $_.Mounted -eq "True"}.
                string scriptBlockString = "{$_.Recovery -eq \"True\"";
                if (IsMounted)
                {
                    scriptBlockString += " -and $_.Mounted -eq \"True\"";
                }
                scriptBlockString += "}";
                // Invoking the text of a script block literal outputs the ScriptBlock itself,
                // taken from the first result's BaseObject. That ScriptBlock becomes sb for
                // ExecuteCmdlet to apply.
                sb = (ScriptBlock)invokeCommand.Invoke(scriptBlockString)[0].BaseObject;
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(cmd);
                cmdlet.CmdletName = CmdLetName.ListRecoveryDBs;
                rdbCollection = (RDBEntityCollection)ExecuteCmdlet();
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("ListRecoveryDBs", e);
                SeldaraTrace.Trace("ListRecoveryDBs: IsMounted=", IsMounted);
                throw e;
            }
            return rdbCollection;
        }
        /// <summary>
        /// Dismounts and removes every recovery database, mounted or not, whose name starts with
        /// "RDB_", the prefix CreateRecoveryDB gives. Recovery databases with other names are left
        /// alone. The first failure stops the loop and is rethrown, so the remaining databases stay
        /// in place.
        /// </summary>
        public void RemoveRecoveryDBs()
        {
            RDBEntityCollection rdbCollection = null;
            sb = null;
            try
            {
                rdbCollection = ListRecoveryDBs(false);
                if (rdbCollection != null && rdbCollection.arrRDBEntity != null)
                {
                    foreach (RecoveryDBEntity rdb in rdbCollection.arrRDBEntity)
                    {
                        // The check is case-sensitive, so a name starting with "rdb_" is not
                        // removed.
                        if (rdb.sRecoveryDB.StartsWith("RDB_"))
                        {
                            // Dismounting comes first, so the removal does not act on a mounted
                            // database.
                            DisMountRDB(rdb.sRecoveryDB);
                            RemoveRecoveryDB(rdb.sRecoveryDB);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("RemoveRecoveryDBs", e);
                throw e;
            }
        }
        /// <summary>
        /// Creates a recovery database named RDB_ plus a new GUID on the mailbox server. It uses
        /// the given EDB path and Controller.tempLogFolderPath for logs. Returns the name reported
        /// back, or "" when nothing came back. This is the only command GetRunspace may send to the
        /// remote runspace.
        /// </summary>
        public string CreateRecoveryDB(string sMailBoxServerName, string edbFilePath, string edbLogFolderPath)
        {
            Command cmd;
            string sRDBName = String.Empty;
            RecoveryDBEntity entity = null;
            sb = null;
            try
            {
                // Clearing the session name makes the next SearchRecoveryDB2013 start a new
                // top-level recovery folder for this database.
                sRecoveryDBSession = "";
                // The folders are cleaned and a temporary log folder created only when domain,
                // user and password are all non-empty. Otherwise, whatever
                // Controller.tempLogFolderPath already holds is used as the log path.
                if (Controller.domainName != "" && Controller.mailServerunm != "" && Controller.mailServerpassword != "")
                {
                    Utility.CleanDatabaseFolder(Controller.domainName, Controller.mailServerunm, Controller.mailServerpassword,
                        sMailBoxServerName, edbFilePath, edbLogFolderPath);
                    Controller.tempLogFolderPath = Utility.CreateFolder(Controller.domainName, Controller.mailServerunm, Controller.mailServerpassword,
                        sMailBoxServerName, edbLogFolderPath);
                }
                cmd = new Command("New-MailboxDatabase");
                // RemoveRecoveryDBs looks for the RDB_ prefix when cleaning up. A sample name is
                // RDB_ followed by a 36-character GUID string.
                sRDBName = "RDB_" + System.Guid.NewGuid();
                cmd.Parameters.Add("Name", sRDBName);
                cmd.Parameters.Add("Server", sMailBoxServerName);
                cmd.Parameters.Add("EdbFilePath", edbFilePath);
                cmd.Parameters.Add("LogFolderPath", Controller.tempLogFolderPath);
                // Added with no value, so it is passed as the -Recovery switch.
                cmd.Parameters.Add("Recovery");
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(cmd);
                cmdlet.CmdletName = CmdLetName.CreateRecoveryDB;
                entity = (RecoveryDBEntity)ExecuteCmdlet();
                if (entity != null)
                {
                    sRDBName = entity.sRecoveryDB;
                }
                else
                {
                    sRDBName = "";
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("CreateRecoveryDB", e);
                SeldaraTrace.Trace("CreateRecoveryDB: sMailBoxServerName=", sMailBoxServerName, ",edbFilePath=", edbFilePath, ",edbLogFolderPath=", edbLogFolderPath);
                SeldaraTrace.Trace("CreateRecoveryDB: tempLogFolderPath=", Controller.tempLogFolderPath);
                SeldaraTrace.Trace("CreateRecoveryDB: sRDBName=", sRDBName);
                throw e;
            }
            return sRDBName;

        }

        /// <summary>
        /// Finds a database on the server whose EdbFilePath equals edbFilePath and returns its
        /// name, or "" when none does. Any database on that server with that path counts, recovery
        /// or not. edbLogFolderPath is only traced.
        /// </summary>
        public string IsExistingRecoveryDB(string sMailBoxServerName, string edbFilePath, string edbLogFolderPath)
        {
            Command cmd;
            RecoveryDBEntity entity = null;
            using RunspaceInvoke invokeCommand = new RunspaceInvoke();
            sb = null;
            try
            {
                cmd = new Command("Get-MailboxDatabase");
                cmd.Parameters.Add("Server", sMailBoxServerName);
                // The path is escaped for the single-quoted literal, so a path containing a quote
                // still compares as one string.
                sb = (ScriptBlock)invokeCommand.Invoke("{$_.EdbFilePath -eq '" + EscapeScriptLiteral(edbFilePath) + "'}")[0].BaseObject;
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(cmd);
                cmdlet.CmdletName = CmdLetName.IsExistingRecoveryDB;
                entity = (RecoveryDBEntity)ExecuteCmdlet();
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("IsExistingRecoveryDB", e);
                SeldaraTrace.Trace("IsExistingRecoveryDB: sMailBoxServerName=", sMailBoxServerName, ",edbFilePath=", edbFilePath, ",edbLogFolderPath=", edbLogFolderPath);
                throw e;
            }
            if (entity == null)
                return "";
            return entity.sRecoveryDB;
        }

        /// <summary>
        /// Returns the name of the first mounted recovery database whose Server string equals
        /// sMailBoxServerName exactly (ordinal, case-sensitive), or "" when none matches. A short
        /// name and an FQDN therefore do not match each other.
        /// </summary>
        public string GetMountedRecoveryDB(string sMailBoxServerName)
        {
            sb = null;
            RDBEntityCollection iRDBCollection = null;
            try
            {
                // ListRecoveryDBs replaces sb with its own filter; the reset above only clears
                // what an earlier call left.
                iRDBCollection = ListRecoveryDBs(true);
                if (iRDBCollection != null && iRDBCollection.arrRDBEntity != null)
                {
                    foreach (RecoveryDBEntity entity in iRDBCollection.arrRDBEntity)
                    {
                        if (entity.sServerName == sMailBoxServerName)
                        {
                            return entity.sRecoveryDB;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("GetMountedRecoveryDB", e);
                SeldaraTrace.Trace("GetMountedRecoveryDB: sMailBoxServerName=", sMailBoxServerName);
                throw e;
            }
            return "";
        }
        /// <summary>
        /// Mounts the database named sRDBName with Mount-Database. Nothing is returned, and
        /// failures are traced and rethrown.
        /// </summary>
        public void MountRDB(string sRDBName)
        {
            sb = null;
            try
            {
                Command cmd = new Command("Mount-Database");
                cmd.Parameters.Add("Identity", sRDBName);
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(cmd);
                cmdlet.CmdletName = CmdLetName.MountDatabase;
                ExecuteCmdlet();
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("MountRDB", e);
                SeldaraTrace.Trace("MountRDB: sRDBName=", sRDBName);
                throw e;
            }
        }
        /// <summary>
        /// Dismounts the database with Confirm false, so no confirmation prompt is raised.
        /// RemoveRecoveryDBs calls this before removing each database.
        /// </summary>
        public void DisMountRDB(string sRDBName)
        {
            sb = null;
            try
            {
                Command cmd = new Command("DisMount-Database");
                cmd.Parameters.Add("Identity", sRDBName);
                cmd.Parameters.Add("Confirm", false);
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(cmd);
                cmdlet.CmdletName = CmdLetName.DisMountDatabase;
                ExecuteCmdlet();
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("DisMountRDB", e);
                SeldaraTrace.Trace("DisMountRDB: sRDBName=", sRDBName);
                throw e;
            }
        }
        /// <summary>
        /// Reports whether the server has a web services virtual directory with an InternalUrl, by
        /// running Get-WebServicesVirtualDirectory for the short server name. An FQDN is cut at its
        /// first dot: mbx1.corp.local becomes mbx1. Command errors are thrown rather than turned
        /// into false.
        /// </summary>
        public bool CheckEWSPermissions(string sServerName)
        {
            Command command = null;
            sb = null;
            EWSPermissionEntity entity = null;
            bool bRetVal = false;
            char[] s = { '.' };
            try
            {
                if (sServerName.Contains('.'))
                {
                    sServerName = sServerName.Split(s)[0]; // first part only
                }
                command = new Command("Get-WebServicesVirtualDirectory");
                command.Parameters.Add("Server", sServerName);
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(command);
                cmdlet.CmdletName = CmdLetName.CheckEWSPermission;
                entity = (EWSPermissionEntity)ExecuteCmdlet();

                if (entity != null)
                {
                    bRetVal = true;
                }
                else
                {
                    bRetVal = false;
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("CheckEWSPermissions", e);
                SeldaraTrace.Trace("CheckEWSPermissions: sServerName=", sServerName);
                throw e;
            }
            return bRetVal;
        }
        /// <summary>
        /// Returns the InternalUrl of the server's web services virtual directory, found the same
        /// way as in CheckEWSPermissions, or "" when none is found. Initialize uses it as the EWS
        /// endpoint.
        /// </summary>
        public string GetEWSURL(string sServerName)
        {
            Command command = null;
            sb = null;
            EWSPermissionEntity entity = null;
            string sRetVal = string.Empty;
            char[] s = { '.' };
            try
            {
                if (sServerName.Contains('.'))
                {
                    sServerName = sServerName.Split(s)[0]; // first part only
                }
                command = new Command("Get-WebServicesVirtualDirectory");
                command.Parameters.Add("Server", sServerName);
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(command);
                cmdlet.CmdletName = CmdLetName.CheckEWSPermission;
                entity = (EWSPermissionEntity)ExecuteCmdlet();

                if (entity != null)
                {
                    sRetVal = entity.sInternalUrl;
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("GetEWSURL", e);
                SeldaraTrace.Trace("GetEWSURL: sServerName=", sServerName);
                throw e;
            }
            return sRetVal;
        }
        /// <summary>
        /// Checks membership of sUser in the Organization Management group of sDomainName through
        /// Utility.ValidateUserGroupMembership. No cmdlet runs here.
        /// </summary>
        public bool CheckOrganizationManagementMembership(string sUser)
        {
            sb = null;
            bool bRetVal = false;
            try
            {
                bRetVal = Utility.ValidateUserGroupMembership(sUser, "Organization Management", sDomainName);
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("CheckOrganizationManagementMembership", e);
                SeldaraTrace.Trace("CheckOrganizationManagementMembership: sUser=", sUser);
                throw e;
            }
            return bRetVal;
        }
        /// <summary>
        /// Same membership check against the Discovery Management group, also without running a
        /// cmdlet.
        /// </summary>
        public bool CheckDiscoveryManagementMembership(string sUser)
        {
            bool bRetVal = false;
            try
            {
                bRetVal = Utility.ValidateUserGroupMembership(sUser, "Discovery Management", sDomainName);
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("CheckDiscoveryManagementMembership", e);
                SeldaraTrace.Trace("CheckDiscoveryManagementMembership: sUser=", sUser);
                throw e;
            }
            return bRetVal;
        }
        /// <summary>
        /// Returns true when a non-delegating ApplicationImpersonation role assignment exists whose
        /// EffectiveUserName equals sUser. CheckImpersonationPermissions calls this first and falls
        /// back to group membership when it is false.
        /// </summary>
        public bool CheckImpersonationPermissionsForUser(string sUser)
        {
            Command command = null;
            using RunspaceInvoke invokeCommand = new RunspaceInvoke();
            sb = null;
            bool bRetVal = false;
            try
            {
                command = new Command("Get-ManagementRoleAssignment");
                command.Parameters.Add("role", "ApplicationImpersonation");
                command.Parameters.Add("Delegating", false);
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(command);

                // The filter is built after SetCommand but before ExecuteCmdlet, which is where sb
                // is read.
                sb = (ScriptBlock)invokeCommand.Invoke("{$_.EffectiveUserName -eq '" + EscapeScriptLiteral(sUser) + "'}")[0].BaseObject;
                cmdlet.CmdletName = CmdLetName.CheckImpersonationPermissions;
                ImpersonationPermissionEntity entity = (ImpersonationPermissionEntity)ExecuteCmdlet();
                if (entity != null)
                {
                    bRetVal = true;
                }
                else
                {
                    bRetVal = false;
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("CheckImpersonationPermissionsForUser", e);
                SeldaraTrace.Trace("CheckImpersonationPermissionsForUser: sUser=", sUser);
                throw e;
            }
            return bRetVal;
        }
        /// <summary>
        /// Reads the server's AdminDisplayVersion, splits it on spaces and parses the second word
        /// with double.TryParse under the current culture. The text needs at least three words.
        /// "Version 14.3 (Build 123.4)" gives 14.3 and true, and "Version 15.0 (Build 1.2)" gives
        /// false. A missing server, too few words or an unparsable number all give false.
        /// </summary>
        public bool IsExchange2010SP2(string sServerName)
        {
            Command command = null;
            using RunspaceInvoke invokeCommand = new RunspaceInvoke();
            sb = null;
            ExchangeVersionEntity iExchangeVersionEntity = null;
            bool bRetVal = false;
            char[] s = { '.' };
            try
            {
                command = new Command("Get-ExchangeServer");
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(command);
                // The filter compares Name, the short server name, so an FQDN is reduced to its
                // first label before escaping.
                if (sServerName.Contains('.'))
                {
                    sServerName = sServerName.Split(s)[0]; // first part only
                }
                sb = (ScriptBlock)invokeCommand.Invoke("{$_.Name -eq '" + EscapeScriptLiteral(sServerName) + "'}")[0].BaseObject;
                cmdlet.CmdletName = CmdLetName.CheckExchangeVersion;
                iExchangeVersionEntity = (ExchangeVersionEntity)ExecuteCmdlet();
                if (iExchangeVersionEntity != null)
                {
                    string[] sArr = iExchangeVersionEntity.sVersion.Trim().Split(new char[] { ' ' });
                    if (sArr.Length > 2)
                    {
                        double nVersion = 0;
                        if (double.TryParse(sArr[1].Trim(), out nVersion))
                        {
                            // The range is half-open: 14.2 counts and 15 does not.
                            if (nVersion >= 14.2 && nVersion < 15)
                            {
                                bRetVal = true;
                            }
                            else
                            {
                                bRetVal = false;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("IsExchange2010SP2", e);
                SeldaraTrace.Trace("IsExchange2010SP2: sServerName=", sServerName);
                throw e;
            }
            return bRetVal;
        }
        /// <summary>
        /// Same lookup and parsing as IsExchange2010SP2, but true for any version number of 15 or
        /// more, so a later major version also counts.
        /// </summary>
        public bool IsExchange2013(string sServerName)
        {
            Command command = null;
            using RunspaceInvoke invokeCommand = new RunspaceInvoke();
            sb = null;
            ExchangeVersionEntity iExchangeVersionEntity = null;
            bool bRetVal = false;
            char[] s = { '.' };
            try
            {
                command = new Command("Get-ExchangeServer");
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(command);
                if (sServerName.Contains('.'))
                {
                    sServerName = sServerName.Split(s)[0]; // first part only
                }

                sb = (ScriptBlock)invokeCommand.Invoke("{$_.Name -eq '" + EscapeScriptLiteral(sServerName) + "'}")[0].BaseObject;
                cmdlet.CmdletName = CmdLetName.CheckExchangeVersion;
                iExchangeVersionEntity = (ExchangeVersionEntity)ExecuteCmdlet();
                if (iExchangeVersionEntity != null)
                {
                    string[] sArr = iExchangeVersionEntity.sVersion.Trim().Split(new char[] { ' ' });
                    if (sArr.Length > 2)
                    {
                        double nVersion = 0;
                        if (double.TryParse(sArr[1].Trim(), out nVersion))
                        {
                            if (nVersion >= 15)
                            {
                                bRetVal = true;
                            }
                            else
                            {
                                bRetVal = false;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("IsExchange2013", e);
                SeldaraTrace.Trace("IsExchange2013: sServerName=", sServerName);
                throw e;
            }
            return bRetVal;
        }
        /// <summary>
        /// Returns the entity holding the AdminDisplayVersion of the server whose Name equals the
        /// first label of sServerName, or null when no server matches. Initialize passes its
        /// version string into the EWS connection data.
        /// </summary>
        public ExchangeVersionEntity GetExchangeVersion(string sServerName)
        {
            Command command = null;
            using RunspaceInvoke invokeCommand = new RunspaceInvoke();
            sb = null;
            ExchangeVersionEntity iExchangeVersionEntity = null;
            try
            {
                command = new Command("Get-ExchangeServer");
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(command);
                sb = (ScriptBlock)invokeCommand.Invoke("{$_.Name -eq '" + EscapeScriptLiteral(sServerName.Split('.')[0]) + "'}")[0].BaseObject;
                cmdlet.CmdletName = CmdLetName.CheckExchangeVersion;
                iExchangeVersionEntity = (ExchangeVersionEntity)ExecuteCmdlet();
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("GetExchangeVersion", e);
                SeldaraTrace.Trace("GetExchangeVersion: sServerName=", sServerName);
                throw e;
            }
            return iExchangeVersionEntity;
        }
        /// <summary>
        /// Looks up a mailbox whose DisplayName or ExchangeGuid equals sMailBoxName and returns its
        /// primary SMTP address and display name, or null when none matches. All mailboxes are
        /// listed (ResultSize Unlimited) and filtered afterwards, so each call scans every mailbox.
        /// GetOriginalMailbox reuses the previous answer to avoid repeating the scan for
        /// consecutive messages from one mailbox.
        /// </summary>
        public EmailAddress GetSMTPAddress(string sMailBoxName)
        {
            Command command = null;
            sb = null;
            using RunspaceInvoke invokeCommand = new RunspaceInvoke();
            EmailAddress email = null;
            try
            {
                command = new Command("Get-MailBox");
                command.Parameters.Add("ResultSize", "Unlimited");
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(command);
                // The same escaped value is compared with both properties, so either a display
                // name or a GUID string can be passed.
                sb = (ScriptBlock)invokeCommand.Invoke("{$_.DisplayName -eq '" + EscapeScriptLiteral(sMailBoxName) + "' -or $_.ExchangeGuid -eq '" + EscapeScriptLiteral(sMailBoxName) + "'}")[0].BaseObject;
                cmdlet.CmdletName = CmdLetName.GetSMTPAddress;
                email = (EmailAddress)ExecuteCmdlet();
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("GetSMTPAddress", e);
                SeldaraTrace.Trace("GetSMTPAddress: sMailBoxName=", sMailBoxName);
                throw e;
            }
            return email;
        }

        /// <summary>
        /// Finds the discovery mailbox by the display name "Discovery Search Mailbox" first. When
        /// that finds nothing, it takes the first mailbox whose RecipientTypeDetails is
        /// DiscoveryMailbox. Returns null when both fail, which makes Initialize throw.
        /// </summary>
        private EmailAddress GetDiscoverySearchMailboxSMTPAddress()
        {
            string sDiscoveryMailBoxName = "Discovery Search Mailbox";
            EmailAddress iEmailAddress = GetSMTPAddress(sDiscoveryMailBoxName);
            if (iEmailAddress != null)
                return iEmailAddress;
            Command command = null;
            // GetSMTPAddress left its own filter in sb, and that filter is replaced below with the
            // recipient-type filter.
            sb = null;
            using RunspaceInvoke invokeCommand = new RunspaceInvoke();
            try
            {
                command = new Command("Get-MailBox");
                command.Parameters.Add("ResultSize", "Unlimited");
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(command);
                sb = (ScriptBlock)invokeCommand.Invoke("{$_.RecipientTypeDetails -eq 'DiscoveryMailbox'}")[0].BaseObject;
                cmdlet.CmdletName = CmdLetName.GetSMTPAddress;
                iEmailAddress = (EmailAddress)ExecuteCmdlet();
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("GetDiscoverySearchMailboxSMTPAddress", e);
                SeldaraTrace.Trace("GetDiscoverySearchMailboxSMTPAddress: sMailBoxName=", sDiscoveryMailBoxName);
                throw e;
            }
            return iEmailAddress;
        }

        /// <summary>
        /// Returns the non-system mailboxes of a database as sorted "DisplayName (MailboxGuid)"
        /// strings, or null when there are none. Get-MailboxStatistics is given the database, and
        /// the filter keeps only rows whose Database equals the same name.
        /// </summary>
        public string[] GetMailBoxes(string sDataBase)
        {
            Command command = null;
            sb = null;
            using RunspaceInvoke invokeCommand = new RunspaceInvoke();
            MailBoxCollection iMailBoxCollection = null;
            string[] arrMBNames = null;
            try
            {
                command = new Command("Get-MailBoxStatistics");
                command.Parameters.Add("Database", sDataBase);
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(command);
                sb = (ScriptBlock)invokeCommand.Invoke("{$_.Database -eq '" + EscapeScriptLiteral(sDataBase) + "'}")[0].BaseObject;
                cmdlet.CmdletName = CmdLetName.GetMailBoxes;
                iMailBoxCollection = (MailBoxCollection)ExecuteCmdlet();
                if (iMailBoxCollection != null)
                {
                    arrMBNames = iMailBoxCollection.arrMailBoxes;
                }
                if (arrMBNames != null)
                {
                    // Array.Sort uses the default string comparer, so the order follows the
                    // current culture.
                    Array.Sort(arrMBNames);//sorting
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("GetMailBoxes", e);
                SeldaraTrace.Trace("GetMailBoxes: sDataBase=", sDataBase);
                throw e;
            }
            return arrMBNames;
        }
        /// <summary>
        /// Lists every non-system mailbox as a MailBoxEntity with its "DisplayName (ExchangeGuid)"
        /// name, primary SMTP address and server, sorted by name. The three parallel arrays from
        /// ExecuteCmdlet are first joined into entities by index. They are then loaded into a
        /// DataTable, sorted through its default view and copied back, with each value trimmed.
        /// </summary>
        public MailBoxEntity[] GetExchangeMailBoxes()
        {
            Command command = null;
            sb = null;
            MailBoxCollection iMailBoxCollection = null;

            string[] arrMBNames = null;
            string[] arrSMTPAddress = null;
            string[] arrServerNames = null;
            MailBoxEntity[] arrMailBoxEntity = null;

            try
            {
                command = new Command("Get-MailBox");
                command.Parameters.Add("ResultSize", "Unlimited");
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(command);
                cmdlet.CmdletName = CmdLetName.GetExchangeMailBoxes;
                iMailBoxCollection = (MailBoxCollection)ExecuteCmdlet();
                if (iMailBoxCollection != null)
                {
                    arrMBNames = iMailBoxCollection.arrMailBoxes;
                    arrSMTPAddress = iMailBoxCollection.arrSMTPAddress;
                    arrServerNames = iMailBoxCollection.arrServerName;
                }
                int i = 0;
                // Entities are built from the arrays at the same index, and ExecuteCmdlet fills
                // those indexes from one mailbox each.
                arrMailBoxEntity = new MailBoxEntity[arrMBNames.Length];
                for (i = 0; i < arrMBNames.Length; i++)
                {
                    arrMailBoxEntity[i] = new MailBoxEntity();
                    arrMailBoxEntity[i].Name = arrMBNames[i];
                    arrMailBoxEntity[i].SMTPAddress = arrSMTPAddress[i];
                    arrMailBoxEntity[i].sServerName = arrServerNames[i];
                }

                if (arrMailBoxEntity != null && arrMailBoxEntity.Length != 0)
                {
                    DataTable dataTable = new DataTable();
                    dataTable.Columns.Add("Name");
                    dataTable.Columns.Add("SMTPAddress");
                    dataTable.Columns.Add("sServerName");
                    for (i = 0; i < arrMBNames.Length; i++)
                    {
                        dataTable.Rows.Add(arrMailBoxEntity[i].Name, arrMailBoxEntity[i].SMTPAddress, arrMailBoxEntity[i].sServerName);
                    }
                    if (dataTable != null && dataTable.Rows.Count > 0)
                    {
                        // Sorting the rows of a DataView keeps each row's three columns together,
                        // which sorting the three arrays separately would not.
                        DataView dataView = dataTable.DefaultView;
                        dataView.Sort = "Name Asc";

                        // ToTable returns the rows in the view's sort order, and that order is
                        // copied into a new entity array of the same length.
                        dataTable = dataView.ToTable();
                        arrMailBoxEntity = new MailBoxEntity[dataTable.Rows.Count];
                        for (i = 0; i < dataTable.Rows.Count; i++)
                        {
                            arrMailBoxEntity[i] = new MailBoxEntity();
                            arrMailBoxEntity[i].Name = dataTable.Rows[i][0].ToString().Trim();
                            arrMailBoxEntity[i].SMTPAddress = dataTable.Rows[i][1].ToString().Trim();
                            arrMailBoxEntity[i].sServerName = dataTable.Rows[i][2].ToString().Trim();
                        }
                        if (dataView != null)
                            dataView.Dispose();
                        if (dataTable != null)
                            dataTable.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("GetExchangeMailBoxes", e);
                throw e;
            }
            return arrMailBoxEntity;
        }
        /// <summary>
        /// Copies matching messages from one recovery database mailbox with Restore-Mailbox into a
        /// new folder named Recovery_ plus a GUID in the discovery mailbox. Returns that folder
        /// name for GetEmailsFromSearchResults. Keywords are passed only when non-empty, and the
        /// recipient and sender lists only when their first entry is non-empty; both arrays must be
        /// non-null, since their Length is read first. Start and end dates are passed every time.
        /// </summary>
        public string SearchRecoveryDB(SearchRecoveryDBEntity search)
        {
            Command cmd = null;
            sb = null;
            string sTargetFolder = "";
            string sMailbox = "";
            try
            {
                sTargetFolder = "Recovery_" + System.Guid.NewGuid().ToString();

                sMailbox = search.recoveryMailboxName;
                cmd = new Command("Restore-Mailbox");
                // ID is the mailbox receiving the copies, named by the discovery mailbox's display
                // name from Initialize.
                cmd.Parameters.Add("ID", sSMTPAddressDiscoveryDisplayName);
                cmd.Parameters.Add("RecoveryDatabase", search.recoveryDBName);
                cmd.Parameters.Add("RecoveryMailbox", sMailbox);
                // DeleteRecoveryFolders later removes folders with this Recovery_ prefix.
                cmd.Parameters.Add("TargetFolder", sTargetFolder);
                if (search.subject != null && search.subject != "")
                    cmd.Parameters.Add("SubjectKeyWords", search.subject);

                if (search.Body != null && search.Body != "")
                    cmd.Parameters.Add("Contentkeywords", search.Body);
                if (search.Recipients.Length > 0 && search.Recipients[0] != null && search.Recipients[0].ToString() != "")
                    cmd.Parameters.Add("RecipientKeywords", search.Recipients);
                if (search.Senders.Length > 0 && search.Senders[0] != null && search.Senders[0].ToString() != "")
                    cmd.Parameters.Add("SenderKeywords", search.Senders);
                cmd.Parameters.Add("StartDate", search.startDate);
                cmd.Parameters.Add("EndDate", search.endDate);
                cmd.Parameters.Add("Confirm", false);
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(cmd);
                cmdlet.CmdletName = CmdLetName.SearchRecoveryDB;
                ExecuteCmdlet();
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("SearchRecoveryDB(SearchRecoveryDBEntity)", e);
                SeldaraTrace.Trace("SearchRecoveryDB: search=", search);
                throw e;
            }
            return sTargetFolder;


        }

        /// <summary>
        /// Same as the one-argument SearchRecoveryDB, except that a non-empty sFolder is used as
        /// the target folder, so several mailboxes can be copied into one folder. An empty sFolder
        /// gets a new Recovery_ GUID name.
        /// </summary>
        public string SearchRecoveryDB(SearchRecoveryDBEntity search, string sFolder)
        {
            Command cmd = null;
            sb = null;
            string sTargetFolder = "";
            string sMailbox = "";

            try
            {


                if (sFolder == "")
                {
                    sTargetFolder = "Recovery_" + System.Guid.NewGuid().ToString();
                }
                else
                {
                    sTargetFolder = sFolder;
                }
                sMailbox = search.recoveryMailboxName;
                cmd = new Command("Restore-Mailbox");
                cmd.Parameters.Add("ID", sSMTPAddressDiscoveryDisplayName);
                cmd.Parameters.Add("RecoveryDatabase", search.recoveryDBName);
                cmd.Parameters.Add("RecoveryMailbox", sMailbox);
                cmd.Parameters.Add("TargetFolder", sTargetFolder);
                if (search.subject != null && search.subject != "")
                    cmd.Parameters.Add("SubjectKeyWords", search.subject);

                if (search.Body != null && search.Body != "")
                    cmd.Parameters.Add("Contentkeywords", search.Body);
                if (search.Recipients.Length > 0 && search.Recipients[0] != null && search.Recipients[0].ToString() != "")
                    cmd.Parameters.Add("RecipientKeywords", search.Recipients);
                if (search.Senders.Length > 0 && search.Senders[0] != null && search.Senders[0].ToString() != "")
                    cmd.Parameters.Add("SenderKeywords", search.Senders);
                cmd.Parameters.Add("StartDate", search.startDate);
                cmd.Parameters.Add("EndDate", search.endDate);
                cmd.Parameters.Add("Confirm", false);
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(cmd);
                cmdlet.CmdletName = CmdLetName.SearchRecoveryDB;
                ExecuteCmdlet();

            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("SearchRecoveryDB(SearchRecoveryDBEntity, string)", e);
                SeldaraTrace.Trace("SearchRecoveryDB: search=", search, ",sFolder=", sFolder);
                throw e;
            }
            return sTargetFolder;


        }
        /// <summary>
        /// Starts a detect-only mailbox repair request on repairEntity.rdbName for four corruption
        /// types. Returns true when a request id came back. ExecuteCmdlet stores that id in
        /// Controller.requestID, which GetEventLog then uses to find the request's events.
        /// </summary>
        public bool NewMailboxRepairRequestDetect(NewMailboxRepairRequestDetectEntity repairEntity)
        {
            Command cmd = null;
            sb = null;
            bool bRetVal = false;
            try
            {
                // Passed as one comma-separated string, not an array.
                string sType = "FolderView,ProvisionedFolder,SearchFolder,AggregateCounts";
                cmd = new Command("New-MailboxRepairRequest");
                cmd.Parameters.Add("database", repairEntity.rdbName);
                cmd.Parameters.Add("CorruptionType", sType);
                // Added without a value, so it is passed as the -DetectOnly switch.
                cmd.Parameters.Add("DetectOnly");
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(cmd);
                cmdlet.CmdletName = CmdLetName.MailboxRepairRequestDetect;
                if (ExecuteCmdlet() != null)
                {
                    bRetVal = true;
                }
                else
                {
                    bRetVal = false;
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("NewMailboxRepairRequestDetect", e);
                SeldaraTrace.Trace("NewMailboxRepairRequestDetect: repairEntity=", repairEntity);
                throw e;
            }
            return bRetVal;
        }

        /// <summary>
        /// Returns true when the Application log on getEventLogEntity.computerName has an entry
        /// whose EventID matches eventID and whose Message matches Controller.requestID. It must
        /// follow a repair request, so that requestID is set. -match treats the request id as a
        /// regular expression; only quotes are escaped for the literal.
        /// </summary>
        public bool GetEventLog(GetEventLogEntity getEventLogEntity, string eventID)
        {
            Command cmd = null;
            sb = null;
            using RunspaceInvoke invokeCommand = new RunspaceInvoke();
            bool bRetVal = false;
            try
            {
                cmd = new Command("Get-EventLog");
                cmd.Parameters.Add("LogName", "Application");
                cmd.Parameters.Add("ComputerName", getEventLogEntity.computerName);
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(cmd);
                // -contains compares the EventID with the quoted eventID text. The whole test runs
                // in the local runspace after Get-EventLog returns.
                sb = (ScriptBlock)invokeCommand.Invoke("{($_.EventID -contains '" + EscapeScriptLiteral(eventID) + "') -and ($_.Message -match '" +
                    EscapeScriptLiteral(Controller.requestID) + "')}")[0].BaseObject;
                cmdlet.CmdletName = CmdLetName.GetEventLog;
                if (ExecuteCmdlet() != null)
                {
                    bRetVal = true;
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("GetEventLog", e);
                SeldaraTrace.Trace("GetEventLog: getEventLogEntity=", getEventLogEntity, ",eventID=", eventID);
                throw e;
            }
            return bRetVal;
        }

        /// <summary>
        /// Same request without DetectOnly, so the repair is carried out. The returned id also
        /// overwrites Controller.requestID.
        /// </summary>
        public bool NewMailboxRepairRequest(NewMailboxRepairRequestEntity repairEntity)
        {
            Command cmd = null;
            sb = null;
            bool bRetVal = false;
            try
            {
                string sType = "FolderView,ProvisionedFolder,SearchFolder,AggregateCounts";
                cmd = new Command("New-MailboxRepairRequest");
                cmd.Parameters.Add("database", repairEntity.rdbName);
                cmd.Parameters.Add("CorruptionType", sType);
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(cmd);
                cmdlet.CmdletName = CmdLetName.MailboxRepairRequest;
                if (ExecuteCmdlet() != null)
                {
                    bRetVal = true;
                }
                else
                {
                    bRetVal = false;
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("NewMailboxRepairRequest", e);
                SeldaraTrace.Trace("NewMailboxRepairRequest: repairEntity=", repairEntity);
                throw e;
            }
            return bRetVal;
        }

        /// <summary>
        /// Runs scriptFile as a command rather than as script text, which is what the false
        /// argument selects. param1 is added as a parameter name without a value, and param2 as an
        /// unnamed value. Returns true when no exception occurs; failures are rethrown, so false is
        /// never returned.
        /// </summary>
        public bool ResetSearchIndex(string scriptFile, string param1, string param2)
        {
            Command cmd = null;
            sb = null;
            bool bRetVal = false;
            try
            {
                cmd = new Command(scriptFile, false);
                cmd.Parameters.Add(param1);
                cmd.Parameters.Add(null, param2);
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(cmd);
                cmdlet.CmdletName = CmdLetName.ResetSearchIndex;

                ExecuteCmdlet();
                bRetVal = true;
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("ResetSearchIndex", e);
                SeldaraTrace.Trace("ResetSearchIndex: scriptFile=", scriptFile, ",param1", param1, ",param2=", param2);
                throw e;
            }
            return bRetVal;
        }
        /// <summary>
        /// Creates a mailbox search named Search_ plus a GUID over the given source mailboxes, with
        /// a fixed discovery mailbox identity as the target. The mailbox names are joined with
        /// commas: A, B and C give "A,B,C". The search name is not returned, and the cmdlet output
        /// is ignored.
        /// </summary>
        public void SearchMailBoxes(SearchRecoveryDBEntity search)
        {
            Command cmd = null;
            sb = null;
            string sFolderName = "";
            string sMailboxes = "";
            string strQuery = "";
            try
            {
                sFolderName = "Search_" + System.Guid.NewGuid();
                cmd = new Command("New-MailboxSearch");
                cmd.Parameters.Add("Name", sFolderName);
                int iCount = 0;
                foreach (string sName in search.arrSourceMailboxesEntity.arrMailBoxes)
                {
                    sMailboxes += sName;
                    iCount++;
                    if (iCount != search.arrSourceMailboxesEntity.arrMailBoxes.Length)
                        sMailboxes += ",";
                }
                // Builds a keyword query from body and subject. Body x and subject y give "Body:x
                // Subject:y", and a subject alone gives " Subject:y" with a leading space. When
                // both are empty, an empty query is passed.
                if (search.Body != "")
                    strQuery += "Body:" + search.Body;
                if (search.subject != "")
                    strQuery += " " + "Subject:" + search.subject;
                cmd.Parameters.Add("SourceMailboxes", sMailboxes);
                cmd.Parameters.Add("TargetMailbox", "DiscoverySearchMailbox {D919BA05-46A6-415f-80AD-7E09334BB852}");
                // A DateTime left at its default has ToBinary() of 0, so an unset start or end
                // date is not passed at all.
                if (search.startDate.ToBinary() != 0)
                    cmd.Parameters.Add("StartDate", search.startDate);

                if (search.endDate.ToBinary() != 0)
                    cmd.Parameters.Add("EndDate", search.endDate);
                cmd.Parameters.Add("SearchQuery", strQuery);
                cmd.Parameters.Add("MessageTypes", "Email"); //others could be voiceMail, meetings, etc
                // Sender and recipient arrays are passed whenever they exist, even if they hold
                // only an empty string.
                if (search.Senders != null)
                    cmd.Parameters.Add("Senders", search.Senders);

                if (search.Recipients != null)
                    cmd.Parameters.Add("Recipients", search.Recipients);


                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(cmd);
                cmdlet.CmdletName = CmdLetName.SearchMailboxes;
                ExecuteCmdlet();
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("SearchMailBoxes", e);
                SeldaraTrace.Trace("SearchMailBoxes: search=", search);
                throw e;
            }
        }

        /// <summary>
        /// Rebuilds a message folder's path below the per-mailbox folder as tab-separated names,
        /// binding parents one by one until it meets the folder named sRootFolderName, or a folder
        /// with no parent or no name. Each ancestor visited is prepended, except the one whose
        /// parent is the root. For Sub in Inbox in "Recovery - Sales" in the root, the result is
        /// "Inbox\tSub". Each level costs one EWS Bind.
        /// </summary>
        string GetSearchEmailOriginalFullPath(Microsoft.Exchange.WebServices.Data.Folder folder, string sRootFolderName)
        {
            string sFullPath = folder.DisplayName;
            var parentFolder = folder;
            while (true)
            {
                var pf = parentFolder;
                var pfid = parentFolder.ParentFolderId;
                if (null == pfid)
                    break;

                // One EWS call per level; pf keeps the folder bound in the previous step, and that
                // is the one prepended below.
                parentFolder = Folder.Bind(service, pfid);
                if (null == parentFolder || null == parentFolder.DisplayName || parentFolder.DisplayName.Equals(sRootFolderName))
                    break;
                if (null != pf)
                {
                    if (null != pf.DisplayName)
                    {
                        // The starting folder is already in sFullPath, so it is skipped when it
                        // comes round as pf.
                        if (pf != folder)
                        {
                            sFullPath = pf.DisplayName + "\t" + sFullPath;
                        }
                    }
                }
            }
            return sFullPath;
        }

        /// <summary>
        /// Collects every email message in the folders below the top-level folder named sFolderName
        /// in the impersonated mailbox, such as a Recovery_ folder from SearchRecoveryDB, as
        /// EmailEntity objects. The first pass counts email messages with Id-only views to size the
        /// array; the second loads each message's details and copies them. Returns null when no
        /// top-level folder has that name, and an empty array when no messages are found.
        /// </summary>
        public EmailEntity[] GetEmailsFromSearchResults(string sFolderName)
        {
            EmailEntity[] iEmailEntity = null;
            EmailEntity iCurrEmailEntity = null;
            int nCountRows = 0;
            // Id-only view used both for counting and for listing items before each full Load.
            ItemView valueResultsView = new ItemView(Int32.MaxValue);
            MailBoxEntity mailBoxEntity = new MailBoxEntity();
            try
            {
                // Reconnects with the stored credentials when the service has not been opened.
                if (service == null)
                    Initialize(serverName, username, password);
                // A default FolderView lists only direct children of the message folder root, so
                // sFolderName must be a top-level folder.
                FindFoldersResults findFolderResults = service.FindFolders(WellKnownFolderName.MsgFolderRoot, new FolderView(Int32.MaxValue));
                ItemView detailResultsView = new ItemView(Int32.MaxValue);
                valueResultsView.PropertySet = new PropertySet(BasePropertySet.IdOnly);

                // Details are loaded per message with Load, one EWS call each, using this property
                // set with the body requested as plain text.
                detailResultsView.PropertySet = new PropertySet(BasePropertySet.IdOnly, ItemSchema.Subject, EmailMessageSchema.ToRecipients, ItemSchema.ParentFolderId,
                                         ItemSchema.HasAttachments, EmailMessageSchema.Sender, ItemSchema.Importance, ItemSchema.Body, EmailMessageSchema.BccRecipients,
                                         EmailMessageSchema.CcRecipients, ItemSchema.Culture, ItemSchema.LastModifiedName, ItemSchema.LastModifiedTime, ItemSchema.DateTimeCreated,
                                         ItemSchema.DateTimeReceived, ItemSchema.DateTimeSent, EmailMessageSchema.From, EmailMessageSchema.ReceivedBy, ItemSchema.Id);
                detailResultsView.PropertySet.RequestedBodyType = BodyType.Text;

                FolderId parentFolderId = null;
                foreach (Folder folder in findFolderResults)
                {
                    if (folder.DisplayName == sFolderName)
                    {
                        parentFolderId = folder.Id;
                        break;
                    }
                }
                if (Controller.bCancelSearch)
                {
                    Controller.bCancelSearch = false;
                    throw new Exception("user cancelled the search operation.");
                }
                if (parentFolderId != null)
                {
                    // Deep traversal returns every descendant of the search folder but not the
                    // search folder itself, so messages lying directly inside it are not
                    // collected.
                    findFolderResults = service.FindFolders(parentFolderId, new FolderView(Int32.MaxValue) { Traversal = FolderTraversal.Deep });
                    nCountRows = 0;
                    foreach (Folder folder in findFolderResults)
                    {
                        FindItemsResults<Item> findResults = service.FindItems(folder.Id, valueResultsView);
                        foreach (Item item in findResults.Items)
                        {
                            if (item is EmailMessage)
                            {
                                nCountRows++;
                            }
                        }
                    }
                    // The array is sized from the first pass, and the second pass fills it in the
                    // same folder and item order.
                    iEmailEntity = new EmailEntity[nCountRows];
                    nCountRows = 0;
                    if (Controller.bCancelSearch)
                    {
                        Controller.bCancelSearch = false;
                        throw new Exception("user cancelled the search operation.");
                    }
                    foreach (Folder folder in findFolderResults)
                    {
                        FindItemsResults<Item> findResults = service.FindItems(folder.Id, valueResultsView);
                        foreach (Item item in findResults.Items)
                        {
                            if (item is EmailMessage)
                            {
                                EmailMessage iCurrEmailMessage = (EmailMessage)item;
                                iCurrEmailMessage.Load(detailResultsView.PropertySet);
                                if (Controller.bCancelSearch)
                                {
                                    Controller.bCancelSearch = false;
                                    throw new Exception("user cancelled the search operation.");
                                }
                                iEmailEntity[nCountRows] = new EmailEntity();
                                iCurrEmailEntity = iEmailEntity[nCountRows];
                                Utility.CopyEmailRecipients(iCurrEmailMessage, iCurrEmailEntity);

                                try
                                {
                                    if (null != iCurrEmailMessage.From && null != iCurrEmailMessage.From.Address)
                                    {
                                        iCurrEmailEntity.FromAddress = iCurrEmailMessage.From.Address;
                                    }
                                    if (null != iCurrEmailMessage.From && null != iCurrEmailMessage.From.Name)
                                    {
                                        iCurrEmailEntity.FromName = iCurrEmailMessage.From.Name;
                                    }
                                    if (null != folder.DisplayName)
                                    { 
                                        // ParentFolderName holds the tab-separated path below the
                                        // per-mailbox folder, which getTargetFolder splits when
                                        // restoring.
                                        iCurrEmailEntity.ParentFolderName = GetSearchEmailOriginalFullPath(folder, sFolderName);
                                        // mailBoxEntity from the previous message is passed in, so
                                        // GetOriginalMailbox can skip the address lookup when
                                        // consecutive folders belong to the same mailbox.
                                        mailBoxEntity = GetOriginalMailbox(folder, sFolderName, mailBoxEntity);
                                        iCurrEmailEntity.OriginalMailBox = mailBoxEntity;
                                        // When no mailbox name could be found from the folder
                                        // chain, the sender stands in as the original mailbox, so
                                        // the restore and download grouping still has an entry for
                                        // the message.
                                        if (mailBoxEntity.Name == "" && null != iCurrEmailEntity.FromAddress && null != iCurrEmailEntity.FromName)
                                        {
                                            iCurrEmailEntity.OriginalMailBox = new MailBoxEntity();
                                            iCurrEmailEntity.OriginalMailBox.Name = iCurrEmailEntity.FromName;
                                            iCurrEmailEntity.OriginalMailBox.SMTPAddress = iCurrEmailEntity.FromAddress;
                                        }
                                    }
                                    if (null != iCurrEmailMessage.Culture)
                                    {
                                        iCurrEmailEntity.Culture = iCurrEmailMessage.Culture;
                                    }
                                    iCurrEmailEntity.DateTimeCreated = iCurrEmailMessage.DateTimeCreated;
                                    iCurrEmailEntity.DateTimeReceived = iCurrEmailMessage.DateTimeReceived;
                                    iCurrEmailEntity.DateTimeSent = iCurrEmailMessage.DateTimeSent;
                                    iCurrEmailEntity.HasAttachments = iCurrEmailMessage.HasAttachments;

                                    if (null != iCurrEmailMessage.Id)
                                    {
                                        iCurrEmailEntity.Id = iCurrEmailMessage.Id.UniqueId;
                                    }
                                    iCurrEmailEntity.Importance = iCurrEmailMessage.Importance.ToString();
                                    if (null != iCurrEmailMessage.LastModifiedName)
                                    {
                                        iCurrEmailEntity.LastModifiedName = iCurrEmailMessage.LastModifiedName;
                                    }
                                    iCurrEmailEntity.LastModifiedTime = iCurrEmailMessage.LastModifiedTime;
                                    if (null != iCurrEmailMessage.ParentFolderId.UniqueId)
                                    {
                                        iCurrEmailEntity.ParentFolderId = iCurrEmailMessage.ParentFolderId.UniqueId;
                                    }
                                    if (null != iCurrEmailMessage.ReceivedBy && null != iCurrEmailMessage.ReceivedBy.Address)
                                    {
                                        iCurrEmailEntity.ReceivedByAddress = iCurrEmailMessage.ReceivedBy.Address;
                                    }
                                    if (null != iCurrEmailMessage.ReceivedBy && null != iCurrEmailMessage.ReceivedBy.Name)
                                    {
                                        iCurrEmailEntity.ReceivedByName = iCurrEmailMessage.ReceivedBy.Name;
                                    }
                                    if (null != iCurrEmailMessage.Subject)
                                    {
                                        iCurrEmailEntity.Subject = iCurrEmailMessage.Subject.ToString();
                                    }
                                    if (null != iCurrEmailMessage.Body)
                                    {
                                        iCurrEmailEntity.Body = iCurrEmailMessage.Body.Text;
                                    }
                                }
                                catch (NullReferenceException exc)
                                {
                                    // Traced here with this method's tag, then traced again by the
                                    // outer handler before reaching the caller.
                                    SeldaraTrace.Trace("GetEmailsFromSearchResults(string)", exc);
                                    SeldaraTrace.Trace("GetEmailsFromSearchResults: sFolderName=", sFolderName);
                                    throw exc;
                                }
                                // Advances only after a message was fully copied, so the index
                                // matches the first pass's count.
                                nCountRows++;
                            }

                        }
                    }
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("GetEmailsFromSearchResults(string)", e);
                SeldaraTrace.Trace("GetEmailsFromSearchResults: sFolderName=", sFolderName);
                throw e;
            }
            return iEmailEntity;

        }

        /// <summary>
        /// Same collection as the one-argument overload, filtered by attachment status: with keeps
        /// messages that have attachments, without keeps those that have none, withAndwithout keeps
        /// all, and any other value keeps none. ParentFolderName here is the folder's own display
        /// name, not the full path.
        /// </summary>
        public EmailEntity[] GetEmailsFromSearchResults(string sFolderName, int iAttachmentStatus)
        {
            EmailEntity[] iEmailEntity = null;
            EmailEntity iCurrEmailEntity = null;
            int nCountRows = 0;
            ItemView valueResultsView = new ItemView(Int32.MaxValue);
            MailBoxEntity mailBoxEntity = new MailBoxEntity();
            try
            {
                if (service == null)
                    Initialize(serverName, username, password);
                FindFoldersResults findFolderResults = service.FindFolders(WellKnownFolderName.MsgFolderRoot, new FolderView(Int32.MaxValue));
                ItemView detailResultsView = new ItemView(Int32.MaxValue);
                valueResultsView.PropertySet = new PropertySet(BasePropertySet.IdOnly);

                detailResultsView.PropertySet = new PropertySet(BasePropertySet.IdOnly, ItemSchema.Subject, EmailMessageSchema.ToRecipients, ItemSchema.ParentFolderId,
                                         ItemSchema.HasAttachments, EmailMessageSchema.Sender, ItemSchema.Importance, ItemSchema.Body, EmailMessageSchema.BccRecipients,
                                         EmailMessageSchema.CcRecipients, ItemSchema.Culture, ItemSchema.LastModifiedName, ItemSchema.LastModifiedTime, ItemSchema.DateTimeCreated,
                                         ItemSchema.DateTimeReceived, ItemSchema.DateTimeSent, EmailMessageSchema.From, EmailMessageSchema.ReceivedBy, ItemSchema.Id);
                detailResultsView.PropertySet.RequestedBodyType = BodyType.Text;

                FolderId parentFolderId = null;
                foreach (Folder folder in findFolderResults)
                {
                    if (folder.DisplayName == sFolderName)
                    {
                        parentFolderId = folder.Id;
                        break;
                    }
                }
                if (Controller.bCancelSearch)
                {
                    Controller.bCancelSearch = false;
                    throw new Exception("user cancelled the search operation.");
                }
                if (parentFolderId != null)
                {
                    findFolderResults = service.FindFolders(parentFolderId, new FolderView(Int32.MaxValue) { Traversal = FolderTraversal.Deep });
                    nCountRows = 0;
                    foreach (Folder folder in findFolderResults)
                    {
                        FindItemsResults<Item> findResults = service.FindItems(folder.Id, valueResultsView);

                        foreach (Item item in findResults.Items)
                        {
                            if (item is EmailMessage)
                            {
                                // Counting must apply the same rule as the second pass so the
                                // array is filled exactly. For with or without, each message is
                                // loaded to learn HasAttachments, an extra EWS call per message
                                // that the keep-all case avoids.
                                switch (iAttachmentStatus)
                                {
                                    case (int)AttachmentStatus.with:
                                        item.Load(detailResultsView.PropertySet);
                                        if (item != null && item.HasAttachments == true)
                                        {
                                            nCountRows++;
                                        }
                                        break;
                                    case (int)AttachmentStatus.without:
                                        item.Load(detailResultsView.PropertySet);
                                        if (item != null && item.HasAttachments == false)
                                        {
                                            nCountRows++;
                                        }
                                        break;
                                    case (int)AttachmentStatus.withAndwithout:
                                        nCountRows = nCountRows + 1;
                                        break;
                                }
                            }
                        }
                    }
                    iEmailEntity = new EmailEntity[nCountRows];
                    nCountRows = 0;
                    if (Controller.bCancelSearch)
                    {
                        Controller.bCancelSearch = false;
                        throw new Exception("user cancelled the search operation.");
                    }
                    foreach (Folder folder in findFolderResults)
                    {
                        FindItemsResults<Item> findResults = service.FindItems(folder.Id, valueResultsView);
                        foreach (Item item in findResults.Items)
                        {
                            if (item is EmailMessage)
                            {
                                EmailMessage iCurrEmailMessage = (EmailMessage)item;
                                iCurrEmailMessage.Load(detailResultsView.PropertySet);
                                if (Controller.bCancelSearch)
                                {
                                    Controller.bCancelSearch = false;
                                    throw new Exception("user cancelled the search operation.");
                                }
                                switch (iAttachmentStatus)
                                {
                                    case (int)AttachmentStatus.with:
                                        if (item.HasAttachments == true)
                                        {
                                            iCurrEmailEntity = new EmailEntity();
                                        }
                                        else
                                        {
                                            // continue here moves the enclosing foreach to the
                                            // next item without advancing nCountRows, so skipped
                                            // messages leave no gap in the array.
                                            continue;
                                        }
                                        break;
                                    case (int)AttachmentStatus.without:
                                        if (item.HasAttachments == false)
                                        {
                                            iCurrEmailEntity = new EmailEntity();
                                        }
                                        else
                                        {
                                            continue;
                                        }
                                        break;
                                    case (int)AttachmentStatus.withAndwithout:
                                        iCurrEmailEntity = new EmailEntity();
                                        break;
                                    // An unknown status skips every message, matching the zero
                                    // count of the first pass.
                                    default:
                                        continue;
                                }

                                iEmailEntity[nCountRows] = iCurrEmailEntity;

                                Utility.CopyEmailRecipients(iCurrEmailMessage, iCurrEmailEntity);

                                try
                                {
                                    if (null != iCurrEmailMessage.From && null != iCurrEmailMessage.From.Address)
                                    {
                                        iCurrEmailEntity.FromAddress = iCurrEmailMessage.From.Address;
                                    }
                                    if (null != iCurrEmailMessage.From && null != iCurrEmailMessage.From.Name)
                                    {
                                        iCurrEmailEntity.FromName = iCurrEmailMessage.From.Name;
                                    }
                                    if (null != folder.DisplayName)
                                    {
                                        iCurrEmailEntity.ParentFolderName = folder.DisplayName;
                                        mailBoxEntity = GetOriginalMailbox(folder, sFolderName, mailBoxEntity);
                                        iCurrEmailEntity.OriginalMailBox = mailBoxEntity;
                                        if (mailBoxEntity.Name == "" && null != iCurrEmailEntity.FromAddress && null != iCurrEmailEntity.FromName)
                                        {
                                            iCurrEmailEntity.OriginalMailBox = new MailBoxEntity();
                                            iCurrEmailEntity.OriginalMailBox.Name = iCurrEmailEntity.FromName;
                                            iCurrEmailEntity.OriginalMailBox.SMTPAddress = iCurrEmailEntity.FromAddress;
                                        }
                                    }
                                    if (null != iCurrEmailMessage.Culture)
                                    {
                                        iCurrEmailEntity.Culture = iCurrEmailMessage.Culture;
                                    }
                                    iCurrEmailEntity.DateTimeCreated = iCurrEmailMessage.DateTimeCreated;
                                    iCurrEmailEntity.DateTimeReceived = iCurrEmailMessage.DateTimeReceived;
                                    iCurrEmailEntity.DateTimeSent = iCurrEmailMessage.DateTimeSent;
                                    iCurrEmailEntity.HasAttachments = iCurrEmailMessage.HasAttachments;
                                    if (null != iCurrEmailMessage.Id)
                                    {
                                        iCurrEmailEntity.Id = iCurrEmailMessage.Id.UniqueId;
                                    }
                                    iCurrEmailEntity.Importance = iCurrEmailMessage.Importance.ToString();
                                    if (null != iCurrEmailMessage.LastModifiedName)
                                    {
                                        iCurrEmailEntity.LastModifiedName = iCurrEmailMessage.LastModifiedName;
                                    }
                                    iCurrEmailEntity.LastModifiedTime = iCurrEmailMessage.LastModifiedTime;
                                    if (null != iCurrEmailMessage.ParentFolderId.UniqueId)
                                    {
                                        iCurrEmailEntity.ParentFolderId = iCurrEmailMessage.ParentFolderId.UniqueId;
                                    }
                                    if (null != iCurrEmailMessage.ReceivedBy && null != iCurrEmailMessage.ReceivedBy.Address)
                                    {
                                        iCurrEmailEntity.ReceivedByAddress = iCurrEmailMessage.ReceivedBy.Address;
                                    }
                                    if (null != iCurrEmailMessage.ReceivedBy && null != iCurrEmailMessage.ReceivedBy.Name)
                                    {
                                        iCurrEmailEntity.ReceivedByName = iCurrEmailMessage.ReceivedBy.Name;
                                    }
                                    if (null != iCurrEmailMessage.Subject)
                                    {
                                        iCurrEmailEntity.Subject = iCurrEmailMessage.Subject.ToString();
                                    }
                                    if (null != iCurrEmailMessage.Body)
                                    {
                                        iCurrEmailEntity.Body = iCurrEmailMessage.Body.Text;
                                    }
                                }
                                catch (NullReferenceException exc)
                                {
                                    SeldaraTrace.Trace("GetEmailsFromSearchResults(string, int)", exc);
                                    SeldaraTrace.Trace("GetEmailsFromSearchResults: sFolderName=", sFolderName, ",iAttachmentStatus=", iAttachmentStatus);
                                    throw exc;
                                }
                                nCountRows++;

                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("GetEmailsFromSearchResults(string, int)", e);
                SeldaraTrace.Trace("GetEmailsFromSearchResults: sFolderName=", sFolderName, ",iAttachmentStatus=", iAttachmentStatus);
                throw e;
            }
            return iEmailEntity;
        }


        /// <summary>
        /// Works out which mailbox a message folder came from by climbing from parentFolder to the
        /// folder named sRootFolderName. It reads the name of the folder just below the root, such
        /// as the "Recovery - &lt;mailbox&gt;" folders SearchRecoveryDB2013 requests. The address
        /// comes from lastMailbox when its name matches ignoring case, otherwise from
        /// GetSMTPAddress. When neither gives one, SMTPAddress stays null.
        /// </summary>
        private MailBoxEntity GetOriginalMailbox(Folder parentFolder, string sRootFolderName, MailBoxEntity lastMailbox)
        {
            Folder tempFolder = null;
            Folder previousFolder = null;
            MailBoxEntity mailboxEntity = new MailBoxEntity();
            string sMailboxName = "";
            char[] delimiterChars = { '-' };
            String[] folderNameArray = null;
            try
            {

                previousFolder = parentFolder;// assume it is a recovery folder
                tempFolder = parentFolder;//current folder
                // Each step binds the parent with one EWS call. When the loop reaches the root,
                // previousFolder is the root's direct child on the path.
                while (tempFolder != null && tempFolder.DisplayName != sRootFolderName)
                {
                    previousFolder = tempFolder;
                    tempFolder = Folder.Bind(service, tempFolder.ParentFolderId);
                }
                if (tempFolder == null) // root folder not found
                {
                    mailboxEntity.Name = "";
                    return mailboxEntity;
                }
                // That child's name must contain a dash, since the part after the first dash is
                // read.
                folderNameArray = previousFolder.DisplayName.Split(delimiterChars);
                if (folderNameArray != null && folderNameArray[1] != null)
                {
                    // On Exchange 2010 SP2 or earlier the last dash-separated part is a suffix and
                    // is dropped; later versions keep every part. For example, "Recovery - Sales
                    // Team - 01" gives "Sales Team" with nSkipLast = 1, and "Sales Team - 01"
                    // with nSkipLast = 0.
                    int nSkipLast = 0;
                    if (service.RequestedServerVersion > ExchangeVersion.Exchange2010_SP2)
                        nSkipLast = 0;
                    else
                        nSkipLast = 1;

                    // Joins the parts back with dashes, so a mailbox name that itself contains one
                    // survives. "Recovery - A-B" splits into three parts and, with nSkipLast 0,
                    // gives "A-B" after trimming.
                    for (int i = 1; i < (folderNameArray.Length - nSkipLast); i++)
                    {
                        sMailboxName += folderNameArray[i];
                        if (i < folderNameArray.Length - 1 - nSkipLast)
                            sMailboxName += "-";
                    }
                    sMailboxName = sMailboxName.Trim();
                    SeldaraTrace.Trace("GetOriginalMailbox: Version:", service.RequestedServerVersion, ", DisplayName: ", previousFolder.DisplayName, ", extracted mailbox: ", sMailboxName);
                    // Reusing lastMailbox avoids a full Get-Mailbox scan for each message of the
                    // same mailbox.
                    if (lastMailbox.Name != null && lastMailbox.SMTPAddress != null && lastMailbox.Name.Equals(sMailboxName, StringComparison.OrdinalIgnoreCase))
                    {
                        mailboxEntity.SMTPAddress = lastMailbox.SMTPAddress;
                    }
                    else
                    {
                        // GetSMTPAddress runs a cmdlet and replaces sb and cmdlet. No caller here
                        // has a command pending at this point.
                        EmailAddress iEmailAddress = GetSMTPAddress(sMailboxName);
                        if (iEmailAddress != null)
                        {
                            mailboxEntity.SMTPAddress = iEmailAddress.Address;
                        }
                    }
                    // Name is set even when no address was found. DownloadFileAttachments and
                    // RestoreEmailsToOriginal treat such a mailbox differently from an empty name.
                    mailboxEntity.Name = sMailboxName;
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("GetOriginalMailbox", e);
                SeldaraTrace.Trace("GetOriginalMailbox: parentFolder=", parentFolder, ",sRootFolderName=", sRootFolderName);
                throw e;
            }
            return mailboxEntity;
        }

        /// <summary>
        /// Finds or creates the tab-separated folder path in the mailbox service currently
        /// impersonates. A positive nTopFolderId is cast to WellKnownFolderName, that folder is
        /// bound as the start, and the first name in the path is skipped. Otherwise the walk starts
        /// at the message folder root and uses every name. Each name is looked up among direct
        /// children by exact display name and created when absent; -1 with "Inbox\tProjects" gives
        /// root/Inbox/Projects.
        /// </summary>
        Folder getTargetFolder(Microsoft.Exchange.WebServices.Data.Mailbox mailbox, int nTopFolderId, string sTargetFolderName)
        {
            Folder targetfolder = null;
            char[] delimiterChars = { '\t' };
            // The path is tab-separated, as produced by GetSearchEmailOriginalFullPath.
            String[] nameArray = sTargetFolderName.Split(delimiterChars);
            Int32 i = 0;
            if (nTopFolderId > 0)
            {
                WellKnownFolderName wellKnownFolder = (WellKnownFolderName)nTopFolderId;
                targetfolder = Folder.Bind(service, wellKnownFolder);
                if (targetfolder == null)
                    targetfolder = Folder.Bind(service, WellKnownFolderName.Inbox); //to be safe
                i++;
            }
            else
                targetfolder = Folder.Bind(service, WellKnownFolderName.MsgFolderRoot);
            while (i < nameArray.Length)
            {
                FindFoldersResults findFolderResults;
                FolderView targetFolderView = new FolderView(Int32.MaxValue);
                SearchFilter searchFilter = new SearchFilter.IsEqualTo(FolderSchema.DisplayName, nameArray[i]);
                // FindFolders with a default FolderView searches direct children only, so each
                // name matches exactly one level.
                findFolderResults = service.FindFolders(targetfolder.Id, searchFilter, targetFolderView);
                if (findFolderResults.Count() > 0)
                {
                    // If several children share the name, the first one returned is used.
                    targetfolder = findFolderResults.First();
                }
                else
                {
                    Folder folder = new Folder(service);
                    folder.DisplayName = nameArray[i];
                    folder.Save(targetfolder.Id);
                    targetfolder = folder;
                }
                i++;
            }
            return targetfolder;
        }

        /// <summary>
        /// Copies the given messages into each target mailbox under the tab-separated folder path.
        /// The items are first copied into a new "Recovery - &lt;GUID&gt;" folder in the Inbox of
        /// the mailbox being impersonated, and their MIME content is exported to temp files. Then,
        /// for each target, the code impersonates it, rebuilds the messages from those files, finds
        /// or creates the folder with getTargetFolder and saves them there. The finally block
        /// switches impersonation back to the discovery mailbox.
        /// </summary>
        public int RestoreEmailsToTarget(string[] arrMailID, MailBoxEntity[] sTargetMailbox, int nTopFolderId, string sTargetFolderName)
        {
            int nCount = 0;
            string sDestination = "";

            Folder iCurrFolderEntity = null;
            List<Microsoft.Exchange.WebServices.Data.ItemId> movedItemsIds = new List<Microsoft.Exchange.WebServices.Data.ItemId>();
            FileStream fs = null;
            Microsoft.Exchange.WebServices.Data.ItemId id = null;
            byte[] content = null;
            ImpersonatedUserId targetMailbox = null;
            EmailMessage message = null;
            EmailMessage[] arrMessages = null;

            ExtendedPropertyDefinition PidTagMessageFlags = null;
            try
            {
                if (service == null)
                    Initialize(serverName, username, password);

                // get items to copy to new folder
                // get destination folder

                sDestination = "Recovery - " + System.Guid.NewGuid();
                // The new folder's name is published in Controller.sNewFolder.
                Controller.sNewFolder = sDestination;

                Folder destFolder = new Folder(service);
                destFolder.DisplayName = sDestination;

                // Created in the Inbox of whichever mailbox service impersonates at this point.
                destFolder.Save(WellKnownFolderName.Inbox);


                foreach (string sID in arrMailID)
                {
                    id = new Microsoft.Exchange.WebServices.Data.ItemId(sID);
                    movedItemsIds.Add(id);
                }

                // Copying by id keeps the originals in place. nCount counts successful copies
                // here, but it is reset before the saving loop.
                ServiceResponseCollection<MoveCopyItemResponse> response = service.CopyItems(movedItemsIds, destFolder.Id);
                nCount = 0;
                foreach (MoveCopyItemResponse responseItem in response)
                {
                    if (responseItem.Result == Microsoft.Exchange.WebServices.Data.ServiceResult.Success)
                    {
                        nCount++;
                    }
                }

                // MIME content is requested so each copy can be written out whole and re-imported
                // into another mailbox.
                PropertySet propSetMessageBody = new PropertySet(Microsoft.Exchange.WebServices.Data.ItemSchema.MimeContent, ItemSchema.Attachments);

                // get email item
                ItemView valueFoundItems = new ItemView(Int32.MaxValue);
                FindItemsResults<Item> filteredItems = service.FindItems(destFolder.Id, valueFoundItems);

                // process emails
                int iCountItem = 0;

                // Temp files go into a temp subfolder of the application's base directory, which
                // is created when missing.
                string sInputPath = AppDomain.CurrentDomain.BaseDirectory + "\\temp";
                if (!Directory.Exists(sInputPath))
                    Directory.CreateDirectory(sInputPath);

                foreach (Item nextItem in filteredItems.Items)
                {
                    // Files are named exportedmail_00 plus the index, such as exportedmail_000.eml
                    // or exportedmail_0012.eml. FileMode.Create overwrites any file left with the
                    // same name by an earlier run.
                    fs = new System.IO.FileStream(sInputPath + "\\exportedmail_00" + iCountItem.ToString() + ".eml", System.IO.FileMode.Create);
                    nextItem.Load(propSetMessageBody);
                    content = nextItem.MimeContent.Content.ToArray();
                    fs.Write(content, 0, content.Length);
                    fs.Close();
                    iCountItem++;
                }
                if (fs != null)
                    fs.Close();


                // The exported files are read again for each target, so every target gets new
                // message objects built from the same content.
                for (int j = 0; j < sTargetMailbox.Length; j++)
                {
                    arrMessages = new EmailMessage[iCountItem];
                    targetMailbox = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, sTargetMailbox[j].SMTPAddress);
                    // Impersonation switches here, so getTargetFolder and Save below act in the
                    // target mailbox.
                    service.ImpersonatedUserId = targetMailbox;
                    nCount = 0;
                    for (nCount = 0; nCount < iCountItem; nCount++)
                    {
                        // A missing temp file aborts the whole restore with an exception.
                        if (System.IO.File.Exists(sInputPath + "\\exportedmail_00" + nCount.ToString() + ".eml"))
                        {
                            content = System.IO.File.ReadAllBytes(sInputPath + "\\exportedmail_00" + nCount.ToString() + ".eml");
                        }
                        else
                        {
                            throw new Exception("Temporary File \\exportedmail_00" + nCount.ToString() + ".eml does not exist.");
                        }
                        message = new EmailMessage(service);
                        // The content is set as MIME with the charset name us-ascii.
                        message.MimeContent = new MimeContent("us-ascii", content);

                        // Sets the property the variable names, defined with tag 0x0E07 as an
                        // integer, to 1 on each message before it is saved.
                        PidTagMessageFlags = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(0x0E07, MapiPropertyType.Integer);

                        message.SetExtendedProperty(PidTagMessageFlags, "1");

                        arrMessages[nCount] = message;
                    }

                    // The Mailbox value is built from the SMTP address through the library's
                    // implicit conversion and handed to getTargetFolder.
                    Microsoft.Exchange.WebServices.Data.Mailbox currMailbox = sTargetMailbox[j].SMTPAddress;
                    iCurrFolderEntity = getTargetFolder(currMailbox, nTopFolderId, sTargetFolderName);

                    // A message that fails to save is skipped and not counted, so one bad item
                    // does not stop the rest.
                    foreach (EmailMessage msg in arrMessages)
                    {
                        try
                        {
                            // Saving into the resolved folder's id places each rebuilt message in
                            // the target mailbox under the requested path.
                            msg.Save(iCurrFolderEntity.Id);
                        }
                        catch
                        {
                            nCount--;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("RestoreEmailsToTarget", e);
                SeldaraTrace.Trace("RestoreEmailsToTarget: arrMailID=", arrMailID, ",sTargetMailbox=", sTargetMailbox);
                SeldaraTrace.Trace("RestoreEmailsToTarget: nTopFolderId=", nTopFolderId, ",sTargetFolderName=", sTargetFolderName);
                throw e;
            }
            finally
            {
                if (fs != null)
                    fs.Close();
                // An empty discovery address stops with an exception here, since impersonation
                // could not be set back.
                if (sSMTPAddressDiscovery == null || sSMTPAddressDiscovery == "")
                {
                    throw new Exception("No SMTP Address is associated with the Discovery Search Mailbox");
                }
                targetMailbox = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, sSMTPAddressDiscovery);
                service.ImpersonatedUserId = targetMailbox;
            }

            // After the loop this equals the number of messages saved for the last target.
            return nCount;

        }

        /// <summary>
        /// Saves the file attachments of the given messages into sDownloadPath, one group of
        /// messages per original mailbox address, and returns how many files were written in total.
        /// Each group goes to DownloadFileAttachmentsWithCount. A group that throws is skipped
        /// without adding to the total.
        /// </summary>
        public int DownloadFileAttachments(EmailEntity[] arrEmailEntity, string sDownloadPath)
        {
            ArrayList arrNewEmailEntity = null;
            string[] arrMailID = null;
            int nRetVal = 0;
            int i = 0;
            int nCountEmails = 0;
            try
            {
                if (service == null)
                    Initialize(serverName, username, password);
                Hashtable hashtable = new Hashtable();
                foreach (EmailEntity dataRow in arrEmailEntity)
                {
                    // Messages with an empty original mailbox name are ignored. The rest are
                    // grouped by the mailbox SMTP address, and duplicate addresses collapse into
                    // one group. Mailboxes whose address was not found (deleted ones) form one
                    // group too, keyed "".
                    if (dataRow.OriginalMailBox.Name != "")
                    {
                        // ?? "" turns a null address into the empty-string key, since a Hashtable
                        // key cannot be null.
                        if (!hashtable.ContainsKey(dataRow.OriginalMailBox.SMTPAddress ?? ""))
                        {
                            hashtable.Add(dataRow.OriginalMailBox.SMTPAddress ?? "", dataRow.OriginalMailBox);
                        }
                    }
                }
                foreach (object key in hashtable.Keys)
                {
                    arrNewEmailEntity = new ArrayList();
                    nCountEmails = 0;
                    for (i = 0; i < arrEmailEntity.Length; i++)
                    {
                        // Compared with string == against the stored entity's address, which is
                        // null for the "" group, so messages without an address fall into that
                        // group. The match is exact and case-sensitive.
                        if (arrEmailEntity[i].OriginalMailBox.SMTPAddress == ((MailBoxEntity)hashtable[key]).SMTPAddress)
                        {
                            arrNewEmailEntity.Add(arrEmailEntity[i].Id);
                        }
                    }
                    arrMailID = (string[])arrNewEmailEntity.ToArray(typeof(string));
                    try
                    {
                        nCountEmails = DownloadFileAttachmentsWithCount(arrMailID, sDownloadPath);
                        nRetVal += nCountEmails;
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("DownloadFileAttachments(EmailEntity[],String)", e);
                SeldaraTrace.Trace("DownloadFileAttachments: arrEmailEntity=", arrEmailEntity, ",sDownloadPath=", sDownloadPath);
                throw e;
            }
            return nRetVal;
        }
        /// <summary>
        /// Binds each message by id, with only its attachment collection, and writes every file
        /// attachment into sDownloadPath under a free name. Returns the number of files written.
        /// Item attachments are passed over. The name is reduced with Path.GetFileName, so a name
        /// that carries directories is saved under its last part only.
        /// </summary>
        public int DownloadFileAttachmentsWithCount(string[] arrMailID, string sDownloadPath)
        {
            Microsoft.Exchange.WebServices.Data.ItemId id = null;
            int nCount = 0;

            try
            {
                if (service == null)
                    Initialize(serverName, username, password);
                // Makes sure the folder ends in a separator so names can be appended: C:\out
                // becomes C:\out\.
                if (!sDownloadPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                    sDownloadPath = sDownloadPath.Insert(sDownloadPath.Length, System.IO.Path.DirectorySeparatorChar.ToString());
                foreach (string sID in arrMailID)
                {
                    id = new Microsoft.Exchange.WebServices.Data.ItemId(sID);
                    var emailMessage = Microsoft.Exchange.WebServices.Data.EmailMessage.Bind(service, id, new PropertySet(BasePropertySet.IdOnly, ItemSchema.Attachments));
                    foreach (var attachment in emailMessage.Attachments)
                    {
                        if (attachment is FileAttachment)
                        {
                            FileAttachment fileAttachment = attachment as FileAttachment;
                            fileAttachment.Load();
                            string sAttachmentName = System.IO.Path.GetFileName(fileAttachment.Name);
                            String destinationPath = sDownloadPath + sAttachmentName;
                            FileStream fIn = null;
                            if (!File.Exists(destinationPath))
                            {
                                fIn = new System.IO.FileStream(destinationPath, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite);
                            }
                            else
                            {
                                // When the name is taken, existing files with the same base-name
                                // prefix and extension are counted. For example, with "a.txt"
                                // present: 1 match gives "a - Copy.txt", and 3 matches give "a -
                                // Copy (3).txt".
                                Int32 nCountSameName = 0;
                                string[] files = Directory.GetFiles(sDownloadPath);
                                string[] fileNames = null;
                                if (files.Length > 0)
                                {
                                    fileNames = new string[files.Length];
                                    for (int j = 0; j < files.Length; j++)
                                    {
                                        fileNames[j] = System.IO.Path.GetFileName(files[j]);
                                    }
                                    if (fileNames.Length > 0)
                                    {
                                        foreach (string currfileName in fileNames)
                                        {
                                            // A file counts when its name starts with the
                                            // attachment's base name and has the same extension.
                                            if (currfileName.StartsWith(System.IO.Path.GetFileNameWithoutExtension(sAttachmentName)) && System.IO.Path.GetExtension(currfileName) == System.IO.Path.GetExtension(sAttachmentName))
                                            {
                                                nCountSameName++;
                                            }
                                        }
                                        if (nCountSameName > 0)
                                        {
                                            if (nCountSameName == 1)
                                            {
                                                destinationPath = sDownloadPath + System.IO.Path.GetFileNameWithoutExtension(sAttachmentName) + " - Copy" + System.IO.Path.GetExtension(sAttachmentName);
                                                fIn = new System.IO.FileStream(destinationPath, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite);
                                            }
                                            else if (nCountSameName > 1)
                                            {
                                                destinationPath = sDownloadPath + System.IO.Path.GetFileNameWithoutExtension(sAttachmentName) + " - Copy (" + nCountSameName.ToString() + ")" + System.IO.Path.GetExtension(sAttachmentName);
                                                fIn = new System.IO.FileStream(destinationPath, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite);
                                            }
                                        }
                                    }
                                }
                            }
                            if (fIn != null)
                            {
                                // Load(fIn) writes the attachment content into the stream. The
                                // stream is closed in finally even when writing fails, and only a
                                // written file is counted.
                                try
                                {
                                    fileAttachment.Load(fIn);
                                }
                                finally
                                {
                                    fIn.Close();
                                }
                                fIn.Dispose();
                                nCount++;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("DownloadFileAttachments(string[], String)", e);
                SeldaraTrace.Trace("DownloadFileAttachments: arrMailID=", arrMailID, ",sDownloadPath=", sDownloadPath);
                throw e;
            }
            return nCount;
        }
        /// <summary>
        /// Sends messages back to the mailboxes they came from, grouped by original mailbox
        /// address. Each group goes through RestoreEmailsToTarget to that single mailbox with
        /// nTopFolderId -1, so sTargetFolderName is resolved from the message folder root. The
        /// total adds each group's count, and a group that throws is skipped. Any other failure is
        /// rethrown with a hint to check that the mailbox exists and the database is mounted.
        /// </summary>
        public int RestoreEmailsToOriginal(EmailEntity[] arrEmailEntity, string sTargetFolderName)
        {

            ImpersonatedUserId targetMailbox = null;
            int nCountEmails = 0;
            ArrayList arrNewEmailEntity = null;
            string[] arrMailID = null;
            MailBoxEntity[] arrTargetMailbox = null;
            int nRetVal = 0;
            int nCount = 0;
            try
            {
                if (service == null)
                    Initialize(serverName, username, password);
                Hashtable hashtable = new Hashtable();
                foreach (EmailEntity dataRow in arrEmailEntity)
                {
                    // A message whose original mailbox has no address (a deleted mailbox) has
                    // nowhere to go back to and is skipped.
                    if (dataRow.OriginalMailBox.Name != "" && dataRow.OriginalMailBox.SMTPAddress != null)
                    {
                        // Duplicate addresses keep the first MailBoxEntity seen, and that entity
                        // becomes the restore target.
                        if (!hashtable.ContainsKey(dataRow.OriginalMailBox.SMTPAddress))
                        {
                            hashtable.Add(dataRow.OriginalMailBox.SMTPAddress, dataRow.OriginalMailBox);
                        }
                    }
                }
                foreach (object key in hashtable.Keys)
                {
                    arrNewEmailEntity = new ArrayList();
                    nCountEmails = 0;
                    for (nCount = 0; nCount < arrEmailEntity.Length; nCount++)
                    {
                        if (arrEmailEntity[nCount].OriginalMailBox.SMTPAddress == ((MailBoxEntity)hashtable[key]).SMTPAddress)
                        {
                            arrNewEmailEntity.Add(arrEmailEntity[nCount].Id);
                        }
                    }
                    arrMailID = (string[])arrNewEmailEntity.ToArray(typeof(string));
                    // Each call restores to exactly one mailbox, so RestoreEmailsToTarget's count
                    // is that mailbox's count.
                    arrTargetMailbox = new MailBoxEntity[1];
                    arrTargetMailbox[0] = (MailBoxEntity)hashtable[key];
                    try
                    {
                        // -1 makes getTargetFolder start from the message folder root and use
                        // every name in sTargetFolderName.
                        nCountEmails = RestoreEmailsToTarget(arrMailID, arrTargetMailbox, -1, sTargetFolderName);
                        nRetVal += nCountEmails;
                    }
                    catch
                    {
                    }
                    arrNewEmailEntity.Clear();
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message + " Please check whether mailbox exists in Exchange database and the Exchnage database is mounted");
            }
            finally
            {
                // Impersonation goes back to the discovery mailbox even when a group failed or the
                // outer handler rethrew.
                targetMailbox = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, sSMTPAddressDiscovery);
                service.ImpersonatedUserId = targetMailbox;
            }
            return nRetVal;
        }
        /// <summary>
        /// Permanently deletes every folder at any depth under the message folder root of the
        /// impersonated mailbox whose name starts with Recovery_. Searches and SearchRecoveryDB2013
        /// sessions name their folders that way. The server search matches the substring anywhere,
        /// so the StartsWith check narrows it. "Recovery - &lt;GUID&gt;" folders from
        /// RestoreEmailsToTarget use a space and a dash and do not match.
        /// </summary>
        public void DeleteRecoveryFolders()
        {
            try
            {
                SearchFilter sFilter = new SearchFilter.ContainsSubstring(FolderSchema.DisplayName, "Recovery_");
                FindFoldersResults findFolderResults = service.FindFolders(WellKnownFolderName.MsgFolderRoot, sFilter,
                   new FolderView(Int32.MaxValue) { Traversal = FolderTraversal.Deep });

                if (findFolderResults != null)
                {
                    foreach (Folder f in findFolderResults)
                    {
                        if (f.DisplayName.StartsWith("Recovery_"))
                        {
                            f.Delete(DeleteMode.HardDelete);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("DeleteRecoveryFolders()", e);
                throw e;
            }
        }
        /// <summary>
        /// Permanently deletes every folder, at any depth below the message folder root, whose
        /// display name equals sFolderName exactly. An empty name deletes nothing.
        /// </summary>
        public void DeleteRecoveryFolder(string sFolderName)
        {
            try
            {
                if (sFolderName != string.Empty)
                {
                    SearchFilter sFilter = new SearchFilter.IsEqualTo(FolderSchema.DisplayName, sFolderName);
                    FindFoldersResults findFolderResults = service.FindFolders(WellKnownFolderName.MsgFolderRoot, sFilter,
                        new FolderView(Int32.MaxValue) { Traversal = FolderTraversal.Deep });

                    if (findFolderResults != null)
                    {
                        foreach (Folder f in findFolderResults)
                        {
                            f.Delete(DeleteMode.HardDelete);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("DeleteRecoveryFolders(String)", e);
                SeldaraTrace.Trace("DeleteRecoveryFolders: sFolderName=", sFolderName);
                throw e;
            }
        }
        private void GetExchangeServers()
        {
            Command cmd = null;
            sb = null;
            try
            {
                cmd = new Command("Get-ExchangeServer");
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(cmd);
                cmdlet.CmdletName = CmdLetName.GetExchangeServers;
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("GetExchangeServers", e);
                throw e;
            }
        }
        /// <summary>
        /// Returns the names of the role groups and security groups holding a non-delegating
        /// ApplicationImpersonation assignment, or null when there are none.
        /// </summary>
        private string[] GetImpersonationRoleGroups()
        {
            Command cmd = null;
            sb = null;
            using RunspaceInvoke invokeCommand = new RunspaceInvoke();
            ImpersonationRoleGroupEntity iImpersonationRoleGroupEntity = null;
            string[] arrImpersonationRoleGroups = null;
            try
            {
                cmd = new Command("Get-ManagementRoleAssignment");
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(cmd);
                cmd.Parameters.Add("Role", "ApplicationImpersonation");
                cmd.Parameters.Add("Delegating", false);
                // The filter keeps assignments whose RoleAssigneeType is RoleGroup or
                // SecurityGroup, so assignments made directly to users are left out.
                sb = (ScriptBlock)invokeCommand.Invoke("{$_.RoleAssigneeType -eq \"RoleGroup\" -or $_.RoleAssigneeType -eq \"SecurityGroup\"}")[0].BaseObject;
                cmdlet.CmdletName = CmdLetName.GetApplicationRoleGroup;
                iImpersonationRoleGroupEntity = (ImpersonationRoleGroupEntity)ExecuteCmdlet();
                if (iImpersonationRoleGroupEntity != null)
                {
                    arrImpersonationRoleGroups = iImpersonationRoleGroupEntity.ImpersonationRoleGroupName;
                }

            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("GetImpersonationRoleGroups", e);
                throw e;
            }
            return arrImpersonationRoleGroups;
        }
        /// <summary>
        /// Decides whether sUser can impersonate. It checks a direct role assignment first. Only
        /// when that fails does it check membership in each group from GetImpersonationRoleGroups
        /// in turn, stopping at the first group that contains the user. The result is false when
        /// there is no direct assignment and no group matches.
        /// </summary>
        public bool CheckImpersonationPermissions(string sUser)
        {
            bool bRetVal = false;
            string[] arrSGroups = null;
            try
            {
                bRetVal = CheckImpersonationPermissionsForUser(sUser);
                if (!bRetVal)
                {
                    arrSGroups = GetImpersonationRoleGroups();
                    if (arrSGroups != null)
                    {
                        foreach (string currGroup in arrSGroups)
                        {
                            bRetVal = Utility.ValidateUserGroupMembership(sUser, currGroup, sDomainName);
                            if (bRetVal)
                                break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("CheckImpersonationPermissions(string)", e);
                SeldaraTrace.Trace("CheckImpersonationPermissions: sUser=", sUser);
                throw e;
            }
            return bRetVal;
        }

        /// <summary>
        /// Returns the names and servers of all non-recovery mailbox databases in two index-aligned
        /// arrays, or null when Get-MailboxDatabase returns nothing.
        /// </summary>
        public MailBoxDataBaseEntity GetMailBoxDatabase()
        {
            Command cmd = null;
            MailBoxDataBaseEntity retVal = null;
            sb = null;
            try
            {
                cmd = new Command("Get-MailBoxDatabase");
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(cmd);
                cmdlet.CmdletName = CmdLetName.GetMailBoxDatabase;
                retVal = (MailBoxDataBaseEntity)ExecuteCmdlet();
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("GetMailBoxDatabase()", e);
                throw e;
            }
            return retVal;

        }
        /// <summary>
        /// Finds an executable by trying, in order: the current directory, the Exchange V15 and V14
        /// Bin folders, every PATH entry, and every PATHEXT entry starting with a dot. Each is
        /// joined with cmd by a backslash unless it already ends with one. Returns the first path
        /// that exists, or cmd unchanged. PATH C:\Tools\;C:\Bin yields C:\Tools\eseutil.exe and
        /// C:\Bin\eseutil.exe, and PATHEXT .EXE yields .EXE\eseutil.exe relative to the current
        /// directory.
        /// </summary>
        private string getCommandFullPath(string cmd)
        {
            string path = System.Environment.GetEnvironmentVariable("PATH");
            string[] candidates = new string[] { System.Environment.CurrentDirectory, @"C:\Program Files\Microsoft\Exchange Server\V15\Bin", @"C:\Program Files\Microsoft\Exchange Server\V14\Bin" };
            candidates = candidates.Concat(path.Split(new char[] { ';' })).ToArray();
            path = System.Environment.GetEnvironmentVariable("PATHEXT");
            candidates = candidates.Concat(path.Split(new char[] { ';' }).Where(e => e.StartsWith("."))).ToArray();
            foreach (string candidate0 in candidates)
            {
                string candidate = candidate0;
                if (candidate.EndsWith(@"\"))
                {
                    candidate += cmd;
                }
                else
                {
                    candidate = candidate + @"\" + cmd;
                }
                if (File.Exists(candidate))
                    return candidate;
            }
            // With no match, the bare name is returned and left for the runspace to resolve.
            return cmd;
        }
        /// <summary>
        /// Turns a path local to the mailbox server into a UNC path on that server, unless it
        /// already has a drive letter or starts with \\. For server mbx1, Share\db.edb becomes
        /// \\mbx1\Share\db.edb, while D:\db\x.edb and \\other\s\x.edb are returned unchanged.
        /// </summary>
        private string GetFullPath(string serverName, string path)
        {
            if (!(path.Length >= 2 && path[1] == ':') && !path.StartsWith(@"\\"))
            {
                path = @"\\" + serverName + @"\" + path;
            }
            return path;
        }

        /// <summary>
        /// Runs eseutil in the local runspace against the database's log folder and database
        /// folder, both passed through GetFullPath, with the log base name from
        /// Utility.GetLogfileBaseName. The log folder goes to both /s and /l, and the EDB file's
        /// directory to /d, with /i added last. Returns true, or traces and rethrows.
        /// </summary>
        public bool PrepareDBWithEseUtil(string sMailBoxServerName, string sEdbFilePath, string sLogFolderPath)
        {
            Command cmd = null;
            try
            {
                sb = null;
                cmdlet = new EMSCmdLet();
                sEdbFilePath = GetFullPath(sMailBoxServerName, sEdbFilePath);
                sLogFolderPath = GetFullPath(sMailBoxServerName, sLogFolderPath);


                string exePath = getCommandFullPath("eseutil.exe");
                string logBase = Utility.GetLogfileBaseName(sLogFolderPath);
                cmd = new Command(exePath);
                cmd.Parameters.Add("/r");
                cmd.Parameters.Add(logBase);
                cmd.Parameters.Add("/s");
                cmd.Parameters.Add(sLogFolderPath);
                cmd.Parameters.Add("/l");
                cmd.Parameters.Add(sLogFolderPath);
                System.IO.FileInfo fi = new System.IO.FileInfo(sEdbFilePath);
                // Only the directory of the EDB file is passed, not the file itself.
                string sDBFileDir = fi.Directory.FullName;
                cmd.Parameters.Add("/d");
                cmd.Parameters.Add(sDBFileDir);
                cmd.Parameters.Add("/i");
                cmdlet.SetCommand(cmd);
                cmdlet.CmdletName = CmdLetName.PrepareDBWithEseUtil;
                ExecuteCmdlet();
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("PrepareDBWithEseUtil", e);
                SeldaraTrace.Trace("PrepareDBWithEseUtil: sMailBoxServerName=", sMailBoxServerName, ",sEdbFilePath=", sEdbFilePath, ",sLogFolderPath=", sLogFolderPath);
                throw e;
            }
            return true;
        }

        /// <summary>
        /// Fills the two parallel arrays with eleven WellKnownFolderName values and, at the same
        /// positions, the resource strings Utility.GetString returns for them. A display string can
        /// then be mapped to the enum value at its index.
        /// </summary>
        private void setWellKnownFolders()
        {
            nWellKnownFolderNames = new int[] { (int)WellKnownFolderName.Calendar
                                                        ,(int)WellKnownFolderName.Contacts
                                                        ,(int)WellKnownFolderName.DeletedItems
                                                        ,(int)WellKnownFolderName.Drafts
                                                        ,(int)WellKnownFolderName.Inbox
                                                        ,(int)WellKnownFolderName.JunkEmail
                                                        ,(int)WellKnownFolderName.Journal
                                                        ,(int)WellKnownFolderName.Notes
                                                        ,(int)WellKnownFolderName.Outbox
                                                        ,(int)WellKnownFolderName.SentItems
                                                        ,(int)WellKnownFolderName.Tasks
            };
            sWellKnownFolders = new string[]{Utility.GetString("Msg_Mailbox_Folder_Calendar")
                                                        ,Utility.GetString("Msg_Mailbox_Folder_Contacts")
                                                        ,Utility.GetString("Msg_Mailbox_Folder_DeletedItems")
                                                        ,Utility.GetString("Msg_Mailbox_Folder_Drafts")
                                                        ,Utility.GetString("Msg_Mailbox_Folder_Inbox")
                                                        ,Utility.GetString("Msg_Mailbox_Folder_JunkEmail")
                                                        ,Utility.GetString("Msg_Mailbox_Folder_Journal")
                                                        ,Utility.GetString("Msg_Mailbox_Folder_Notes")
                                                        ,Utility.GetString("Msg_Mailbox_Folder_Outbox")
                                                        ,Utility.GetString("Msg_Mailbox_Folder_SentItems")
                                                        ,Utility.GetString("Msg_Mailbox_Folder_Tasks")
            };
        }

        public string RestoreMailBox(string sRDBName, string sSourceMailBox, string sTargetMailbox, string sTargetFolder, string[] sIncludeFolders)
        {
            Command cmd = null;
            string sRequestId = string.Empty;
            string sTargetName = string.Empty;
            string sSMTPAddress = null;
            RestoreMailboxEntity iRestoreMailboxEntity = null;
            try
            {
                sTargetName = sTargetMailbox + "Restore_" + System.Guid.NewGuid().ToString();
                EmailAddress iEmailAddress = GetSMTPAddress(sTargetMailbox);
                if (iEmailAddress != null)
                {
                    sSMTPAddress = iEmailAddress.Address;
                }
                else
                {
                    throw new Exception("Invalid Target Email Address:" + sTargetMailbox);
                }
                if (sIncludeFolders != null)
                {
                    FormatTargetFolders(ref sIncludeFolders);
                }


                cmd = new Command("New-MailBoxRestoreRequest");

                if (sTargetFolder != "")
                    cmd.Parameters.Add("TargetRootFolder", sTargetFolder);

                cmd.Parameters.Add("SourceDatabase", sRDBName);
                cmd.Parameters.Add("SourceStoreMailbox", sSourceMailBox);
                cmd.Parameters.Add("TargetMailbox", sSMTPAddress);
                if (sIncludeFolders != null)
                    cmd.Parameters.Add("IncludeFolders", sIncludeFolders);
                // Added without values, so ExcludeDumpster and AllowLegacyDNMismatch are passed as
                // switches.
                cmd.Parameters.Add("ExcludeDumpster");
                cmd.Parameters.Add("Name", sTargetName);
                cmd.Parameters.Add("AllowLegacyDNMismatch");
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(cmd);
                cmdlet.CmdletName = CmdLetName.RestoreMailBox;
                // GetSMTPAddress left its DisplayName filter in sb. Clearing it keeps that filter
                // from discarding the restore request's output.
                sb = null;
                iRestoreMailboxEntity = (RestoreMailboxEntity)ExecuteCmdlet();
                if (iRestoreMailboxEntity != null)
                {
                    sRequestId = iRestoreMailboxEntity.sRequestId;
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("RestoreMailBox", e);
                SeldaraTrace.Trace("RestoreMailBox: sRDBName=", sRDBName, ",sSourceMailBox=", sSourceMailBox, ",sTargetMailbox=", sTargetMailbox);
                SeldaraTrace.Trace("RestoreMailBox: sTargetFolder=", sTargetFolder, ",sIncludeFolders=", sIncludeFolders);
                throw e;
            }
            return sRequestId;
        }

        /// <summary>
        /// Reads the status and percent complete of a restore request by id. Returns null when the
        /// cmdlet returns nothing.
        /// </summary>
        public MailboxRestoreRequestEntity MailboxRestoreRequestStatistics(string sRequestId)
        {
            Command cmd = null;
            MailboxRestoreRequestEntity iMailboxRestoreRequestEntity = null;
            try
            {
                cmd = new Command("Get-MailboxRestoreRequestStatistics");
                cmd.Parameters.Add("identity", sRequestId);
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(cmd);
                cmdlet.CmdletName = CmdLetName.MailboxRestoreRequestStatistics;
                sb = null;
                iMailboxRestoreRequestEntity = (MailboxRestoreRequestEntity)ExecuteCmdlet();
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("MailboxRestoreRequestStatistics", e);
                SeldaraTrace.Trace("MailboxRestoreRequestStatistics: sRequestId=", sRequestId);
                throw e;
            }
            return iMailboxRestoreRequestEntity;
        }

        /// <summary>
        /// Removes a restore request by id without a confirmation prompt. SearchRecoveryDB2013
        /// calls it once the request has completed.
        /// </summary>
        public void RemoveMailboxRestoreRequest(string sRequestId)
        {
            Command cmd = null;
            try
            {
                cmd = new Command("Remove-MailboxRestoreRequest");
                cmd.Parameters.Add("identity", sRequestId);
                cmd.Parameters.Add("Confirm", false);
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(cmd);
                cmdlet.CmdletName = CmdLetName.RemoveMailboxRestoreRequest;
                sb = null;
                ExecuteCmdlet();
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("RemoveMailboxRestoreRequest", e);
                SeldaraTrace.Trace("RemoveMailboxRestoreRequest: sRequestId=", sRequestId);
                throw e;
            }
        }

        /// <summary>
        /// Lists the folder names one level below a path in a mailbox. A scope that is a localized
        /// well-known folder name is passed as -FolderScope; any other scope is folded into
        /// sSubFolderPath and no scope is passed. Every folder Identity with one more
        /// backslash-separated part than the path, and containing the path, contributes its last
        /// part.
        /// </summary>
        public string[] GetMailBoxFolders(string sMailBox, string sFolderScope, string sSubFolderPath)
        {
            Command cmd = null;
            sb = null;
            List<string> list = null;
            int nSubFolderParts = 0;
            char[] delim = { '\\' };
            string[] arrSubFolders = null;
            try
            {
                cmd = new Command("Get-MailBoxFolderStatistics");

                if (sWellKnownFolders == null || sWellKnownFolders.Length == 0)
                {
                    setWellKnownFolders();
                }
                // A scope that is not well-known becomes part of the path: Projects with subpath
                // Q1 gives Projects\Q1, and Projects with an empty subpath gives \Projects.
                if (!sWellKnownFolders.Contains(sFolderScope))
                {
                    if (sSubFolderPath != "")
                    {
                        sSubFolderPath = sFolderScope + @"\" + sSubFolderPath;
                        sFolderScope = "";
                    }
                    else if (sFolderScope != "")
                    {
                        sSubFolderPath = @"\" + sFolderScope;
                        sFolderScope = "";
                    }
                }
                else if (sFolderScope != null && sFolderScope != "")
                {
                    cmd.Parameters.Add("FolderScope", sFolderScope);
                }
                cmd.Parameters.Add("Identity", sMailBox);
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(cmd);
                cmdlet.CmdletName = CmdLetName.GetMailBoxFolders;
                FolderNamesEntity folderList = (FolderNamesEntity)ExecuteCmdlet();
                // The target depth is the path's part count plus one. \Projects splits into two
                // parts, so three-part identities such as Sales\Projects\Q1 are kept and give Q1.
                // An empty path gives two, so only top-level entries such as Sales\Inbox are kept.
                nSubFolderParts = sSubFolderPath.Split(delim).Length + 1;
                list = new List<string>();
                foreach (string folder in folderList.sArrFolders)
                {
                    if (folder.Split(delim).Length == nSubFolderParts && folder.Contains(sSubFolderPath))
                    {
                        arrSubFolders = folder.Split(delim);
                        list.Add(arrSubFolders[arrSubFolders.Length - 1]);
                    }
                }
                arrSubFolders = list.ToArray();
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("GetMailBoxFolders", e);
                SeldaraTrace.Trace("GetMailBoxFolders: sMailBox=", sMailBox, ",sFolderScope=", sFolderScope, ",sSubFolderPath=", sSubFolderPath);
                throw e;
            }
            return arrSubFolders;
        }
        /// <summary>
        /// Returns the localized well-known folder names, building both tables on first use.
        /// </summary>
        public string[] WellKnownFolders()
        {
            try
            {
                if (sWellKnownFolders == null || sWellKnownFolders.Length == 0)
                {
                    setWellKnownFolders();
                }
                return sWellKnownFolders;
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("WellKnownFolders", e);
                throw e;
            }
        }
        /// <summary>
        /// Returns the WellKnownFolderName values as integers, index-aligned with WellKnownFolders,
        /// building both tables on first use.
        /// </summary>
        public int[] WellKnownFolderNames()
        {
            try
            {
                if (nWellKnownFolderNames == null || nWellKnownFolderNames.Length == 0)
                {
                    setWellKnownFolders();
                }
                return nWellKnownFolderNames;
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("WellKnownFolderNames", e);
                throw e;
            }
        }
        public void FormatTargetFolders(ref string[] sArrFolders)
        {
            for (int i = 0; i < sArrFolders.Length; i++)
            {
                sArrFolders[i] = sArrFolders[i] + @"/*";
            }
        }
        /// <summary>
        /// Creates a mailbox with New-Mailbox, using sSMTPAddress as the user principal name and
        /// the password as a read-only SecureString. The database is passed only when named.
        /// Nothing is returned.
        /// </summary>
        public void NewMailBox(string sName, string sPassword, string sSMTPAddress, string sMailboxDBName)
        {
            Command cmd = null;
            SecureString iSecuredPassword = null;
            iSecuredPassword = new SecureString();
            foreach (char c in sPassword.ToArray())
            {
                iSecuredPassword.AppendChar(c);
            }
            iSecuredPassword.MakeReadOnly();
            try
            {
                cmd = new Command("New-MailBox");
                cmd.Parameters.Add("Name", sName);
                cmd.Parameters.Add("Password", iSecuredPassword);
                cmd.Parameters.Add("UserPrincipalName", sSMTPAddress);
                if (sMailboxDBName != null && sMailboxDBName != "")
                    cmd.Parameters.Add("Database", sMailboxDBName);
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(cmd);
                cmdlet.CmdletName = CmdLetName.NewMailBox;
                sb = null;
                ExecuteCmdlet();
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("NewMailBox", e);
                SeldaraTrace.Trace("NewMailBox: sName=", sName, ",sSMTPAddress=", sSMTPAddress, ",sMailboxDBName=", sMailboxDBName);
                throw e;
            }
        }
        /// <summary>
        /// Returns each distinct Domain value among the Exchange servers. Duplicates collapse
        /// through the Hashtable: servers in a.local, a.local and b.local give two entries. The
        /// order is the Hashtable's key order, not the server order.
        /// </summary>
        public string[] GetExchangeDomainNames()
        {
            Command cmd = null;
            sb = null;
            Hashtable hDomainList = new Hashtable();
            string[] arrExchangeDomains = null;
            int i = 0;
            ExchangeServerEntity entity = null;
            try
            {
                cmd = new Command("Get-ExchangeServer");
                cmdlet = new EMSCmdLet();
                cmdlet.SetCommand(cmd);
                cmdlet.CmdletName = CmdLetName.GetExchangeDomainNames;
                sb = null;
                entity = (ExchangeServerEntity)ExecuteCmdlet();
                if (entity != null)
                {
                    foreach (string sDomain in entity.sDomainName)
                    {
                        if (!(hDomainList.Contains(sDomain)))
                        {
                            hDomainList.Add(sDomain, sDomain);
                        }
                    }
                }

                arrExchangeDomains = new string[hDomainList.Count];
                i = 0;
                foreach (string key in hDomainList.Keys)
                {
                    arrExchangeDomains[i] = (string)hDomainList[key];
                    i++;
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("GetExchangeDomainNames", e);
                throw e;
            }
            return arrExchangeDomains;
        }

        /// <summary>
        /// Restores one mailbox from a recovery database into the discovery mailbox under a session
        /// folder, waits for the restore, and returns the session folder name. The first call after
        /// sRecoveryDBSession is cleared creates Recovery_ plus a GUID; later calls reuse it, so
        /// several mailboxes share one root. A mailbox already restored there returns at once.
        /// Otherwise the target root is &lt;session&gt;/Recovery - &lt;mailbox&gt;, which
        /// GetOriginalMailbox and GetEmailsFromRestoredMailBoxes later parse.
        /// </summary>
        public string SearchRecoveryDB2013(SearchRecoveryDBEntity search, string sMailbox)
        {
            string sTargetFolder = sSMTPAddressDiscoveryDisplayName;
            string sFolderName = "";
            MailboxRestoreRequestEntity iMailboxRestoreRequest;
            string sRestoreRequestId = "";
            bool bResult = false;
            try
            {

                if (sRecoveryDBSession == "")
                {
                    sFolderName = "Recovery_" + System.Guid.NewGuid().ToString();
                    sRecoveryDBSession = sFolderName;
                }
                else
                {
                    sFolderName = sRecoveryDBSession;
                }
                if (IsMailboxAlreadyRestored(sMailbox))
                {
                    return sRecoveryDBSession;
                }
                // The discovery mailbox's display name is the target, and no include folders are
                // given, so the whole source mailbox is requested.
                sRestoreRequestId = RestoreMailBox(search.recoveryDBName, search.recoveryMailboxName, sTargetFolder, sFolderName + "/Recovery - " + sMailbox, null);
                // Polls every 10 seconds. The request is treated as done only when it reports 100
                // percent and the status "Completed" or "CompletedWithWarning", and it is then
                // removed. A request that fails, or of which no statistics come back, ends the
                // search with an error; one that stalls keeps looping until the user cancels.
                do
                {
                    System.Threading.Thread.Sleep(10000);
                    iMailboxRestoreRequest = MailboxRestoreRequestStatistics(sRestoreRequestId);
                    if (iMailboxRestoreRequest == null || iMailboxRestoreRequest.sStatus == "Failed")
                        throw new Exception("The mailbox restore request " + sRestoreRequestId + " failed.");
                    if (Convert.ToInt32(iMailboxRestoreRequest.sPercentComplete) == 100 && (iMailboxRestoreRequest.sStatus == "Completed" || iMailboxRestoreRequest.sStatus == "CompletedWithWarning"))
                    {
                        RemoveMailboxRestoreRequest(sRestoreRequestId);
                        bResult = true;
                        break;
                    }
                }
                while (Controller.bCancelSearch == false && bResult == false);
                // A cancel ends the loop; the flag is reset, and the operation fails with a
                // cancellation message.
                if (Controller.bCancelSearch)
                {
                    Controller.bCancelSearch = false;
                    throw new Exception("user cancelled the search operation.");
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("SearchRecoveryDB2013", e);
                SeldaraTrace.Trace("SearchRecoveryDB2013: search=", search, ",sMailbox=", sMailbox);
                throw e;
            }
            return sFolderName;
        }

        /// <summary>
        /// Returns true when the session folder sRecoveryDBSession exists directly under the
        /// message folder root and has a direct child named Recovery - &lt;sMailboxName&gt;. Both
        /// names are compared exactly. Returns false when the session folder is missing.
        /// </summary>
        public bool IsMailboxAlreadyRestored(string sMailboxName)
        {
            bool isRestored = false;
            try
            {
                FolderId allRecoveries = null;//main recovery folder 

                foreach (Folder folder in service.FindFolders(WellKnownFolderName.MsgFolderRoot, new FolderView(Int32.MaxValue)))
                {
                    if (folder.DisplayName == sRecoveryDBSession)
                    {
                        allRecoveries = folder.Id;
                        break;
                    }
                }
                if (null == allRecoveries)
                {
                    return false;
                }
                FindFoldersResults findFolderResults = service.FindFolders(allRecoveries, new FolderView(Int32.MaxValue));//one level folders under main recovery folder
                string sFolderName = "Recovery - " + sMailboxName;
                isRestored = false;
                foreach (Folder folder in findFolderResults)
                {
                    if (folder.DisplayName == sFolderName)
                    {
                        isRestored = true;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("IsMailboxAlreadyRestored", e);
                SeldaraTrace.Trace("IsMailboxAlreadyRestored: sMailboxName=", sMailboxName);
                throw e;
            }
            return isRestored;
        }

        /// <summary>
        /// Collects the messages restored under the folder sFolderName that meet every criterion in
        /// search, or null when none do. Each folder below it whose name gives a listed source
        /// mailbox is searched at every depth. Each email is loaded and checked in this order:
        /// recipient, sender, received date, attachment status, subject, body. The first failed
        /// check skips the message.
        /// </summary>
        public EmailEntity[] GetEmailsFromRestoredMailBoxes(SearchRecoveryDBEntity search, string sFolderName, int iAttachmentStatus)
        {
            EmailEntity[] iEmailEntity = null;
            EmailEntity iCurrEmailEntity = null;
            long nCountRows = 0;
            long nIndex = 0;
            ItemView valueResultsView = new ItemView(Int32.MaxValue);
            MailBoxEntity mailBoxEntity = new MailBoxEntity();
            DateTime start;
            DateTime end;
            Boolean IsValidSender = false;
            Boolean IsValidReceiver = false;
            Boolean IsValidDate = false;
            Boolean IsValidSubject = false;
            Boolean IsValidBody = false;
            string[] arrFolderDetails = null;
            string sMailboxName = "";
            List<EmailEntity> lstEmail = new List<EmailEntity>();
            try
            {
                if (service == null)
                    Initialize(serverName, username, password);
                FindFoldersResults findFolderResults = service.FindFolders(WellKnownFolderName.MsgFolderRoot, new FolderView(Int32.MaxValue));
                ItemView detailResultsView = new ItemView(Int32.MaxValue);
                valueResultsView.PropertySet = new PropertySet(BasePropertySet.IdOnly);

                detailResultsView.PropertySet = new PropertySet(BasePropertySet.IdOnly, ItemSchema.Subject, EmailMessageSchema.ToRecipients, ItemSchema.ParentFolderId,
                                         ItemSchema.HasAttachments, EmailMessageSchema.Sender, ItemSchema.Importance, ItemSchema.Body, EmailMessageSchema.BccRecipients,
                                         EmailMessageSchema.CcRecipients, ItemSchema.Culture, ItemSchema.LastModifiedName, ItemSchema.LastModifiedTime, ItemSchema.DateTimeCreated,
                                         ItemSchema.DateTimeReceived, ItemSchema.DateTimeSent, EmailMessageSchema.From, EmailMessageSchema.ReceivedBy, ItemSchema.Id);
                detailResultsView.PropertySet.RequestedBodyType = BodyType.Text;

                FolderId parentFolderId = null;
                foreach (Folder folder in findFolderResults)
                {
                    if (folder.DisplayName == sFolderName)
                    {
                        parentFolderId = folder.Id;
                        break;
                    }
                }

                if (Controller.bCancelSearch)
                {
                    Controller.bCancelSearch = false;
                    throw new Exception("user cancelled the search operation.");
                }
                if (parentFolderId != null)
                {
                    nCountRows = 0;
                    if (Controller.bCancelSearch)
                    {
                        Controller.bCancelSearch = false;
                        throw new Exception("user cancelled the search operation.");
                    }
                    // This lists every descendant, and the name parsing below decides which
                    // folders stand for a source mailbox.
                    findFolderResults = service.FindFolders(parentFolderId, new FolderView(Int32.MaxValue) { Traversal = FolderTraversal.Deep });
                    foreach (Folder folder in findFolderResults)// one level folders(mailboxes) under main folder
                    {
                        // The mailbox name is everything after the first dash of "Recovery -
                        // <mailbox>", trimmed. For example, "Recovery - Sales" gives "Sales".
                        // Folders without a dash are skipped.
                        arrFolderDetails = folder.DisplayName.Split(new char[] { '-' });
                        sMailboxName = "";
                        if (arrFolderDetails != null && arrFolderDetails.Length > 1)
                        {
                            sMailboxName = string.Join("-", arrFolderDetails, 1, arrFolderDetails.Length - 1).Trim();
                        }
                        if (sMailboxName == "")
                            continue;
                        // Contains on the array is an exact, case-sensitive match against the
                        // listed mailbox names.
                        if (search.arrSourceMailboxesEntity.arrMailBoxes.Contains(sMailboxName))
                        {
                            // Deep search under the mailbox folder, so every nested folder is
                            // read. Messages lying directly in the mailbox folder itself are not
                            // listed.
                            FindFoldersResults subFolderResults = service.FindFolders(folder.Id, new FolderView(Int32.MaxValue) { Traversal = FolderTraversal.Deep });
                            foreach (Folder subFolder in subFolderResults)//this is the actual sub folder from mailbox
                            {
                                FindItemsResults<Item> findResults = service.FindItems(subFolder.Id, valueResultsView);
                                foreach (Item item in findResults.Items)
                                {
                                    IsValidSender = false;
                                    IsValidReceiver = false;
                                    IsValidDate = false;
                                    IsValidSubject = false;
                                    IsValidBody = false;
                                    if (item is EmailMessage)
                                    {
                                        EmailMessage iCurrEmailMessage = (EmailMessage)item;
                                        if (null != iCurrEmailMessage)
                                        {
                                            iCurrEmailMessage.Load(detailResultsView.PropertySet);
                                            if (Controller.bCancelSearch)
                                            {
                                                Controller.bCancelSearch = false;
                                                throw new Exception("user cancelled the search operation.");
                                            }
                                            iCurrEmailEntity = new EmailEntity();

                                            Utility.CopyEmailRecipients(iCurrEmailMessage, iCurrEmailEntity);
                                            // A null list, or a list holding only an empty string,
                                            // means no recipient criterion. Otherwise a message
                                            // passes when some listed address equals, exactly, an
                                            // address in its To, Cc or Bcc recipients.
                                            if (search.Recipients != null)//if recepients search criteria in not empty then select records which have specified recepient
                                            {
                                                if (search.Recipients.Length != 1 || search.Recipients[0] != "")//checking if search string is null
                                                {
                                                    foreach (string reci in search.Recipients)
                                                    {
                                                        // The loop stops at the first listed recipient
                                                        // that the message has.
                                                        if (IsValidReceiver)
                                                            break;
                                                        if (null != iCurrEmailEntity.ToRecipients)
                                                        {
                                                            foreach (EmailAddress Address in iCurrEmailEntity.ToRecipients)//if to recepients in not null then check whether search critiria exists
                                                            {
                                                                if (Address.Address == reci)
                                                                {
                                                                    //if to recepients has the search string break from the inner loop
                                                                    IsValidReceiver = true;
                                                                    break;
                                                                }
                                                            }
                                                        }

                                                        if (false == IsValidReceiver)//if to recepients not has the search string check whether cc recepients exits in search criteria
                                                        {
                                                            if (null != iCurrEmailEntity.CcRecipients)
                                                            {
                                                                foreach (EmailAddress Address in iCurrEmailEntity.CcRecipients)
                                                                {
                                                                    if (Address.Address == reci)
                                                                    {
                                                                        IsValidReceiver = true;
                                                                        break;
                                                                    }
                                                                }
                                                            }

                                                            if (false == IsValidReceiver)
                                                            {
                                                                //if cc recepients also empty in search criteria then check search criteria exits in bcc
                                                                if (null != iCurrEmailEntity.BccRecipients)
                                                                {
                                                                    foreach (EmailAddress Address in iCurrEmailEntity.BccRecipients)
                                                                    {
                                                                        if (Address.Address == reci)
                                                                        {
                                                                            IsValidReceiver = true;
                                                                            break;
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    IsValidReceiver = true; //if the search critiria is empty mark as a vaild recipient                                      
                                                }
                                            }
                                            else
                                            {
                                                IsValidReceiver = true; //if the search critiria is empty mark as a vaild recipient  
                                            }

                                            if (IsValidReceiver == true)
                                            {
                                                try
                                                {
                                                    if (null != iCurrEmailMessage.From && null != iCurrEmailMessage.From.Address)
                                                    {
                                                        iCurrEmailEntity.FromAddress = iCurrEmailMessage.From.Address;
                                                    }
                                                    if (null != iCurrEmailMessage.From && null != iCurrEmailMessage.From.Name)
                                                    {
                                                        iCurrEmailEntity.FromName = iCurrEmailMessage.From.Name;
                                                    }
                                                    // Same rule for senders, compared with the From
                                                    // address. A message without a From address fails a
                                                    // non-empty sender list.
                                                    if (search.Senders != null)//if sender search criteria in not empty then select records which have specified sender
                                                    {
                                                        if (search.Senders.Length != 1 || search.Senders[0] != "")//checking if search string is null
                                                        {
                                                            foreach (string sender in search.Senders)
                                                            {
                                                                if (null != iCurrEmailEntity.FromAddress)
                                                                {
                                                                    if (iCurrEmailEntity.FromAddress == sender)
                                                                    {
                                                                        IsValidSender = true;
                                                                        break;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            IsValidSender = true;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        IsValidSender = true;
                                                    }

                                                    if (IsValidSender == true)
                                                    {
                                                        if (null != subFolder.DisplayName)
                                                        { 
                                                            iCurrEmailEntity.ParentFolderName = subFolder.DisplayName;
                                                            // The previous message's mailbox entity is passed so
                                                            // the SMTP lookup is skipped while messages keep
                                                            // coming from the same mailbox.
                                                            mailBoxEntity = GetOriginalMailbox(subFolder, sFolderName, mailBoxEntity);
                                                            iCurrEmailEntity.OriginalMailBox = mailBoxEntity;
                                                            if (mailBoxEntity.Name == "" && null != iCurrEmailEntity.FromAddress && null != iCurrEmailEntity.FromName)
                                                            {
                                                                iCurrEmailEntity.OriginalMailBox = new MailBoxEntity();
                                                                iCurrEmailEntity.OriginalMailBox.Name = iCurrEmailEntity.FromName;
                                                                iCurrEmailEntity.OriginalMailBox.SMTPAddress = iCurrEmailEntity.FromAddress;
                                                            }
                                                        }
                                                        if (null != iCurrEmailMessage.Culture)
                                                        {
                                                            iCurrEmailEntity.Culture = iCurrEmailMessage.Culture;
                                                        }
                                                        iCurrEmailEntity.DateTimeCreated = iCurrEmailMessage.DateTimeCreated;
                                                        iCurrEmailEntity.DateTimeReceived = iCurrEmailMessage.DateTimeReceived;

                                                        // The range is widened to whole days: the start
                                                        // date's time becomes 00:00:00 and the end date's
                                                        // 23:59:59, both inclusive. A message received at
                                                        // 18:00 on the end date still passes.
                                                        start = Convert.ToDateTime(search.startDate);
                                                        end = Convert.ToDateTime(search.endDate);

                                                        start = new DateTime(start.Year, start.Month, start.Day, 0, 0, 0);
                                                        end = new DateTime(end.Year, end.Month, end.Day, 23, 59, 59);

                                                        if (iCurrEmailMessage.DateTimeReceived >= start && iCurrEmailMessage.DateTimeReceived <= end)
                                                        {
                                                            IsValidDate = true;
                                                        }

                                                        if (IsValidDate == true)
                                                        {
                                                            iCurrEmailEntity.DateTimeSent = iCurrEmailMessage.DateTimeSent;
                                                            iCurrEmailEntity.HasAttachments = iCurrEmailMessage.HasAttachments;
                                                            bool hasAttachments;
                                                            if (null != iCurrEmailMessage)
                                                            {
                                                                iCurrEmailEntity.HasAttachments = iCurrEmailMessage.HasAttachments;
                                                                if (iCurrEmailMessage.HasAttachments)
                                                                {
                                                                    hasAttachments = true;
                                                                }
                                                                else
                                                                {
                                                                    hasAttachments = false;
                                                                }

                                                                // Only with and without filter here; any other
                                                                // attachment status keeps every message.
                                                                if (iAttachmentStatus == (int)AttachmentStatus.with && hasAttachments != true)
                                                                {
                                                                    continue;
                                                                }
                                                                if (iAttachmentStatus == (int)AttachmentStatus.without && hasAttachments == true)
                                                                {
                                                                    continue;
                                                                }

                                                                if (null != iCurrEmailMessage.Id)
                                                                {
                                                                    iCurrEmailEntity.Id = iCurrEmailMessage.Id.UniqueId;
                                                                }
                                                                iCurrEmailEntity.Importance = iCurrEmailMessage.Importance.ToString();
                                                                if (null != iCurrEmailMessage.LastModifiedName)
                                                                {
                                                                    iCurrEmailEntity.LastModifiedName = iCurrEmailMessage.LastModifiedName;
                                                                }
                                                                iCurrEmailEntity.LastModifiedTime = iCurrEmailMessage.LastModifiedTime;
                                                                if (null != iCurrEmailMessage.ParentFolderId.UniqueId)
                                                                {
                                                                    iCurrEmailEntity.ParentFolderId = iCurrEmailMessage.ParentFolderId.UniqueId;
                                                                }
                                                                if (null != iCurrEmailMessage.ReceivedBy && null != iCurrEmailMessage.ReceivedBy.Address)
                                                                {
                                                                    iCurrEmailEntity.ReceivedByAddress = iCurrEmailMessage.ReceivedBy.Address;
                                                                }
                                                                if (null != iCurrEmailMessage.ReceivedBy && null != iCurrEmailMessage.ReceivedBy.Name)
                                                                {
                                                                    iCurrEmailEntity.ReceivedByName = iCurrEmailMessage.ReceivedBy.Name;
                                                                }

                                                                if (null != iCurrEmailMessage.Subject)
                                                                {
                                                                    iCurrEmailEntity.Subject = iCurrEmailMessage.Subject.ToString();

                                                                    // Subject and body criteria are case-insensitive
                                                                    // substring matches, and "" matches everything. A
                                                                    // message without a subject or body passes only when
                                                                    // that criterion is "". Both criteria must be
                                                                    // strings rather than null, since IndexOf takes them
                                                                    // directly.
                                                                    if (iCurrEmailMessage.Subject.IndexOf(search.subject, 0, StringComparison.OrdinalIgnoreCase) != -1 || search.subject == "")
                                                                    {
                                                                        IsValidSubject = true;
                                                                    }

                                                                }
                                                                else
                                                                {
                                                                    if (search.subject == "")
                                                                    {
                                                                        IsValidSubject = true;
                                                                    }
                                                                    else
                                                                    {
                                                                        IsValidSubject = false;
                                                                    }
                                                                }

                                                                if (IsValidSubject != true)
                                                                {
                                                                    continue;
                                                                }

                                                                if (null != iCurrEmailMessage.Body && null != iCurrEmailMessage.Body.Text)
                                                                {
                                                                    iCurrEmailEntity.Body = iCurrEmailMessage.Body.Text;

                                                                    if (iCurrEmailMessage.Body.Text.IndexOf(search.Body, 0, StringComparison.OrdinalIgnoreCase) != -1 || search.Body == "")
                                                                    {
                                                                        IsValidBody = true;
                                                                    }

                                                                }
                                                                else
                                                                {
                                                                    if (search.Body == "")
                                                                    {
                                                                        IsValidBody = true;
                                                                    }
                                                                    else
                                                                    {
                                                                        IsValidBody = false;
                                                                    }
                                                                }

                                                                if (IsValidBody != true)
                                                                {
                                                                    continue;
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            continue;
                                                        }


                                                    }
                                                    else
                                                    {
                                                        continue;
                                                    }


                                                }
                                                catch (NullReferenceException exc)
                                                {
                                                    SeldaraTrace.Trace("GetEmailsFromRestoredMailBoxes", exc);
                                                    SeldaraTrace.Trace("GetEmailsFromRestoredMailBoxes: search=", search, ",sFolderName=", sFolderName, ",iAttachmentStatus=", iAttachmentStatus);
                                                    throw exc;
                                                }
                                                // Only messages that passed every check reach this
                                                // point; the continue statements above skip the add.
                                                if (null != iCurrEmailEntity)
                                                {
                                                    lstEmail.Add(iCurrEmailEntity);
                                                    nCountRows++;
                                                }
                                            }

                                        }
                                    }

                                }
                            }



                        }
                    }
                }
            }
            catch (Exception e)
            {
                SeldaraTrace.Trace("GetEmailsFromRestoredMailBoxes", e);
                SeldaraTrace.Trace("GetEmailsFromRestoredMailBoxes: search=", search, ",sFolderName=", sFolderName, ",iAttachmentStatus=", iAttachmentStatus);
                throw e;
            }
            // Callers get null rather than an empty array when nothing matched.
            if (nCountRows == 0)
                return null;
            if (lstEmail != null && lstEmail.Count > 0)
            {
                iEmailEntity = new EmailEntity[lstEmail.Count];
                nIndex = 0;
                foreach (EmailEntity email in lstEmail)
                {
                    if (email != null)
                    {
                        iEmailEntity[nIndex] = email;
                        nIndex++;
                    }
                }
            }
            else
            {
                iEmailEntity = null;
            }
            return iEmailEntity;
        }

        #endregion
    }
}
