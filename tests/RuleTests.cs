/*
 * Checks the rules the jobs rest on, each test against its own Org. VersionRanges edits the seed's
 * version text to test where the 2010 SP2 and 2013 checks change. Other tests cover how the
 * original mailbox is derived from a search folder, the attachment and criteria filters over
 * results and restored mailboxes, copy names for duplicate attachments, folder scopes, quoting in
 * names, and how a command's error output becomes an exception. Subjects sorts subjects so that
 * assertions do not depend on result order.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BribeVio.Tests
{
    /// <summary>The rules, branches and error paths the jobs rest on.</summary>
    public class RuleTests
    {
        static string[] Subjects(EmailEntity[] arrEmails)
        {
            // Uses the default string order; the one test that needs ordinal order sorts on its
            // own.
            return arrEmails.Select(e => e.Subject).OrderBy(s => s).ToArray();
        }

        [Fact]
        public void VersionRanges()
        {
            using (Org org = new Org())
            {
                // The version text the seed holds at first; each pass replaces the text left by
                // the previous pass, so this variable always tracks what the file contains.
                string sVersion = "Version 14.2 (Build 247.5)";
                string[] arrVersions = { "Version 14.1 (Build 218.15)", "Version 14.3 (Build 123.4)", "Version 15.1 (Build 225.42)", "Version 14.2" };
                bool[] arr2010SP2 = { false, true, false, false };
                bool[] arr2013 = { false, false, true, false };
                // Worked cases: 14.1 matches neither check, 14.3 counts as 2010 SP2, 15.1 counts
                // as 2013, and "Version 14.2" without a build part matches neither.
                for (int i = 0; i < arrVersions.Length; i++)
                {
                    org.EditOrg(sVersion, arrVersions[i]);
                    sVersion = arrVersions[i];
                    Assert.Equal(arr2010SP2[i], org.cmdLet.IsExchange2010SP2("EX2010"));
                    Assert.Equal(arr2013[i], org.cmdLet.IsExchange2013("EX2010"));
                }
            }
        }

        [Fact]
        public void OriginalMailboxFromTheRestoreFolder()
        {
            // Exchange 2010 ends the folder with a suffix that is dropped; the hyphen of the name
            // stays. Against Exchange 2013 every part is kept.
            using (Org org = new Org())
            {
                string sFolder = org.cmdLet.SearchRecoveryDB(Org.Search(org.MountRecoveryDB("EX2010"), "Jean-Luc Picard"));
                MailBoxEntity mailbox = org.cmdLet.GetEmailsFromSearchResults(sFolder)[0].OriginalMailBox;
                // On 2010 the folder's suffix is dropped, yet the hyphen inside the display name
                // survives, so the name resolves to its mailbox.
                Assert.Equal("Jean-Luc Picard", mailbox.Name);
                Assert.Equal("jean-luc.picard@contoso.local", mailbox.SMTPAddress);
            }
            using (Org org = new Org("EX2013"))
            {
                string sFolder = org.cmdLet.SearchRecoveryDB(Org.Search(org.MountRecoveryDB("EX2013"), "Jean-Luc Picard"));
                MailBoxEntity mailbox = org.cmdLet.GetEmailsFromSearchResults(sFolder)[0].OriginalMailBox;
                Assert.StartsWith("Jean-Luc Picard - ", mailbox.Name);
                // On 2013 the suffix stays part of the name, so no mailbox matches and the address
                // is null.
                Assert.Null(mailbox.SMTPAddress);
            }
        }

        [Fact]
        public void AttachmentFilterAndFolderNamesOfSearchResults()
        {
            using (Org org = new Org())
            {
                string sFolder = org.cmdLet.SearchRecoveryDB(Org.Search(org.MountRecoveryDB("EX2010"), "Alice Smith"));
                EmailEntity[] arrWith = org.cmdLet.GetEmailsFromSearchResults(sFolder, (int)AttachmentStatus.with);
                EmailEntity[] arrWithout = org.cmdLet.GetEmailsFromSearchResults(sFolder, (int)AttachmentStatus.without);
                // The with and without filters split the five results three to two, and
                // withAndwithout returns all five, none of them null.
                EmailEntity[] arrAll = org.cmdLet.GetEmailsFromSearchResults(sFolder, (int)AttachmentStatus.withAndwithout);
                Assert.Equal(new[] { "Phoenix status report", "Project Phoenix kickoff", "Quarterly budget draft" }, Subjects(arrWith));
                Assert.Equal(new[] { "Lunch on Friday", "Re: Quarterly budget draft" }, Subjects(arrWithout));
                Assert.Equal(5, arrAll.Length);
                Assert.All(arrAll, e => Assert.NotNull(e));
                // The first form gives the path below the mailbox folder, the second the folder's name.
                Assert.Equal("Inbox\tProjects", org.cmdLet.GetEmailsFromSearchResults(sFolder).First(e => e.Subject == "Phoenix status report").ParentFolderName);
                // The form that takes an attachment filter gives only the folder's own name,
                // without the path above it.
                Assert.Equal("Projects", arrWith.First(e => e.Subject == "Phoenix status report").ParentFolderName);
            }
        }

        [Fact]
        public void RestoredMailboxFilters()
        {
            using (Org org = new Org("EX2013"))
            {
                string sRDBName = org.MountRecoveryDB("EX2013");
                string sFolder = org.cmdLet.SearchRecoveryDB2013(Org.Search(sRDBName, "Alice Smith"), "Alice Smith");
                // Each call builds a new search, so criteria from one assertion never carry over
                // to the next; a null result is passed on as null.
                Func<Action<SearchRecoveryDBEntity>, int, string[]> find = (criteria, nAttachmentStatus) =>
                {
                    SearchRecoveryDBEntity search = Org.Search(sRDBName, "Alice Smith");
                    criteria(search);
                    EmailEntity[] arrEmails = org.cmdLet.GetEmailsFromRestoredMailBoxes(search, sFolder, nAttachmentStatus);
                    return arrEmails == null ? null : Subjects(arrEmails);
                };
                int nAll = (int)AttachmentStatus.withAndwithout;
                Assert.Equal(5, find(s => { }, nAll).Length);
                // Senders are matched against the From address.
                Assert.Equal(new[] { "Phoenix status report", "Quarterly budget draft" }, find(s => s.Senders = new[] { "bob@contoso.local" }, nAll));
                // Recipients are looked for in To, Cc and Bcc.
                Assert.Equal(new[] { "Re: Quarterly budget draft" }, find(s => s.Recipients = new[] { "dave@fabrikam.com" }, nAll));
                // A message passes when it has any listed recipient, whatever their order.
                string[] arrBoth = new[] { "Quarterly budget draft", "Re: Quarterly budget draft" };
                Assert.Equal(arrBoth, find(s => s.Recipients = new[] { "jean-luc.picard@contoso.local", "dave@fabrikam.com" }, nAll));
                Assert.Equal(arrBoth, find(s => s.Recipients = new[] { "dave@fabrikam.com", "jean-luc.picard@contoso.local" }, nAll));
                // The dates are widened to whole days, both bounds included.
                Assert.Equal(new[] { "Lunch on Friday", "Project Phoenix kickoff" },
                    find(s => { s.startDate = new DateTime(2026, 3, 18, 14, 0, 0); s.endDate = new DateTime(2026, 4, 2, 9, 0, 0); }, nAll));
                // The subject match ignores case and looks for a substring: "PHOENIX" finds both
                // Phoenix mails.
                Assert.Equal(new[] { "Phoenix status report", "Project Phoenix kickoff" }, find(s => s.subject = "PHOENIX", nAll));
                Assert.Equal(new[] { "Lunch on Friday" }, find(s => s.Body = "tapas", nAll));
                Assert.Equal(new[] { "Lunch on Friday", "Re: Quarterly budget draft" }, find(s => { }, (int)AttachmentStatus.without));
                // No match gives null, not an empty array.
                Assert.Null(find(s => s.subject = "no such subject", nAll));
                // A mailbox that was not restored into the folder yields null as well.
                Assert.Null(find(s => s.arrSourceMailboxesEntity.arrMailBoxes = new[] { "Bob Jones" }, nAll));
            }
        }

        [Fact]
        public void AttachmentsOfTheSameNameGetCopyNames()
        {
            using (Org org = new Org())
            {
                SearchRecoveryDBEntity search = Org.Search(org.MountRecoveryDB("EX2010"), "Jean-Luc Picard");
                search.subject = "Away mission";
                string sId = org.cmdLet.GetEmailsFromSearchResults(org.cmdLet.SearchRecoveryDB(search)).Single().Id;
                string sDownload = Path.Combine(org.sFolder, "download");
                Directory.CreateDirectory(sDownload);
                // The message has two attachments of the same name and its id is passed twice,
                // giving 4 files.
                Assert.Equal(4, org.cmdLet.DownloadFileAttachmentsWithCount(new[] { sId, sId }, sDownload));
                // Names grow as " - Copy", then " - Copy (2)", " - Copy (3)". In ordinal order '('
                // sorts before '.', and ' ' sorts before '.', so the plain name sorts last.
                Assert.Equal(new[] { "report - Copy (2).txt", "report - Copy (3).txt", "report - Copy.txt", "report.txt" },
                    Directory.GetFiles(sDownload).Select(f => Path.GetFileName(f)).OrderBy(s => s, StringComparer.Ordinal));
            }
        }

        [Fact]
        public void FolderScopeAndSubPath()
        {
            using (Org org = new Org())
            {
                // The first GetDirectoryName gives the Projects folder and the second gives the
                // Inbox; the Inbox's parent is the mailbox root, where Archive/2025 is created.
                string sInbox = Path.GetDirectoryName(Path.GetDirectoryName(org.Messages("alice@contoso.local", "Inbox/Projects")[0]));
                Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(sInbox), "Archive", "2025"));
                string[] arrTop = org.cmdLet.GetMailBoxFolders("alice", "", "");
                Assert.Contains("Archive", arrTop);
                // The listing skips ".." and nested folders, so only top folders appear.
                Assert.DoesNotContain("..", arrTop);
                Assert.DoesNotContain("Projects", arrTop);
                Assert.Equal(new[] { "Inbox" }, org.cmdLet.GetMailBoxFolders("alice", "Inbox", ""));
                // A backslash path below the scope lists that folder's subfolders instead of the
                // folder itself.
                Assert.Equal(new[] { "Projects" }, org.cmdLet.GetMailBoxFolders("alice", "Inbox", @"\Inbox"));
                // A scope that is no well-known folder is taken as a top folder's path.
                Assert.Equal(new[] { "2025" }, org.cmdLet.GetMailBoxFolders("alice", "Archive", ""));
                // Here the result is an empty array, not null.
                Assert.Empty(org.cmdLet.GetMailBoxFolders("alice", "SentItems", @"\Sent Items"));
            }
        }

        [Fact]
        public void QuoteInAName()
        {
            using (Org org = new Org())
            {
                // An empty database argument is accepted.
                org.cmdLet.NewMailBox("Pat O'Neil", "Pa55word!", "pat@contoso.local", "");
                // The apostrophe in the name survives the command that looks the name up.
                Assert.Equal("pat@contoso.local", org.cmdLet.GetSMTPAddress("Pat O'Neil").Address);
                // The typographic apostrophe U+2019 is a different character, so the lookup finds
                // nothing.
                Assert.Null(org.cmdLet.GetSMTPAddress("Pat O\u2019Neil"));
            }
        }

        [Fact]
        public void ErrorsWrittenByACommandBecomeExceptions()
        {
            using (Org org = new Org())
            {
                Exception e = Assert.Throws<Exception>(() => org.cmdLet.MountRDB("NoSuchDB"));
                // A command's error becomes a plain Exception whose message starts with this
                // prefix.
                Assert.StartsWith("Error calling Cmdlet.", e.Message);
                // eseutil's error on stderr
                e = Assert.Throws<Exception>(() => org.cmdLet.PrepareDBWithEseUtil("EX2010", "C:/Missing/DB01.edb", "C:/Recovery/Logs"));
                // The message carries the external tool's error text, which names the missing
                // path.
                Assert.Contains("C:/Missing", e.Message);
                e = Assert.Throws<Exception>(() => org.cmdLet.ResetSearchIndex("ResetSearchIndex.ps1", "force", "NoSuchDB"));
                // The message names the database that could not be found.
                Assert.Contains("NoSuchDB", e.Message);
            }
        }
    }
}
