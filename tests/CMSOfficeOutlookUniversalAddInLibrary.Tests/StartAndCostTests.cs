/*
 * Covers add-in start-up, unregistration and the Cost command. The start-up theory deletes the
 * sync file, lets a first session store the inbox's sync time, rewrites the stored id, and checks
 * that a second session reads the edited value. The cost tests deliver mail into Outlook, select
 * or open it, wait with Pump, and read the new time entry from the shared fixture. Settings,
 * registration and the bridge address are changed globally, so each is restored in a finally block
 * for the tests that follow.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AddinExpress.MSO;
using CMS.Ui.Office.AddIns;
using CMS.Ui.Office.AddIns.Util;
using Xunit;

namespace CMSOfficeOutlookUniversalAddInLibrary.Tests
{
    [Collection("Evolve")]
    public class StartAndCostTests
    {
        private readonly EvolveFixture fixture;

        public StartAndCostTests(EvolveFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// A null setting is expected to start the mail check timer, the same as "true".
        /// </summary>
        [Theory]
        [InlineData("true", true)]
        [InlineData("false", false)]
        [InlineData(null, true)]
        public void FirstStartStoresTheInboxSyncTimeAndTheNextStartLoadsIt(string autofile, bool mailCheckStarted)
        {
            // Removing the sync file makes the first session behave as a first start.
            File.Delete(new SyncItems().FileName);
            fixture.SetSetting("cms.outlook.autofile.incoming", autofile);
            try
            {
                string inboxId;
                using (var first = new AddInSession())
                {
                    inboxId = first.Inbox.EntryID;
                    Assert.Equal(mailCheckStarted, first.Field<Timer>("mailCheckTimer").Enabled);
                }

                var stored = new SyncItems();
                stored.Load();
                Assert.Equal(inboxId, stored.SyncTimes.Single().AccountID);
                // Replacing the inbox id with "LOADED" shows that the second session reads the
                // file rather than recomputing the id.
                File.WriteAllText(stored.FileName, File.ReadAllText(stored.FileName).Replace(inboxId, "LOADED"));
                using (var next = new AddInSession())
                {
                    Assert.Equal("LOADED", next.Field<SyncItems>("syncItems").SyncTimes.Single().AccountID);
                }
            }
            finally
            {
                File.Delete(new SyncItems().FileName);
                // Restores "true" whatever the theory case set.
                fixture.SetSetting("cms.outlook.autofile.incoming", "true");
            }
        }

        [Fact]
        public void UnregisterRemovesTheAddInAndTakesItsControlsOff()
        {
            using (var session = new AddInSession())
            {
                AddinModule.AddinUnregister(typeof(AddinModule));
                try
                {
                    Assert.Empty(ADXAddinModule.LoadRegistered(session.Outlook));
                    // After unregistering, clicking "File" on the explorer ribbon is expected to
                    // fail.
                    Assert.False(session.Module.Click("File", ADXRibbons.msrOutlookExplorer));
                }
                finally
                {
                    // Re-registering in finally keeps the add-in available to later tests even if
                    // an assertion fails.
                    AddinModule.AddinRegister(typeof(AddinModule));
                }
            }
        }

        [Fact]
        public void CostOnSelectedMailOfKnownConversationRecordsNarrationMatterAndOpenedTime()
        {
            fixture.Evolve.IsConversationFiled(EvolveFixture.SmithConversation);
            using (var session = new AddInSession())
            {
                // The [EVOLVE:…] tag in the body ties the mail to the fixture's Smith
                // conversation, which yields matter 1001.
                var mail = session.DeliverFromSmith("Offer", $"See the offer.\r\n[EVOLVE:{EvolveFixture.SmithConversation}]");
                session.Outlook.Select(mail);
                // A condition that is never true makes Pump simply wait about 1000 ms, so the
                // opened time should fall between 1 and 4 seconds.
                AddInSession.Pump(() => false, 1000);
                var before = fixture.Evolve.TimeEntries.Count;
                session.Click("Cost");

                var entry = fixture.Evolve.TimeEntries.Skip(before).Single();
                Assert.Equal("Reviewing email from John Smith", entry.Narration);
                Assert.Equal(1001, entry.MatterID);
                Assert.InRange(entry.OpenedDuration.Value.TotalSeconds, 1, 4);
            }
        }

        [Fact]
        public void CostInTheMailReadWindowCostsTheOpenMailNotTheSelection()
        {
            using (var session = new AddInSession())
            {
                var opened = session.DeliverFromSmith("Offer", "See the offer.");
                // Jane Doe's mail is selected while Smith's is opened, so a narration naming John
                // Smith shows the read window's mail was costed.
                session.Outlook.Select(session.Outlook.Deliver("Jane Doe", "jane.doe@example.com", "Hello", "Hello."));
                session.Outlook.Open(opened);
                var before = fixture.Evolve.TimeEntries.Count;
                session.Click("Cost", ADXRibbons.msrOutlookMailRead);

                Assert.Equal("Reviewing email from John Smith", fixture.Evolve.TimeEntries.Skip(before).Single().Narration);
            }
        }

        [Fact]
        public void StopwatchOfASelectedMailPausesWhileAnotherIsSelected()
        {
            using (var session = new AddInSession())
            {
                var first = session.DeliverFromSmith("First", "one");
                var second = session.DeliverFromSmith("Second", "two");
                session.Outlook.Select(first);
                // First is selected about 0.6 s, then second for 1.5 s; the expected 0.5–1.4 s for
                // first excludes the time spent on second.
                AddInSession.Pump(() => false, 600);
                session.Outlook.Select(second);
                AddInSession.Pump(() => false, 1500);
                session.Outlook.Select(first);
                var before = fixture.Evolve.TimeEntries.Count;
                session.Click("Cost");

                Assert.InRange(fixture.Evolve.TimeEntries.Skip(before).Single().OpenedDuration.Value.TotalSeconds, 0.5, 1.4);
            }
        }

        [Fact]
        public void CostWhileEvolveIsNotRunningShowsTheMessageAndRecordsNothing()
        {
            var address = OutlookBridgeProxy.Address;
            // The bridge address is pointed at port 8599, where the test expects no Evolve bridge
            // to answer, and restored afterwards.
            OutlookBridgeProxy.Address = "net.tcp://localhost:8599/OfficeOutlookBridge";
            try
            {
                using (var session = new AddInSession())
                {
                    session.Outlook.Select(session.DeliverFromSmith("Offer", "See the offer."));
                    var before = fixture.Evolve.TimeEntries.Count;
                    string message = null;
                    AddInSession.OnDialog(box =>
                    {
                        message = AddInSession.MessageText(box);
                        // Closing the box dismisses it without choosing a button.
                        box.Close();
                    });
                    session.Click("Cost");

                    Assert.Equal("Please ensure that Evolve is running before attempting to cost an email", message);
                    // An unchanged count confirms the failed cost recorded nothing.
                    Assert.Equal(before, fixture.Evolve.TimeEntries.Count);
                }
            }
            finally
            {
                OutlookBridgeProxy.Address = address;
            }
        }
    }
}
