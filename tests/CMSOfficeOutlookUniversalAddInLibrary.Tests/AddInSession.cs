using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;
using AddinExpress.MSO;
using CMSOfficeOutlookUniversalAddInLibrary;
using Evolve;
using Microsoft.Office.Interop.Outlook;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CMSOfficeOutlookUniversalAddInLibrary.Tests
{
    /// <summary>One Evolve stand-in for all tests, on its shipped data file, checking mail every 200 ms.</summary>
    public class EvolveFixture : IDisposable
    {
        /// <summary>
        /// Tests embed this id in bodies as [EVOLVE:...] and expect it to resolve to the matter
        /// stamped "SMI001/1".
        /// </summary>
        public static readonly Guid SmithConversation = new Guid("3f2b8c1e-7a4d-4e5f-9b6a-1c2d3e4f5a6b");
        /// <summary>
        /// The same root that MailItemUtil.ConversationsFolder is built on.
        /// </summary>
        public static readonly string AppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jalravel");
        private readonly ServiceHost host;

        public EvolveFixture()
        {
            // Removes state left by earlier runs; folders that do not exist are skipped.
            foreach (var folder in new[] { "Conversations", "EmailQueue" }.Select(f => Path.Combine(AppData, f)).Where(Directory.Exists))
            {
                Directory.Delete(folder, true);
            }

            Evolve = new EvolveService(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "evolve-data.xml"));
            // Set before Start, because Start writes the configuration file that the add-in reads
            // this interval from.
            Evolve.Settings["cms.outlook.autofile.interval"] = "200";
            host = Evolve.Start();
            AddinModule.AddinRegister(typeof(AddinModule));
        }

        public EvolveService Evolve { get; }

        public void SetSetting(string key, string value)
        {
            // Passing null leaves the key absent, so Evolve's GetConfigValue then answers with an
            // empty string.
            Evolve.Settings.Remove(key);
            if (value != null)
            {
                Evolve.Settings[key] = value;
            }

            // The configuration file is rewritten after every change so that it matches Settings.
            Evolve.WriteConfiguration();
        }

        public void Dispose()
        {
            AddinModule.AddinUnregister(typeof(AddinModule));
            host.Close();
        }
    }

    [CollectionDefinition("Evolve")]
    public class EvolveCollection : ICollectionFixture<EvolveFixture>
    {
    }

    /// <summary>A stand-in Outlook with the registered add-in loaded as the host loads it.</summary>
    public sealed class AddInSession : IDisposable
    {
        public AddInSession()
        {
            Outlook = new OutlookApplication("Alex Lawyer", "alex.lawyer@example.com");
            // Single fails unless exactly one registered module is loaded into this Outlook.
            Module = (AddinModule)ADXAddinModule.LoadRegistered(Outlook).Single();
        }

        public OutlookApplication Outlook { get; }
        public AddinModule Module { get; }
        public OutlookFolder Inbox => Outlook.DefaultFolder(OlDefaultFolders.olFolderInbox);
        public OutlookFolder SentItems => Outlook.DefaultFolder(OlDefaultFolders.olFolderSentMail);

        /// <summary>
        /// Reads a non-public instance field of the module by reflection; a wrong name makes
        /// GetField return null and this throws.
        /// </summary>
        public T Field<T>(string name) => (T)typeof(AddinModule).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Module);

        public OutlookMailItem DeliverFromSmith(string subject, string body) => Outlook.Deliver("John Smith", "john.smith@example.com", subject, body, "offer.pdf");

        /// <summary>
        /// Fails the test when Module.Click reports false for that caption on that ribbon.
        /// </summary>
        public void Click(string caption, ADXRibbons ribbon = ADXRibbons.msrOutlookExplorer) => Assert.True(Module.Click(caption, ribbon));

        public void Dispose() => Module.Dispose();

        /// <summary>Runs the message loop until the condition holds or the time is up.</summary>
        public static bool Pump(Func<bool> condition, int milliseconds = 5000)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 10 ms, running pending window messages between checks.
            while (!condition() && watch.ElapsedMilliseconds < milliseconds)
            {
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(10);
            }

            // The condition is checked once more, so one that became true right at the deadline
            // still counts.
            return condition();
        }

        /// <summary>Handles the next modal dialog from inside its modal loop.</summary>
        public static void OnDialog(Action<Form> handle)
        {
            // A Windows Forms timer ticks on the UI thread through the message loop, so it also
            // fires inside the loop that a modal dialog runs. It must therefore be armed before
            // the call that opens the dialog.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                // OpenForms is copied before searching it.
                var form = System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList().FirstOrDefault(f => f.Modal);
                if (form != null)
                {
                    // Stopped before handle runs, so only one dialog is handled and the tick
                    // cannot re-enter while it is being handled.
                    timer.Stop();
                    handle(form);
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Takes the text from a non-public field of the message box form, so this only works where
        /// the form type has a field of that name.
        /// </summary>
        public static string MessageText(Form messageBox) => (string)messageBox.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(messageBox);
    }
}
