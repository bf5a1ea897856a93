/*
 * Gives each test its own copy of the seed organization and a CmdLet initialized against it. The
 * first use of the class runs FindRepo once, which locates the repository and points PATH, PATHEXT
 * and PSModulePath at its stubs folders before any command runs. The constructor copies the seed
 * to a unique temporary folder, makes that folder the working directory and clears CmdLet's and
 * Controller's static fields before Initialize. Tests read or change the copy through Messages and
 * EditOrg. Dispose closes CmdLet and deletes the copy. The assembly attribute turns off parallel
 * tests, since the working directory and those statics are shared by the whole process.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BribeVio.Tests
{
    /// <summary>
    /// A fresh copy of the seed organization as the working directory, the environment the
    /// stand-ins need, CmdLet's static state cleared, and CmdLet initialized as the start does it.
    /// </summary>
    public class Org : IDisposable
    {
        /// <summary>
        /// A static readonly initializer, so FindRepo and its environment changes run once, before
        /// the first Org is built.
        /// </summary>
        internal static readonly string sRepo = FindRepo();
        /// <summary>
        /// The GUID in "N" form gives a new folder name for each instance.
        /// </summary>
        internal readonly string sFolder = Path.Combine(Path.GetTempPath(), "bribevio-" + Guid.NewGuid().ToString("N"));
        internal CmdLet cmdLet = new CmdLet();

        static string FindRepo()
        {
            string sDir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(sDir, "stubs", "seed")))
                sDir = Path.GetDirectoryName(sDir.TrimEnd('/'));
            // .PS1 is listed among the executable extensions so that scripts can be found as
            // commands.
            Environment.SetEnvironmentVariable("PATHEXT", ".COM;.EXE;.BAT;.CMD;.PS1");
            // The ':' separator is the Unix path list separator. The bin folder goes first, so its
            // commands win over same-named ones later on PATH.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(sDir, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            // PSModulePath is replaced, not extended, so a module imported by name is looked up
            // only in this folder.
            Environment.SetEnvironmentVariable("PSModulePath", Path.Combine(sDir, "stubs", "modules"));
            return sDir;
        }

        public Org() : this("EX2010")
        {
        }

        internal Org(string sServer, Action<string> editSeed = null)
        {
            Copy(Path.Combine(sRepo, "stubs", "seed"), sFolder);
            if (editSeed != null)
                editSeed(sFolder);
            // From here on, relative paths, including the Windows-form database paths, resolve
            // inside this copy.
            Directory.SetCurrentDirectory(sFolder);
            CmdLet.localrunspace = null;
            CmdLet.remoteRunspace = null;
            CmdLet.credentials = null;
            CmdLet.service = null;
            CmdLet.sRecoveryDBSession = "";
            Controller.bCancelSearch = false;
            Controller.requestID = "";
            // Initialize runs only after the reset, so it starts from the cleared statics.
            cmdLet.Initialize(sServer, @"CONTOSO\Administrator", "P@ssw0rd");
            // Set after Initialize, so this value is the one in force during the test.
            CmdLet.sDomainName = "contoso.local";
        }

        static void Copy(string sFrom, string sTo)
        {
            // A fresh folder from the GUID name means File.Copy never meets an existing file.
            Directory.CreateDirectory(sTo);
            foreach (string sFile in Directory.GetFiles(sFrom))
                File.Copy(sFile, Path.Combine(sTo, Path.GetFileName(sFile)));
            foreach (string sDir in Directory.GetDirectories(sFrom))
                Copy(sDir, Path.Combine(sTo, Path.GetFileName(sDir)));
        }

        /// <summary>The .eml files under a folder of a mailbox, at any depth.</summary>
        internal string[] Messages(string sSMTPAddress, string sPath)
        {
            string sGuid = null;
            string sDatabase = null;
            using (JsonDocument org = JsonDocument.Parse(File.ReadAllText(Path.Combine(sFolder, "org.json"))))
            {
                foreach (JsonElement mailbox in org.RootElement.GetProperty("Mailboxes").EnumerateArray())
                {
                    // When no mailbox has the address, sGuid stays null, and Path.Combine below
                    // throws ArgumentNullException.
                    if (mailbox.GetProperty("PrimarySmtpAddress").GetString() == sSMTPAddress)
                    {
                        sGuid = mailbox.GetProperty("ExchangeGuid").GetString();
                        sDatabase = mailbox.GetProperty("Database").GetString();
                    }
                }
                foreach (JsonElement database in org.RootElement.GetProperty("Databases").EnumerateArray())
                {
                    // The database name is replaced by its EdbFilePath, under which each mailbox's
                    // folders are stored by Exchange GUID.
                    if (database.GetProperty("Name").GetString() == sDatabase)
                        sDatabase = database.GetProperty("EdbFilePath").GetString();
                }
            }
            // The layout is EdbFilePath, then GUID, then folder path; an empty sPath covers the
            // whole mailbox.
            string sFull = Path.Combine(sFolder, sDatabase, sGuid, sPath);
            // A missing folder gives an empty array instead of throwing, which is what lets tests
            // assert that a deleted folder is empty.
            return Directory.Exists(sFull) ? Directory.GetFiles(sFull, "*.eml", SearchOption.AllDirectories) : new string[0];
        }

        /// <summary>The backup C:/Recovery/DB01.edb as a mounted recovery database.</summary>
        internal string MountRecoveryDB(string sServer)
        {
            // Always uses the backup and log paths that JobTests checks, so every caller gets the
            // same recovery database.
            string sRDBName = cmdLet.CreateRecoveryDB(sServer, "C:/Recovery/DB01.edb", "C:/Recovery/Logs");
            cmdLet.MountRDB(sRDBName);
            return sRDBName;
        }

        /// <summary>A search of one mailbox in 2026.</summary>
        internal static SearchRecoveryDBEntity Search(string sRDBName, string sMailbox)
        {
            SearchRecoveryDBEntity search = new SearchRecoveryDBEntity();
            search.recoveryDBName = sRDBName;
            search.recoveryMailboxName = sMailbox;
            search.arrSourceMailboxesEntity.arrMailBoxes = new[] { sMailbox };
            // Both bounds fall within one year, so the search covers every message of that year in
            // the seed.
            search.startDate = new DateTime(2026, 1, 1);
            search.endDate = new DateTime(2026, 12, 31);
            return search;
        }

        /// <summary>Alice's two budget mails in the backup, found as the 2010 search finds them.</summary>
        internal EmailEntity[] FindBudgetMails()
        {
            SearchRecoveryDBEntity search = Search(MountRecoveryDB("EX2010"), "Alice Smith");
            search.subject = "budget";
            // The first Org constructor connects to the 2010 server, matching the 2010 search path
            // used here.
            return cmdLet.GetEmailsFromSearchResults(cmdLet.SearchRecoveryDB(search));
        }

        /// <summary>The runspaces of this process that are open.</summary>
        internal static int OpenRunspaces()
        {
            int nOpen = 0;
            using (PowerShell ps = PowerShell.Create())
            {
                // Get-Runspace lists the runspaces of the whole process, not only those of this
                // PowerShell instance.
                foreach (PSObject runspace in ps.AddCommand("Get-Runspace").Invoke())
                {
                    // Only runspaces in the Opened state are counted, so callers compare two
                    // counts taken before and after a command.
                    if (((Runspace)runspace.BaseObject).RunspaceStateInfo.State == RunspaceState.Opened)
                        nOpen++;
                }
            }
            return nOpen;
        }

        internal void EditOrg(string sOld, string sNew)
        {
            string sPath = Path.Combine(sFolder, "org.json");
            // Every occurrence is replaced as plain text; text that is not found leaves the file
            // unchanged without any error.
            File.WriteAllText(sPath, File.ReadAllText(sPath).Replace(sOld, sNew));
        }

        public void Dispose()
        {
            // CmdLet is closed first; the working directory is then moved out of the copy before
            // the copy is deleted with everything in it.
            cmdLet.Close();
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(sFolder, true);
        }
    }
}
