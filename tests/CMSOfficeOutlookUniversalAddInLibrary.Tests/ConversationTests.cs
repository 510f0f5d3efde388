using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AddinExpress.MSO;
using CMS.Ui.Office.AddIns;
using CMS.Ui.Office.AddIns.Util;
using Microsoft.Office.Interop.Outlook;
using Xunit;

namespace CMSOfficeOutlookUniversalAddInLibrary.Tests
{
    [Collection("Evolve")]
    public class ConversationTests
    {
        private static readonly string SmithConversationFolder = Path.Combine(MailItemUtil.ConversationsFolder, EvolveFixture.SmithConversation.ToString());
        private readonly EvolveFixture fixture;

        public ConversationTests(EvolveFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void SentReplyCarryingAKnownConversationIsFiledIntoItAndStamped()
        {
            using (var session = new AddInSession())
            {
                var reply = session.Outlook.Compose("john.smith@example.com", "Offer accepted", $"Accepted.\r\n[EVOLVE:{EvolveFixture.SmithConversation}]");
                // Send must succeed and leave the reply in Sent Items, copied into its sequence
                // folder and stamped with the matter reference.
                Assert.True(session.Outlook.Send(reply));

                Assert.Same(session.SentItems, reply.Parent);
                Assert.NotEmpty(Directory.GetFiles(SequenceFolder(reply)));
                Assert.Equal("Evolve:SMI001/1", reply.UserProperties["Evolve"]);
            }
        }

        [Theory]
        [InlineData("true", true)]
        [InlineData("false", false)]
        public void IncomingMailOfAKnownConversationIsAutofiledWhenAutofileIsOn(string autofile, bool filed)
        {
            using (var session = new AddInSession())
            {
                // Written before delivery so that the add-in sees the value under test when the
                // mail arrives.
                fixture.SetSetting("cms.outlook.autofile.incoming", autofile);
                try
                {
                    // Two attachments share the name image.png, so the second is expected to be
                    // saved as "image (2).png".
                    var mail = session.Outlook.Deliver("John Smith", "john.smith@example.com", "Exchange date", $"Friday suits.\r\n[EVOLVE:{EvolveFixture.SmithConversation}]", "image.png", "image.png");
                    // Ending the sync raises SyncEnd, which lets the add-in go through the
                    // delivered mail.
                    session.Outlook.EndSync();
                    var store = new SyncItems();
                    // The store is reloaded on each pass until its single sync time matches the
                    // mail's received time to within 1 ms, which shows the add-in has handled the
                    // mail.
                    Assert.True(AddInSession.Pump(() =>
                    {
                        store.Load();
                        return Math.Abs((store.SyncTimes.Single().LatestTime - mail.ReceivedTime).TotalMilliseconds) < 1;
                    }));

                    // A handled mail is not kept as a pending sync item.
                    Assert.DoesNotContain(store.Items, i => i.EntryID == mail.EntryID);
                    // The sequence folder, the renamed attachment and the stamp are all present
                    // when autofile is on and all absent when it is off.
                    Assert.Equal(filed, Directory.Exists(SequenceFolder(mail)));
                    Assert.Equal(filed, File.Exists(Path.Combine(SequenceFolder(mail), "image (2).png")));
                    Assert.Equal(filed, mail.UserProperties.ContainsKey("Evolve"));
                }
                finally
                {
                    fixture.SetSetting("cms.outlook.autofile.incoming", "true");
                }
            }
        }

        [Fact]
        public void SelectingAMailAlreadyFiledInItsConversationStampsIt()
        {
            // Writes the conversation's properties file first so that the add-in can find its
            // matter. Autofile is then turned off so that delivery alone files nothing.
            fixture.Evolve.IsConversationFiled(EvolveFixture.SmithConversation);
            fixture.SetSetting("cms.outlook.autofile.incoming", "false");
            try
            {
                using (var session = new AddInSession())
                {
                    var mail = session.DeliverFromSmith("Mortgage offer", $"Received.\r\n[EVOLVE:{EvolveFixture.SmithConversation}]");
                    // Creating the sequence folder by hand makes the mail look already filed,
                    // since filing is judged by that folder existing.
                    Directory.CreateDirectory(SequenceFolder(mail));
                    session.Outlook.Select(mail);

                    Assert.Equal("Evolve:SMI001/1", mail.UserProperties["Evolve"]);
                }
            }
            finally
            {
                fixture.SetSetting("cms.outlook.autofile.incoming", "true");
            }
        }

        [Fact]
        public void SyncItemsRaisesNewMailOnlyForAnEntryIdItDoesNotHold()
        {
            // The second Add of A raises nothing because A is still held, and after Remove("A")
            // the same id raises again, giving A, B, A.
            var syncItems = new SyncItems();
            var raised = new List<string>();
            syncItems.NewMailReceived += (sender, item) => raised.Add(item.EntryID);
            syncItems.Add(new SyncItem { EntryID = "A" });
            syncItems.Add(new SyncItem { EntryID = "A" });
            syncItems.Add(new SyncItem { EntryID = "B" });
            syncItems.Remove("A");
            syncItems.Add(new SyncItem { EntryID = "A" });

            Assert.Equal(new[] { "A", "B", "A" }, raised);
        }

        [Fact]
        public void ReadConversationIdsFindsEachDistinctWellFormedId()
        {
            var other = Guid.NewGuid();
            // Repeated ids and a malformed one; the expected result keeps each valid id once, in
            // order of first appearance.
            var body = $"[EVOLVE:{EvolveFixture.SmithConversation}] > [EVOLVE:{other}] > [EVOLVE:{EvolveFixture.SmithConversation}] [EVOLVE:not-a-guid]";

            Assert.Equal(new[] { EvolveFixture.SmithConversation, other }, MailItemUtil.ReadConversationIds(body));
            Assert.Empty(MailItemUtil.ReadConversationIds(null));
            // No properties file was written for the new id, so reading its properties gives null.
            Assert.Null(MailItemUtil.ReadConversationProperties(other));
        }

        [Fact]
        public void GetValidFileNameShortensALongNameKeepingItsExtension()
        {
            // 200 + 9 characters fits within the room, so the name is returned unchanged.
            Assert.Equal("Offer.msg", MailItemUtil.GetValidFileName(200, "Offer.msg"));
            Assert.Equal("Offer for.msg", MailItemUtil.GetValidFileName(246, "Offer for 4 High Street.msg"));
        }

        private static string SequenceFolder(OutlookMailItem mail) => Path.Combine(SmithConversationFolder, MailItemUtil.ToConversationSequenceId((MailItem)ComObject.Wrap(mail)));
    }
}
