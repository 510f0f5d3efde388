/*
 * Exercises sending mail through a live add-in session and checks what filing leaves behind:
 * conversation ids in the body, files in the conversation folder, the "Evolve" user property and
 * time entries. Each test builds an AddInSession in a using block, makes ribbon choices on the
 * compose window, then sends. Time entries accumulate in the shared fixture across tests, so tests
 * that check costing count the entries first and inspect only the ones added afterwards. The last
 * test writes queue files and waits for a timer to consume them.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AddinExpress.MSO;
using CMS.Ui.Office.AddIns;
using Xunit;

namespace CMSOfficeOutlookUniversalAddInLibrary.Tests
{
    /// <summary>
    /// Classes in the "Evolve" collection run one at a time and receive the same EvolveFixture
    /// through their constructors.
    /// </summary>
    [Collection("Evolve")]
    public class SendTests
    {
        private readonly EvolveFixture fixture;

        public SendTests(EvolveFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void SendAndFileStartsAConversationThatFilesTheSentCopyAndCostOnSendIsCapped()
        {
            using (var session = new AddInSession())
            {
                var mail = session.Outlook.Compose("john.smith@example.com", "Contract for signature", "Please sign.");
                mail.Save();
                // The mail is dated two hours back, but the entry below expects 30 minutes, so the
                // recorded duration is limited rather than taken from the elapsed time.
                mail.LastModificationTime = DateTime.Now.AddHours(-2);
                Assert.True(session.Module.Choose("Send and File", "Yes", ADXRibbons.msrOutlookMailCompose));
                Assert.True(session.Module.Choose("Cost on Send", "Yes", ADXRibbons.msrOutlookMailCompose));
                // Counting before the send lets Skip(before) isolate the single entry this send
                // creates.
                var before = fixture.Evolve.TimeEntries.Count;
                Assert.True(session.Outlook.Send(mail));

                // Single requires exactly one conversation id in the sent body.
                var conversation = MailItemUtil.ReadConversationIds(mail.Body).Single();
                Assert.Equal("SMI001/1", MailItemUtil.ReadConversationProperties(conversation)["MailInfoRef"]);
                // The folder named after the conversation id must hold at least one file at any
                // depth.
                Assert.NotEmpty(Directory.GetFiles(Path.Combine(MailItemUtil.ConversationsFolder, conversation.ToString()), "*", SearchOption.AllDirectories));
                Assert.Equal("Evolve:SMI001/1", mail.UserProperties["Evolve"]);
                var entry = fixture.Evolve.TimeEntries.Skip(before).Single();
                Assert.Equal("Email to john.smith@example.com", entry.Narration);
                Assert.Equal("Email Out", entry.TaskTypeName);
                Assert.Equal(1001, entry.MatterID);
                Assert.Equal(TimeSpan.FromMinutes(30), entry.OpenedDuration);
            }
        }

        [Fact]
        public void SendAndFileOnNoFilesNothing()
        {
            using (var session = new AddInSession())
            {
                var mail = session.Outlook.Compose("john.smith@example.com", "Keys", "The keys are ready.");
                // With "No", the body should gain no conversation id and the mail no "Evolve"
                // property.
                Assert.True(session.Module.Choose("Send and File", "No", ADXRibbons.msrOutlookMailCompose));
                Assert.True(session.Outlook.Send(mail));

                Assert.Empty(MailItemUtil.ReadConversationIds(mail.Body));
                Assert.False(mail.UserProperties.ContainsKey("Evolve"));
            }
        }

        [Fact]
        public void SendAndFileWithNoMatterForTheAddressesAsksAndNoCancelsTheSend()
        {
            using (var session = new AddInSession())
            {
                var mail = session.Outlook.Compose("stranger@example.org", "Enquiry", "Hello.");
                Assert.True(session.Module.Choose("Send and File", "Yes", ADXRibbons.msrOutlookMailCompose));
                string message = null;
                // The handler is registered before Send because the question box appears during
                // the send; "&" is stripped since it marks a mnemonic in button text.
                AddInSession.OnDialog(box =>
                {
                    message = AddInSession.MessageText(box);
                    box.Controls.OfType<Button>().Single(b => b.Text.Replace("&", string.Empty) == "No").PerformClick();
                });

                // Answering "No" makes Send return false and leaves the mail in the Drafts folder.
                Assert.False(session.Outlook.Send(mail));
                Assert.Equal("Do you want to send this message without filing?", message);
                Assert.Same(session.Outlook.DefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderDrafts), mail.Parent);
            }
        }

        [Fact]
        public void EmailQueueStampsTheSentMailItNamesAndDeletesAFileWithoutReference()
        {
            using (var session = new AddInSession())
            {
                var mail = session.Outlook.Compose("mary.jones@example.com", "Estate accounts", "Attached.");
                Assert.True(session.Outlook.Send(mail));
                // CreateDirectory also returns the folder if it already exists.
                var queue = Directory.CreateDirectory(Path.Combine(EvolveFixture.AppData, "EmailQueue")).FullName;
                var named = Path.Combine(queue, "named.xml");
                var unreferenced = Path.Combine(queue, "unreferenced.xml");
                // SentDate is written as ticks of the mail's SentOn value, alongside the subject
                // and a reference; the second file has only a subject.
                File.WriteAllText(named, $"<email><property key=\"Subject\" value=\"Estate accounts\" /><property key=\"Reference\" value=\"JON002/1\" /><property key=\"SentDate\" value=\"{mail.SentOn.Ticks}\" /></email>");
                File.WriteAllText(unreferenced, "<email><property key=\"Subject\" value=\"Estate accounts\" /></email>");
                // A 100 ms interval makes the add-in's email queue timer fire soon enough for the
                // wait below.
                session.Field<Timer>("emailQueueTimer").Interval = 100;

                // Both files must disappear, and the named one must stamp its reference onto the
                // sent mail.
                Assert.True(AddInSession.Pump(() => !File.Exists(named) && !File.Exists(unreferenced)));
                Assert.Equal("Evolve:JON002/1", mail.UserProperties["Evolve"]);
            }
        }
    }
}
