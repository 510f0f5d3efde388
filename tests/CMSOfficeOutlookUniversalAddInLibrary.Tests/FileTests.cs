using System.IO;
using System.Linq;
using System.Windows.Forms;
using AddinExpress.MSO;
using Xunit;

namespace CMSOfficeOutlookUniversalAddInLibrary.Tests
{
    [Collection("Evolve")]
    public class FileTests
    {
        private readonly EvolveFixture fixture;

        public FileTests(EvolveFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void FilingTwoSelectedMailsWithMoveEmailFilesStampsAndMovesBoth()
        {
            using (var session = new AddInSession())
            {
                var mails = new[] { session.DeliverFromSmith("Survey report", "The survey."), session.DeliverFromSmith("Local searches", "The searches.") };
                session.Outlook.Select(mails);
                AddInSession.OnDialog(dialog => File(dialog, true));
                session.Click("File");

                foreach (var mail in mails)
                {
                    Assert.True(System.IO.File.Exists(FiledFile(mail.Subject)));
                    Assert.Equal("Evolve:SMI001/1", mail.UserProperties["Evolve"]);
                    // With move email ticked, the mails end up in the Archive subfolder of the
                    // mailbox.
                    Assert.Same(session.Outlook.Mailbox.Subfolder("Archive"), mail.Parent);
                }
            }
        }

        [Fact]
        public void CancelInTheFilingDialogFilesAndStampsNothing()
        {
            using (var session = new AddInSession())
            {
                var mail = session.DeliverFromSmith("Draft contract", "The draft.");
                session.Outlook.Select(mail);
                AddInSession.OnDialog(dialog => dialog.CancelButton.PerformClick());
                session.Click("File to Evolve");

                Assert.False(System.IO.File.Exists(FiledFile(mail.Subject)));
                Assert.False(mail.UserProperties.ContainsKey("Evolve"));
                // Nothing is moved either: the mail stays in the Inbox.
                Assert.Same(session.Inbox, mail.Parent);
            }
        }

        [Fact]
        public void FileInTheMailReadWindowFilesTheOpenMail()
        {
            using (var session = new AddInSession())
            {
                var mail = session.DeliverFromSmith("Completion statement", "The statement.");
                // The mail is opened in a read window, so the click below goes to the mail-read
                // ribbon rather than the explorer.
                session.Outlook.Open(mail);
                AddInSession.OnDialog(dialog => File(dialog, false));
                session.Click("File", ADXRibbons.msrOutlookMailRead);

                Assert.True(System.IO.File.Exists(FiledFile(mail.Subject)));
                Assert.Equal("Evolve:SMI001/1", mail.UserProperties["Evolve"]);
                // Move email was left unticked, so the mail stays in the Inbox even though it is
                // filed.
                Assert.Same(session.Inbox, mail.Parent);
            }
        }

        private static void File(Form dialog, bool moveEmail)
        {
            // Single asserts that the dialog has exactly one checkbox, which is ticked or cleared
            // to set the move option.
            dialog.Controls.OfType<CheckBox>().Single().Checked = moveEmail;
            dialog.AcceptButton.PerformClick();
        }

        /// <summary>
        /// Evolve files into a folder named after the matter reference with '/' replaced by '-', so
        /// "SMI001/1" gives "SMI001-1", and each mail is expected there as its subject plus ".msg".
        /// </summary>
        private string FiledFile(string subject) => Path.Combine(fixture.Evolve.FiledFolder, "SMI001-1", subject + ".msg");
    }
}
