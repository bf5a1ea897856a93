/*
 * Runs each CmdLet job end to end against its own copy of the seed organization. Every test builds
 * an Org, which copies the seed, resets CmdLet's static state and initializes CmdLet. Disposing
 * the Org deletes that copy again. Most tests first create and mount a recovery database from the
 * one backup, then search, read, restore or download from it. Later steps depend on values that
 * earlier steps return, above all the folder name that a search returns. Results are checked
 * through return values, through static fields of CmdLet and Controller, and through the .eml
 * files that Org.Messages finds in the copied organization.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;
using Xunit;

namespace BribeVio.Tests
{
    /// <summary>One test a job, through CmdLet as the start joins it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Address of the discovery search mailbox. Search jobs collect their results in folders of
        /// this mailbox, so the tests pass it to Org.Messages to count what a search or a cleanup
        /// left there.
        /// </summary>
        const string sDiscovery = "DiscoverySearchMailbox{D919BA05-46A6-415f-80AD-7E09334BB852}@contoso.local";

        [Fact]
        public void Connect()
        {
            // The server is given here as a full host name, not the short name that the default
            // constructor uses; Initialize builds the EWS endpoint from exactly that host.
            using (Org org = new Org("ex2010.contoso.local"))
            {
                Assert.Equal(sDiscovery, CmdLet.sSMTPAddressDiscovery);
                Assert.Equal("https://ex2010.contoso.local/EWS/Exchange.asmx", CmdLet.service.Url.ToString());
                // Initialize keeps the connected service in static CmdLet.service, so later tests
                // in the same process see it only because the Org constructor clears it first.
                Assert.Equal(ExchangeVersion.Exchange2010_SP2, CmdLet.service.RequestedServerVersion);
            }
        }

        [Fact]
        public void CheckPermissions()
        {
            using (Org org = new Org())
            {
                // Each check below returns a bool instead of throwing, so both the allowed and the
                // refused case can be asserted directly.
                Assert.True(org.cmdLet.CheckEWSPermissions("ex2010.contoso.local"));
                Assert.True(org.cmdLet.CheckOrganizationManagementMembership("Administrator"));
                Assert.False(org.cmdLet.CheckOrganizationManagementMembership("alice"));
                // Administrator is in Discovery Management through Organization Management.
                Assert.True(org.cmdLet.CheckDiscoveryManagementMembership(@"CONTOSO\Administrator"));
                Assert.True(org.cmdLet.CheckImpersonationPermissionsForUser("Administrator"));
                // The account-level check fails for this account, while
                // CheckImpersonationPermissions succeeds for it below; the two checks therefore
                // look at different sources of the role.
                Assert.False(org.cmdLet.CheckImpersonationPermissionsForUser("svc-restore"));
                // svc-restore holds the role through the Impersonation Operators role group.
                Assert.True(org.cmdLet.CheckImpersonationPermissions("svc-restore"));
                Assert.False(org.cmdLet.CheckImpersonationPermissions("alice"));
            }
        }

        [Fact]
        public void ServerFacts()
        {
            using (Org org = new Org())
            {
                // A server can be named either by its full host name or by its short name (as in
                // the next lines), and both forms resolve to the same seed server.
                Assert.Equal("Version 15.0 (Build 1497.2)", org.cmdLet.GetExchangeVersion("ex2013.contoso.local").sVersion);
                Assert.True(org.cmdLet.IsExchange2010SP2("EX2010"));
                Assert.False(org.cmdLet.IsExchange2013("EX2010"));
                Assert.True(org.cmdLet.IsExchange2013("ex2013.contoso.local"));
                // A short, upper-case server name still yields an EWS URL built from the server's
                // lower-case full host name.
                Assert.Equal("https://ex2013.contoso.local/EWS/Exchange.asmx", org.cmdLet.GetEWSURL("EX2013"));
                Assert.Equal(new[] { "contoso.local" }, org.cmdLet.GetExchangeDomainNames());
                // The runspace a command makes its filter in is closed when the command returns.
                int nOpen = Org.OpenRunspaces();
                org.cmdLet.IsExchange2013("EX2010");
                org.cmdLet.GetExchangeVersion("EX2010");
                // If either command left its runspace open, the count would be one or more higher
                // than the count taken before.
                Assert.Equal(nOpen, Org.OpenRunspaces());
            }
        }

        [Fact]
        public void PrepareRestoredDatabase()
        {
            using (Org org = new Org())
            {
                // The database and log paths use Windows form; on a Unix host they are relative,
                // so they resolve inside the copy that Org made the working directory.
                Assert.True(org.cmdLet.PrepareDBWithEseUtil("EX2010", "C:/Recovery/DB01.edb", "C:/Recovery/Logs"));
            }
        }

        [Fact]
        public void RecoveryDatabase()
        {
            using (Org org = new Org())
            {
                // The returned name is generated, so later steps must use this value and not a
                // fixed name.
                string sRDBName = org.cmdLet.CreateRecoveryDB("EX2010", "C:/Recovery/DB01.edb", "C:/Recovery/Logs");
                Assert.StartsWith("RDB_", sRDBName);
                // Looking the database up by the same backup and log paths returns the generated
                // name. After removal the same lookup returns an empty string, not null.
                Assert.Equal(sRDBName, org.cmdLet.IsExistingRecoveryDB("EX2010", "C:/Recovery/DB01.edb", "C:/Recovery/Logs"));
                // With true, the list is null while the new database is unmounted, and holds
                // exactly that database once it is mounted.
                Assert.Null(org.cmdLet.ListRecoveryDBs(true));
                org.cmdLet.MountRDB(sRDBName);
                Assert.Equal(sRDBName, org.cmdLet.ListRecoveryDBs(true).arrRDBEntity.Single().sRecoveryDB);
                Assert.Equal(sRDBName, org.cmdLet.GetMountedRecoveryDB("EX2010"));
                // A server with no mounted recovery database gives an empty string, not null.
                Assert.Equal("", org.cmdLet.GetMountedRecoveryDB("EX2013"));
                org.cmdLet.DisMountRDB(sRDBName);
                Assert.Equal("", org.cmdLet.GetMountedRecoveryDB("EX2010"));
                // The database is mounted again so that RemoveRecoveryDBs is shown to remove a
                // mounted one as well.
                org.cmdLet.MountRDB(sRDBName);
                org.cmdLet.RemoveRecoveryDBs();
                Assert.Null(org.cmdLet.ListRecoveryDBs(false));
                Assert.Equal("", org.cmdLet.IsExistingRecoveryDB("EX2010", "C:/Recovery/DB01.edb", "C:/Recovery/Logs"));
            }
        }

        [Fact]
        public void DirectoryLookups()
        {
            using (Org org = new Org())
            {
                // A recovery database is mounted first, yet the database list below still holds
                // only the two regular databases.
                org.MountRecoveryDB("EX2010");
                MailBoxDataBaseEntity databases = org.cmdLet.GetMailBoxDatabase();
                Assert.Equal(new[] { "DB01", "DB02" }, databases.arrDatabaseName);
                Assert.Equal(new[] { "EX2010", "EX2013" }, databases.arrServerName);
                // System mailboxes are left out of both lists, which come sorted by name.
                Assert.Equal(new[] { "Administrator (f88d1deb-b76b-4b72-a0df-536990195a4f)", "Alice Smith (c83b51f4-13ab-41f6-948d-2cb956d7db31)",
                    "Jean-Luc Picard (9c91d57d-f25d-4819-96a4-5a4b3655db95)" }, org.cmdLet.GetMailBoxes("DB01"));
                // The mailboxes come back ordered by SMTP address, which lets the next line pick
                // the third one by index.
                MailBoxEntity[] arrMailBoxes = org.cmdLet.GetExchangeMailBoxes();
                Assert.Equal(new[] { "administrator@contoso.local", "alice@contoso.local", "bob@contoso.local", "jean-luc.picard@contoso.local" },
                    arrMailBoxes.Select(m => m.SMTPAddress));
                Assert.Equal("ex2013", arrMailBoxes[2].sServerName);
                // The argument here is an Exchange GUID; the same method also accepts a display
                // name, as CreateMailbox shows. An unknown value gives null.
                Assert.Equal("alice@contoso.local", org.cmdLet.GetSMTPAddress("c83b51f4-13ab-41f6-948d-2cb956d7db31").Address);
                Assert.Null(org.cmdLet.GetSMTPAddress("Nobody"));
            }
        }

        [Fact]
        public void MailboxFolders()
        {
            using (Org org = new Org())
            {
                Assert.Contains("Inbox", org.cmdLet.GetMailBoxFolders("alice", "", ""));
                // WellKnownFolders and WellKnownFolderNames are parallel: index 9 holds the same
                // folder in both, once as a name and once as the enum value.
                Assert.Equal("SentItems", org.cmdLet.WellKnownFolders()[9]);
                Assert.Equal((int)WellKnownFolderName.SentItems, org.cmdLet.WellKnownFolderNames()[9]);
                string[] arrFolders = { "Inbox", "Sent Items" };
                org.cmdLet.FormatTargetFolders(ref arrFolders);
                Assert.Equal(new[] { "Inbox/*", "Sent Items/*" }, arrFolders);
            }
        }

        [Fact]
        public void SearchRecoveryDatabase2010()
        {
            using (Org org = new Org())
            {
                // Org.Search limits the search to one mailbox within one year; the subject filter
                // further narrows it to the two budget mails.
                SearchRecoveryDBEntity search = Org.Search(org.MountRecoveryDB("EX2010"), "Alice Smith");
                search.subject = "budget";
                // Each search creates a new results folder in the discovery mailbox and returns
                // its name, which every later read needs.
                string sFolder = org.cmdLet.SearchRecoveryDB(search);
                Assert.StartsWith("Recovery_", sFolder);
                EmailEntity[] arrEmails = org.cmdLet.GetEmailsFromSearchResults(sFolder);
                // The two hits come from different folders of the mailbox, and each email records
                // the folder it was found in.
                Assert.Equal(new[] { "Inbox", "Sent Items" }, arrEmails.Select(e => e.ParentFolderName).OrderBy(s => s));
                Assert.All(arrEmails, e => Assert.Contains("budget", e.Subject));
                Assert.All(arrEmails, e => Assert.Equal("alice@contoso.local", e.OriginalMailBox.SMTPAddress));
                Assert.Contains(arrEmails, e => e.FromAddress == "bob@contoso.local" && e.CcRecipients.Single().Address == "jean-luc.picard@contoso.local");

                // The second form collects another mailbox into the same folder.
                search.recoveryMailboxName = "Jean-Luc Picard";
                search.subject = "";
                search.Body = "shuttlecraft";
                // Passing the existing folder name adds the second mailbox's hits to that folder
                // and returns the same name, instead of creating a new folder.
                Assert.Equal(sFolder, org.cmdLet.SearchRecoveryDB(search, sFolder));
                // Filtering by attachments leaves one hit from each search: the budget draft and
                // the away mission mail.
                arrEmails = org.cmdLet.GetEmailsFromSearchResults(sFolder, (int)AttachmentStatus.with);
                Assert.Equal(new[] { "Away mission briefing", "Quarterly budget draft" }, arrEmails.Select(e => e.Subject).OrderBy(s => s));
                Assert.Equal("jean-luc.picard@contoso.local", arrEmails.Single(e => e.Subject.StartsWith("Away")).OriginalMailBox.SMTPAddress);
            }
        }

        [Fact]
        public void SearchRecoveryDatabase2013()
        {
            // Org is initialized against the 2013 server, because the 2013 path restores whole
            // mailboxes instead of searching the database directly.
            using (Org org = new Org("EX2013"))
            {
                SearchRecoveryDBEntity search = Org.Search(org.MountRecoveryDB("EX2013"), "Jean-Luc Picard");
                string sFolder = org.cmdLet.SearchRecoveryDB2013(search, "Jean-Luc Picard");
                // After the first call the mailbox counts as restored, so the second call with the
                // same mailbox returns the same folder.
                Assert.True(org.cmdLet.IsMailboxAlreadyRestored("Jean-Luc Picard"));
                Assert.Equal(sFolder, org.cmdLet.SearchRecoveryDB2013(search, "Jean-Luc Picard"));
                // This form filters the restored mailbox itself with the criteria in search, as
                // RestoredMailBoxFilters in RuleTests shows in detail.
                EmailEntity[] arrEmails = org.cmdLet.GetEmailsFromRestoredMailBoxes(search, sFolder, (int)AttachmentStatus.withAndwithout);
                Assert.Equal(new[] { "Away mission briefing", "Holodeck schedule", "Invoice 4471 overdue" }, arrEmails.Select(e => e.Subject).OrderBy(s => s));
                Assert.All(arrEmails, e => Assert.Equal("Jean-Luc Picard", e.OriginalMailBox.Name));
                Assert.All(arrEmails, e => Assert.Equal("jean-luc.picard@contoso.local", e.OriginalMailBox.SMTPAddress));
            }
        }

        [Fact]
        public void RestoreMailbox()
        {
            using (Org org = new Org())
            {
                string sRDBName = org.MountRecoveryDB("EX2010");
                // Only the Inbox is included, under a new top folder named Restored in the target
                // mailbox; the returned request id identifies the restore request in the later
                // calls.
                string sRequestId = org.cmdLet.RestoreMailBox(sRDBName, "Alice Smith", "Bob Jones", "Restored", new[] { "Inbox" });
                MailboxRestoreRequestEntity statistics = org.cmdLet.MailboxRestoreRequestStatistics(sRequestId);
                Assert.Equal("Completed", statistics.sStatus);
                Assert.Equal("100", statistics.sPercentComplete);
                org.cmdLet.RemoveMailboxRestoreRequest(sRequestId);
                // Once the request is removed, asking for its statistics throws.
                Assert.ThrowsAny<Exception>(() => org.cmdLet.MailboxRestoreRequestStatistics(sRequestId));
                // Alice's Inbox of the backup, with its Projects subfolder, and not her Sent Items.
                Assert.Equal(4, org.Messages("bob@contoso.local", "Restored/Inbox").Length);
                Assert.Equal(2, org.Messages("bob@contoso.local", "Restored/Inbox/Projects").Length);
                Assert.Empty(org.Messages("bob@contoso.local", "Restored/Sent Items"));
                // An unknown target mailbox throws exactly Exception, not a subtype, since
                // Assert.Throws requires the exact type.
                Assert.Throws<Exception>(() => org.cmdLet.RestoreMailBox(sRDBName, "Alice Smith", "Nobody", "Restored", null));
            }
        }

        [Fact]
        public void RestoreFoundMail()
        {
            using (Org org = new Org())
            {
                EmailEntity[] arrEmails = org.FindBudgetMails();
                // The return value counts the emails restored, each into a Recovered folder of the
                // mailbox it came from.
                Assert.Equal(2, org.cmdLet.RestoreEmailsToOriginal(arrEmails, "Recovered"));
                string[] arrRestored = org.Messages("alice@contoso.local", "Recovered");
                Assert.Equal(2, arrRestored.Length);
                // The restored items are written as files whose text holds the original Subject
                // header.
                Assert.Contains(arrRestored, f => File.ReadAllText(f).Contains("Subject: Re: Quarterly budget draft"));

                string[] arrIds = arrEmails.Select(e => e.Id).ToArray();
                MailBoxEntity bob = new MailBoxEntity();
                bob.SMTPAddress = "bob@contoso.local";
                // The tab in the subfolder path separates folder levels, so the items land in a
                // Found folder inside the Inbox.
                Assert.Equal(2, org.cmdLet.RestoreEmailsToTarget(arrIds, new[] { bob }, (int)WellKnownFolderName.Inbox, "Inbox\tFound"));
                Assert.Equal(2, org.Messages("bob@contoso.local", "Inbox/Found").Length);
                // A restore also leaves a folder name in static Controller.sNewFolder.
                Assert.StartsWith("Recovery - ", Controller.sNewFolder);
            }
        }

        [Fact]
        public void DownloadAttachments()
        {
            using (Org org = new Org())
            {
                SearchRecoveryDBEntity search = Org.Search(org.MountRecoveryDB("EX2010"), "Alice Smith");
                search.subject = "budget";
                string sFolder = org.cmdLet.SearchRecoveryDB(search);
                string sDownload = Path.Combine(org.sFolder, "download");
                Directory.CreateDirectory(sDownload);
                // Only one of the two budget mails carries a file attachment, so one file is
                // downloaded.
                Assert.Equal(1, org.cmdLet.DownloadFileAttachments(org.cmdLet.GetEmailsFromSearchResults(sFolder), sDownload));
                Assert.StartsWith("item,amount", File.ReadAllText(Path.Combine(sDownload, "budget.csv")));

                // Alice's mailbox is no longer found after the search (here it is renamed): her
                // mails keep her name but have no address. Their attachments still download; they
                // are not restored to her.
                org.EditOrg("\"DisplayName\": \"Alice Smith\"", "\"DisplayName\": \"Alice Gone\"");
                // Reading the same search folder again after the edit re-resolves each mailbox, so
                // the mails no longer carry an address.
                EmailEntity[] arrEmails = org.cmdLet.GetEmailsFromSearchResults(sFolder);
                Assert.All(arrEmails, e => Assert.Null(e.OriginalMailBox.SMTPAddress));
                Assert.Equal(1, org.cmdLet.DownloadFileAttachments(arrEmails, sDownload));
                // A second download of the same attachment does not overwrite the first file; the
                // copy gets a " - Copy" name.
                Assert.True(File.Exists(Path.Combine(sDownload, "budget - Copy.csv")));
                // Without an address there is no mailbox to restore into, so nothing is restored
                // and 0 is returned.
                Assert.Equal(0, org.cmdLet.RestoreEmailsToOriginal(arrEmails, "Recovered"));
            }
        }

        [Fact]
        public void CleanUp()
        {
            using (Org org = new Org())
            {
                SearchRecoveryDBEntity search = Org.Search(org.MountRecoveryDB("EX2010"), "Alice Smith");
                string sFolder = org.cmdLet.SearchRecoveryDB(search);
                // Each search makes its own folder, so running the same search twice gives two
                // folders with five messages each.
                string sOther = org.cmdLet.SearchRecoveryDB(search);
                Assert.Equal(5, org.Messages(sDiscovery, sFolder).Length);
                org.cmdLet.DeleteRecoveryFolder(sFolder);
                Assert.Empty(org.Messages(sDiscovery, sFolder));
                // Reading a deleted folder gives null, not an empty array.
                Assert.Null(org.cmdLet.GetEmailsFromSearchResults(sFolder));
                Assert.Equal(5, org.Messages(sDiscovery, sOther).Length);
                org.cmdLet.DeleteRecoveryFolders();
                // An empty path makes Messages count every folder of the discovery mailbox, so
                // this shows that all search folders are gone.
                Assert.Empty(org.Messages(sDiscovery, ""));
            }
        }

        [Fact]
        public void DiscoverySearch()
        {
            using (Org org = new Org())
            {
                SearchRecoveryDBEntity search = new SearchRecoveryDBEntity();
                search.arrSourceMailboxesEntity.arrMailBoxes = new[] { "Alice Smith", "Jean-Luc Picard" };
                search.Recipients = new[] { "bob@contoso.local" };
                // Unlike the recovery searches, this searches the live mailboxes listed in the
                // source, with a recipient filter, and writes its hits to the discovery mailbox.
                org.cmdLet.SearchMailBoxes(search);
                // Alice's reply to Bob and Jean-Luc's staff meeting mail, which went to Bob.
                string[] arrFound = org.Messages(sDiscovery, "");
                Assert.Equal(2, arrFound.Length);
                // The hits sit under a folder whose name contains Search_.
                Assert.All(arrFound, f => Assert.Contains("Search_", f));
            }
        }

        [Fact]
        public void RepairDatabase()
        {
            using (Org org = new Org())
            {
                NewMailboxRepairRequestDetectEntity detect = new NewMailboxRepairRequestDetectEntity();
                detect.rdbName = "DB01";
                // A request that succeeds stores its id in static Controller.requestID; the Org
                // constructor resets that field to an empty string.
                Assert.True(org.cmdLet.NewMailboxRepairRequestDetect(detect));
                string sDetectId = Controller.requestID;
                Assert.NotEqual("", sDetectId);
                GetEventLogEntity eventLog = new GetEventLogEntity();
                eventLog.computerName = "EX2010";
                // The event id is passed as a string. The check is true on the server where the
                // request ran and false on the other one.
                Assert.True(org.cmdLet.GetEventLog(eventLog, "10048"));
                eventLog.computerName = "EX2013";
                Assert.False(org.cmdLet.GetEventLog(eventLog, "10048"));

                NewMailboxRepairRequestEntity repair = new NewMailboxRepairRequestEntity();
                repair.rdbName = "DB02";
                Assert.True(org.cmdLet.NewMailboxRepairRequest(repair));
                // A second request produces a new id that replaces the first.
                Assert.NotEqual(sDetectId, Controller.requestID);
                Assert.True(org.cmdLet.GetEventLog(eventLog, "10048"));
            }
        }

        [Fact]
        public void ResetSearchIndex()
        {
            using (Org org = new Org())
            {
                // Path.Combine joins the Windows-form path under the copy, because on a Unix host
                // that path is not rooted.
                string sCatalog = Path.Combine(org.sFolder, "C:/Databases/DB01/CatalogData");
                Assert.NotEmpty(Directory.GetFiles(sCatalog));
                // Only the named database's catalog is emptied; the other database's catalog keeps
                // its files.
                Assert.True(org.cmdLet.ResetSearchIndex("ResetSearchIndex.ps1", "force", "DB01"));
                Assert.Empty(Directory.GetFiles(sCatalog));
                Assert.NotEmpty(Directory.GetFiles(Path.Combine(org.sFolder, "C:/Databases/DB02/CatalogData")));
            }
        }

        [Fact]
        public void CreateMailbox()
        {
            using (Org org = new Org())
            {
                // The arguments are display name, password, SMTP address and database, in that
                // order.
                org.cmdLet.NewMailBox("Carol White", "Pa55word!", "carol@contoso.local", "DB02");
                Assert.Equal("carol@contoso.local", org.cmdLet.GetSMTPAddress("Carol White").Address);
                // Entries returned by GetMailBoxes have the form "display name (GUID)", so a
                // prefix match finds the new mailbox.
                Assert.Contains(org.cmdLet.GetMailBoxes("DB02"), s => s.StartsWith("Carol White ("));
            }
        }

        [Fact]
        public void CancelSearch()
        {
            using (Org org = new Org())
            {
                SearchRecoveryDBEntity search = Org.Search(org.MountRecoveryDB("EX2010"), "Alice Smith");
                // The flag is raised before the call, so the search stops at its first check and
                // throws.
                Controller.bCancelSearch = true;
                Exception e = Assert.Throws<Exception>(() => org.cmdLet.SearchRecoveryDB(search));
                Assert.Equal("user cancelled the search operation.", e.Message);
                // The cancelled call lowers the flag again, which is what lets the next search run
                // to the end.
                Assert.False(Controller.bCancelSearch);
                string sFolder = org.cmdLet.SearchRecoveryDB(search);
                Controller.bCancelSearch = true;
                // Reading search results checks the same flag and throws the same message.
                e = Assert.Throws<Exception>(() => org.cmdLet.GetEmailsFromSearchResults(sFolder, (int)AttachmentStatus.withAndwithout));
                Assert.Equal("user cancelled the search operation.", e.Message);
            }
        }
    }
}
