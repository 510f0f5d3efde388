/*
 * Outlook add-in module that queues incoming inbox mail, files sent and received mail into
 * conversation sequences through MailItemUtil and the bridge proxy, writes a filed-reference user
 * property onto mail items, and posts time entries. Two Windows Forms timers drive background
 * work. mailCheckTimer posts a window message whose handler scans the inbox from the stored sync
 * time into syncItems. emailQueueTimer drains XML request files from a queue folder and stamps the
 * matching mail. Ribbon and command-bar buttons route into OnFileEmail and OnCost, which wrap the
 * open or selected mail as FileMailItem objects. Stopwatch dictionaries, keyed by EntryID or
 * Inspector and fed by selection and inspector events, supply the durations used for costing.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text;

namespace CMSOfficeOutlookUniversalAddInLibrary
{
    [Guid("E8F0074D-2933-46C6-B30D-5A1F6BE0EF5E")]
    [ProgId("CMSOfficeOutlookUniversalAddInLibrary.AddinModule")]
    public partial class AddinModule : AddinExpress.MSO.ADXAddinModule
    {
        /// <summary>
        /// Message identifier that OnMailCheckTimerTick passes to SendMessage;
        /// AddinModule_OnSendMessage reacts only to this value, so both sides must keep using the
        /// same constant.
        /// </summary>
        private const int CheckMailMessage = 16385;

        /// <summary>
        /// Persistent list of pending incoming mail plus per-account sync times. NewMailEx and
        /// ScanFolder add to it, OnSyncItemsNewMailReceived removes handled entries, and
        /// CheckDefaultFolder advances the stored sync time after a scan.
        /// </summary>
        CMS.Ui.Office.AddIns.Util.SyncItems syncItems = new CMS.Ui.Office.AddIns.Util.SyncItems();
        /// <summary>
        /// Created in AddinModule_AddinInitialize once OutlookApp is available and passed to
        /// OfficeUtil.File; it stays null before that event.
        /// </summary>
        OutlookItemFinder finder = null;

        private AddinExpress.MSO.ADXOlExplorerCommandBar oldCommandBar;
        private AddinExpress.MSO.ADXRibbonTab evolveRibbonTab;
        private AddinExpress.MSO.ADXRibbonGroup evolveRibbonGroup;
        private AddinExpress.MSO.ADXRibbonButton fileButton;
        private System.Windows.Forms.ImageList imageList32x32;
        private AddinExpress.MSO.ADXRibbonTab composeRibbonTab;
        private AddinExpress.MSO.ADXRibbonGroup composeGroup;
        private AddinExpress.MSO.ADXRibbonButton sendAndFileButton;
        private AddinExpress.MSO.ADXRibbonCheckBox sendAndFileCheckBox;
        private AddinExpress.MSO.ADXCommandBarButton oldFileButton;
        private System.Windows.Forms.ImageList imageList16x16;
        private AddinExpress.MSO.ADXRibbonComboBox sendAndFileComboBox;
        private AddinExpress.MSO.ADXRibbonItem yesItem;
        private AddinExpress.MSO.ADXRibbonItem noItem;
        /// <summary>
        /// Interval is 15000 ms as set in InitializeComponent, and CheckForTimerStart may lower it.
        /// Each tick triggers one inbox scan via the posted message, and the handler stops the
        /// timer until CheckForTimerStart runs again.
        /// </summary>
        private System.Windows.Forms.Timer mailCheckTimer;
        private AddinExpress.MSO.ADXOutlookAppEvents adxOutlookEvents;
        private AddinExpress.MSO.ADXRibbonTab evolveMailReadTab;
        private AddinExpress.MSO.ADXRibbonGroup evolveMailReadGroup;
        private AddinExpress.MSO.ADXRibbonButton evolveMailReadFileButton;
        /// <summary>
        /// Enabled from construction with a 30000 ms interval. OnEmailQueueTimerElapsed stops it
        /// for the duration of a pass and restarts it in finally, so passes never overlap.
        /// </summary>
        private System.Windows.Forms.Timer emailQueueTimer;
        private AddinExpress.MSO.ADXRibbonButton costButton;
        private AddinExpress.MSO.ADXRibbonCheckBox costOnSendCheckBox;
        private AddinExpress.MSO.ADXRibbonComboBox costOnSendComboBox;
        private AddinExpress.MSO.ADXRibbonItem adxRibbonItem1;
        private AddinExpress.MSO.ADXRibbonItem cYesRibbonItem;
        private AddinExpress.MSO.ADXRibbonItem cNoRibbonItem;
        private AddinExpress.MSO.ADXRibbonButton rCostRibbonButton;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Builds the designer components first, so adxOutlookEvents and the timers exist before
        /// handlers are attached. Both stopwatch dictionaries are created before any selection or
        /// inspector event can reach the stopwatch methods.
        /// </summary>
        public AddinModule() : base()
        {
            // Visual styles are turned on before InitializeComponent creates controls, so dialogs
            // this add-in shows use themed rendering.
            System.Windows.Forms.Application.EnableVisualStyles();

            InitializeComponent();

            emailOpenedTimes = new Dictionary<string, Stopwatch>();
            inspectorOpenedTimes = new Dictionary<Microsoft.Office.Interop.Outlook.Inspector, Stopwatch>();

            // Handle the AddinInitialize event to get a reference to the host application
            base.AddinInitialize += new AddinExpress.MSO.ADXEvents_EventHandler(AddinModule_AddinInitialize);
            // Enables the Outlook application event source and subscribes to NewMailEx, SyncEnd
            // and the module's own SendMessage channel; InitializeComponent has already wired the
            // inspector and selection events on the same object.
            adxOutlookEvents.Enabled = true;
            this.adxOutlookEvents.HandleEvents = new AddinExpress.MSO.ADXOutlookAppEvents.HandledOutlookEvents(true, true);
            adxOutlookEvents.NewMailEx += new AddinExpress.MSO.ADXOlNewMailEx_EventHandler(AdxOutlookEvents_NewMailEx);
            base.OnSendMessage += new AddinExpress.MSO.ADXSendMessage_EventHandler(AddinModule_OnSendMessage);
            adxOutlookEvents.SyncEnd += new AddinExpress.MSO.ADXOlSyncObjectEnd_EventHandler(AdxOutlookEvents_SyncEnd);
        }

        #region Outlook Autofile import

        /// <summary>
        /// Re-read on every access, so it reflects the current session's default inbox. NewMailEx
        /// compares item parents against it, and CheckDefaultFolder resolves it back to a folder.
        /// </summary>
        string AutofileInboxId => OutlookApp.Session.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderInbox).EntryID;
        /// <summary>
        /// Outlook passes the new items' EntryIDs joined by commas, and each is resolved
        /// separately, so one unreadable ID is logged and skipped without losing the rest. Only
        /// mail whose parent folder is the default inbox is queued in syncItems, with the list
        /// saved after every addition. Example: "A,B" with A failing GetItemFromID logs A's error
        /// and still records B.
        /// </summary>
        private void AdxOutlookEvents_NewMailEx(object sender, string entryIDCollection)
        {
            object item = null;
            var inbox = AutofileInboxId;
            var ids = entryIDCollection.Split(',');
            for (int i = 0; i < ids.Length; i++)
            {
                try
                {
                    item = OutlookApp.Session.GetItemFromID(ids[i], Type.Missing);
                }
                catch (Exception ex)
                {
                    CMSOfficeBridgeLibrary.AddInLogger.Logger.Error(ex);
                    continue;
                }

                if (item != null)
                {
                    try
                    {
                        // The parent check requires the item to sit directly in the default inbox;
                        // mail placed in subfolders or other stores is not recorded here.
                        if (item is Microsoft.Office.Interop.Outlook.MailItem && (item as Microsoft.Office.Interop.Outlook.MailItem).Parent is Microsoft.Office.Interop.Outlook.MAPIFolder && ((item as Microsoft.Office.Interop.Outlook.MailItem).Parent as Microsoft.Office.Interop.Outlook.MAPIFolder).EntryID == inbox)
                        {
                            var itemMail = (Microsoft.Office.Interop.Outlook.MailItem)item;
                            var syncItem = new CMS.Ui.Office.AddIns.Util.SyncItem();
                            syncItem.EntryID = itemMail.EntryID;
                            syncItem.SenderSubject = itemMail.Subject;
                            syncItem.ReceivedTime = itemMail.ReceivedTime;
                            // GetItemAccountID walks up the Parent chain to the store's top
                            // folder, so the account key is that folder's EntryID rather than the
                            // inbox's.
                            syncItem.AccountID = GetItemAccountID(item);
                            syncItems.Add(syncItem);
                            syncItems.Save();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Records the item the same way when the inbox test itself throws, then
                        // logs the error.
                        var itemMail = (Microsoft.Office.Interop.Outlook.MailItem)item;
                        var syncItem = new CMS.Ui.Office.AddIns.Util.SyncItem();
                        syncItem.EntryID = itemMail.EntryID;
                        syncItem.SenderSubject = itemMail.Subject;
                        syncItem.ReceivedTime = itemMail.ReceivedTime;
                        syncItem.AccountID = GetItemAccountID(item);
                        syncItems.Add(syncItem);
                        syncItems.Save();
                        CMSOfficeBridgeLibrary.AddInLogger.Logger.Error(ex);
                    }
                    finally
                    {
                        // Releases the COM reference for every resolved item, whether it was
                        // queued or not.
                        Marshal.ReleaseComObject(item);
                    }
                }
            }

        }
        #endregion

        #region Email Queue

        /// <summary>
        /// Reads a queue file, whose root element holds property elements with key and value
        /// attributes, into a case-insensitive map; a later duplicate key overwrites an earlier
        /// one. Any load or attribute error yields an empty map, which the caller treats as a
        /// missing Subject and deletes. Example: &lt;property key="subject" value="Hi"/&gt;
        /// satisfies a lookup of "Subject".
        /// </summary>
        Dictionary<string, String> ExtractProperties(string file)
        {
            try
            {
                var resultDictionary = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
                var doc = new XmlDocument();
                doc.Load(file);
                foreach (XmlNode node in doc.DocumentElement)
                {
                    if (node.Name == "property")
                    {
                        resultDictionary[node.Attributes["key"].Value] = node.Attributes["value"].Value;
                    }
                }

                return resultDictionary;
            }
            catch (Exception ex)
            {
                CMSOfficeBridgeLibrary.AddInLogger.Logger.Error(ex);
                return new Dictionary<string, String>();
            }
        }

        /// <summary>
        /// Appends a FiledDate property holding the current time as DateTime ticks and saves the
        /// file in place. The queue pass calls it only on the first failed search, and later passes
        /// read it back to measure how long the search has been failing.
        /// </summary>
        void WriteFiledDateProperty(string file, DateTime filedDate)
        {
            try
            {
                var doc = new XmlDocument();
                doc.Load(file);
                var parent = doc.DocumentElement;
                var property = doc.CreateNode(XmlNodeType.Element, "property", null);
                var keyAttr = doc.CreateAttribute("key");
                keyAttr.Value = "FiledDate";
                property.Attributes.Append(keyAttr);
                var value = doc.CreateAttribute("value");
                value.Value = DateTime.Now.Ticks.ToString();
                property.Attributes.Append(value);
                parent.AppendChild(property);
                doc.Save(file);
            }
            catch (Exception ex)
            {
                CMSOfficeBridgeLibrary.AddInLogger.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Deletion failures are logged and swallowed, so a locked file stays in the queue and is
        /// seen again on the next pass.
        /// </summary>
        void TryDelete(string file)
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception ex)
            {
                CMSOfficeBridgeLibrary.AddInLogger.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Probes the file by resetting its attributes to Normal, which also clears read-only. A
        /// failure, such as a sharing or permission error, makes the pass skip the file without
        /// deleting it.
        /// </summary>
        bool CanAccess(string filename)
        {
            try
            {
                File.SetAttributes(filename, FileAttributes.Normal);
                return true;
            }
            catch (Exception ex)
            {
                CMSOfficeBridgeLibrary.AddInLogger.Logger.Error(ex);
                return false;
            }

        }

        /// <summary>
        /// Processes each request file in the queue folder. It validates the required keys, finds
        /// the matching mail by sent time and subject, and writes the reference onto it through
        /// SetMailFiledProperty. A file is deleted when it lacks a required key, when the reference
        /// is written, or when searches have failed for over an hour; otherwise it stays for the
        /// next tick. Per-file exceptions, such as an unparsable SentDate, are logged and leave the
        /// file in place.
        /// </summary>
        private void OnEmailQueueTimerElapsed(object sender, System.EventArgs e)
        {
            try
            {
                // Stopping first keeps a slow pass from being re-entered by the next tick; finally
                // restarts the timer even after the early return below.
                emailQueueTimer.Stop();
                var queueFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jalravel", "EmailQueue");
                // A missing queue folder ends the pass quietly; nothing here creates it.
                if (!Directory.Exists(queueFolder))
                {
                    return;
                }

                // The file list is read once per pass, so files added during the pass wait for the
                // next tick.
                foreach (var file in Directory.GetFiles(queueFolder))
                {
                    try
                    {
                        if (!CanAccess(file))
                        {
                            continue;
                        }

                        var dictionary = ExtractProperties(file);
                        // Subject, Reference and SentDate are mandatory. A file missing any of
                        // them can never be matched, so it is deleted rather than retried.
                        if (!dictionary.ContainsKey("Subject"))
                        {
                            CMSOfficeBridgeLibrary.AddInLogger.Logger.ErrorFormat("Auto update Filed column: {0} missing required properties Subject - deleting", file);
                            TryDelete(file);
                            continue;
                        }

                        if (!dictionary.ContainsKey("Reference"))
                        {
                            CMSOfficeBridgeLibrary.AddInLogger.Logger.ErrorFormat("Auto update Filed column: {0} missing required properties Reference - deleting", file);
                            TryDelete(file);
                            continue;
                        }

                        if (!dictionary.ContainsKey("SentDate"))
                        {
                            CMSOfficeBridgeLibrary.AddInLogger.Logger.ErrorFormat("Auto update Filed column: {0} missing required properties SentDate - deleting", file);
                            TryDelete(file);
                            continue;
                        }

                        var subject = dictionary["Subject"];
                        var reference = dictionary["Reference"];
                        // SentDate and FiledDate are DateTime tick counts stored as text.
                        // long.Parse throws on anything else, and the per-file catch logs that
                        // while keeping the file.
                        var sentDate = new DateTime(long.Parse(dictionary["SentDate"]));
                        DateTime? filedDate = null;
                        if (dictionary.ContainsKey("FiledDate"))
                        {
                            filedDate = new DateTime(long.Parse(dictionary["FiledDate"]));
                        }

                        Microsoft.Office.Interop.Outlook.MailItem item = null;
                        // The search order is Inbox, Sent Items, then OutlookUtil.folder. That
                        // last entry is used only when it is a MAPIFolder; a null value matches
                        // neither branch and is skipped. The loop stops at the first folder that
                        // produced a match.
                        var mapiFolders = new object[] { Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderInbox, Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderSentMail, CMS.Ui.Office.AddIns.OutlookUtil.folder };
                        foreach (var mapiFolder in mapiFolders)
                        {
                            if (item != null)
                            {
                                break;
                            }

                            Microsoft.Office.Interop.Outlook.MAPIFolder folder = null;
                            if (mapiFolder is Microsoft.Office.Interop.Outlook.OlDefaultFolders)
                            {
                                folder = OutlookApp.ActiveExplorer().Session.GetDefaultFolder((Microsoft.Office.Interop.Outlook.OlDefaultFolders)mapiFolder);
                            }
                            else if (mapiFolder is Microsoft.Office.Interop.Outlook.MAPIFolder)
                            {
                                folder = (Microsoft.Office.Interop.Outlook.MAPIFolder)mapiFolder;
                            }

                            if (folder != null)
                            {
                                // Matches SentOn within a window from the sent minute to one
                                // minute later, at minute precision, plus an exact subject.
                                // Example: a SentDate at 14:05:37 gives bounds formatted with
                                // 14:05 and 14:06. Both quote characters are doubled because the
                                // subject sits inside a quoted filter literal.
                                var filter = $"[SentOn] >= '{sentDate:dd-MM-yyyy HH:mm}' And [SentOn] <= '{sentDate.AddMinutes(1):dd-MM-yyyy HH:mm}' And [Subject]='{subject.Replace("\"", "\"\"").Replace("'", "''")}'";

                                var items = folder.Items;
                                var mailItem = items.Find(filter);
                                // Walking Find/FindNext leaves item set to the last match, so when
                                // several mails share the subject and minute, the final one found
                                // wins; a non-mail last match sets item to null.
                                while (mailItem != null)
                                {
                                    item = mailItem as Microsoft.Office.Interop.Outlook.MailItem;
                                    mailItem = items.FindNext();
                                }
                            }
                        }

                        // On no match, the first miss stamps FiledDate, and a later miss deletes
                        // the file once more than an hour has passed since that stamp. Example:
                        // the first miss at time T writes FiledDate, a pass at T+45 minutes keeps
                        // the file, and a pass at T+61 minutes deletes it.
                        if (item == null)
                        {
                            if (!filedDate.HasValue)
                            {
                                WriteFiledDateProperty(file, DateTime.Now);
                            }

                            CMSOfficeBridgeLibrary.AddInLogger.Logger.WarnFormat("EmailQueue: No email found for subject '{0}' and date {1}", subject, sentDate);
                            if (filedDate.HasValue)
                            {
                                if ((DateTime.Now - filedDate.Value).TotalHours > 1)
                                {
                                    TryDelete(file);
                                    CMSOfficeBridgeLibrary.AddInLogger.Logger.InfoFormat("EmailQueue: deleting file {0} as it has exceeded the search time of 1 hour", file);
                                }
                            }

                            continue;
                        }
                        else
                        {
                            // The EntryID is copied before the COM object is released, and
                            // SetMailFiledProperty reopens the item by ID. The file is deleted
                            // only when that write reports success, so a failed write is retried
                            // on the next tick.
                            var entryId = item.EntryID;
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
                            if (SetMailFiledProperty(entryId, reference))
                            {
                                TryDelete(file);
                                CMSOfficeBridgeLibrary.AddInLogger.Logger.InfoFormat("EmailQueue: Set reference {0} for subject '{1}' and date {2}", reference, subject, sentDate);
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        CMSOfficeBridgeLibrary.AddInLogger.Logger.Error(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                CMSOfficeBridgeLibrary.AddInLogger.Logger.Error(ex);
            }
            finally
            {
                emailQueueTimer.Start();
            }
        }

        /// <summary>
        /// Restarts the inbox check timer after each Outlook send/receive sync; besides startup,
        /// this is the only path that starts it.
        /// </summary>
        private void AdxOutlookEvents_SyncEnd(object sender, object syncObject)
        {
            CheckForTimerStart();
        }
        #endregion

        /// <summary>
        /// Runs the inbox scan on the add-in's own message loop. The tick handler posts
        /// CheckMailMessage, and this handler stops the timer before scanning so another tick
        /// cannot queue a second scan. Other message IDs are ignored.
        /// </summary>
        private void AddinModule_OnSendMessage(object sender, AddinExpress.MSO.ADXSendMessageEventArgs e)
        {
            if (CheckMailMessage == e.Message)
            {
                mailCheckTimer.Stop();
                CheckDefaultFolder();
            }
        }

        /// <summary>
        /// OutlookApp is first usable here, so the finder is built here rather than in the
        /// constructor.
        /// </summary>
        private void AddinModule_AddinInitialize(object sender, System.EventArgs e)
        {
            finder = new OutlookItemFinder(OutlookApp);
        }

        /// <summary>
        /// Creates the component container on first request, so designer components always have an
        /// owner.
        /// </summary>
        public override System.ComponentModel.IContainer GetContainer()
        {
            if (components == null)
                components = new System.ComponentModel.Container();
            return components;
        }
        #region Add-in Express automatic code

        // Required by Add-in Express - do not modify
        // the methods within this region

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AddinModule));
            this.oldCommandBar = new AddinExpress.MSO.ADXOlExplorerCommandBar(this.components);
            this.oldFileButton = new AddinExpress.MSO.ADXCommandBarButton(this.components);
            this.imageList16x16 = new System.Windows.Forms.ImageList(this.components);
            this.imageList32x32 = new System.Windows.Forms.ImageList(this.components);
            this.evolveRibbonTab = new AddinExpress.MSO.ADXRibbonTab(this.components);
            this.evolveRibbonGroup = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.fileButton = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.costButton = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.composeRibbonTab = new AddinExpress.MSO.ADXRibbonTab(this.components);
            this.composeGroup = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.sendAndFileButton = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.sendAndFileCheckBox = new AddinExpress.MSO.ADXRibbonCheckBox(this.components);
            this.sendAndFileComboBox = new AddinExpress.MSO.ADXRibbonComboBox(this.components);
            this.yesItem = new AddinExpress.MSO.ADXRibbonItem(this.components);
            this.noItem = new AddinExpress.MSO.ADXRibbonItem(this.components);
            this.costOnSendCheckBox = new AddinExpress.MSO.ADXRibbonCheckBox(this.components);
            this.costOnSendComboBox = new AddinExpress.MSO.ADXRibbonComboBox(this.components);
            this.cYesRibbonItem = new AddinExpress.MSO.ADXRibbonItem(this.components);
            this.cNoRibbonItem = new AddinExpress.MSO.ADXRibbonItem(this.components);
            this.mailCheckTimer = new System.Windows.Forms.Timer(this.components);
            this.adxOutlookEvents = new AddinExpress.MSO.ADXOutlookAppEvents(this.components);
            this.evolveMailReadTab = new AddinExpress.MSO.ADXRibbonTab(this.components);
            this.evolveMailReadGroup = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.evolveMailReadFileButton = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.rCostRibbonButton = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.emailQueueTimer = new System.Windows.Forms.Timer(this.components);
            this.adxRibbonItem1 = new AddinExpress.MSO.ADXRibbonItem(this.components);

            resources.ApplyResources(this.oldCommandBar, "oldCommandBar");
            this.oldCommandBar.CommandBarTag = "85fbf916-5fc1-47d9-81c3-1e750e54bd1c";
            this.oldCommandBar.Controls.Add(this.oldFileButton);
            this.oldCommandBar.Temporary = true;
            this.oldCommandBar.UpdateCounter = 7;

            resources.ApplyResources(this.oldFileButton, "oldFileButton");
            this.oldFileButton.ControlTag = "4fb780ba-286f-45a1-af77-b9038733cf55";
            this.oldFileButton.Image = 1;
            this.oldFileButton.ImageList = this.imageList16x16;
            this.oldFileButton.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.oldFileButton.Style = AddinExpress.MSO.ADXMsoButtonStyle.adxMsoButtonIconAndCaptionBelow;
            this.oldFileButton.Temporary = true;
            this.oldFileButton.UpdateCounter = 14;
            this.oldFileButton.Click += new AddinExpress.MSO.ADXClick_EventHandler(this.OnOldFileClicked);

            this.imageList16x16.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList16x16.ImageStream")));
            this.imageList16x16.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList16x16.Images.SetKeyName(0, "CheckinCheckout.png");
            this.imageList16x16.Images.SetKeyName(1, "FileAs.png");
            this.imageList16x16.Images.SetKeyName(2, "InsertFromLibrary.png");
            this.imageList16x16.Images.SetKeyName(3, "document_time.png");

            this.imageList32x32.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList32x32.ImageStream")));
            this.imageList32x32.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList32x32.Images.SetKeyName(0, "CheckinCheckout.png");
            this.imageList32x32.Images.SetKeyName(1, "FileAs.png");
            this.imageList32x32.Images.SetKeyName(2, "InsertFromLibrary.png");
            this.imageList32x32.Images.SetKeyName(3, "document_time.png");

            resources.ApplyResources(this.evolveRibbonTab, "evolveRibbonTab");
            this.evolveRibbonTab.Controls.Add(this.evolveRibbonGroup);
            this.evolveRibbonTab.Id = "adxRibbonTab_9c49eed967814900a2b2375037b37c2e";
            this.evolveRibbonTab.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;

            resources.ApplyResources(this.evolveRibbonGroup, "evolveRibbonGroup");
            this.evolveRibbonGroup.Controls.Add(this.fileButton);
            this.evolveRibbonGroup.Controls.Add(this.costButton);
            this.evolveRibbonGroup.Id = "adxRibbonGroup_a2ecaff708f0466fa6d83fd8f585381f";
            this.evolveRibbonGroup.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.evolveRibbonGroup.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;

            resources.ApplyResources(this.fileButton, "fileButton");
            this.fileButton.Id = "adxRibbonButton_7fdf1afcae3f41c5add729484cbad721";
            this.fileButton.Image = 1;
            this.fileButton.ImageList = this.imageList32x32;
            this.fileButton.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.fileButton.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.fileButton.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.fileButton.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.OnFileEmail);

            resources.ApplyResources(this.costButton, "costButton");
            this.costButton.Id = "adxRibbonButton_dae62a47f35344b1afc059c1c3686813";
            this.costButton.Image = 3;
            this.costButton.ImageList = this.imageList32x32;
            this.costButton.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.costButton.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.costButton.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.costButton.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.OnCost);

            resources.ApplyResources(this.composeRibbonTab, "composeRibbonTab");
            this.composeRibbonTab.Controls.Add(this.composeGroup);
            this.composeRibbonTab.Id = "TabNewMailMessage";
            this.composeRibbonTab.IdMso = "TabNewMailMessage";
            this.composeRibbonTab.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose;

            resources.ApplyResources(this.composeGroup, "composeGroup");
            this.composeGroup.Controls.Add(this.sendAndFileButton);
            this.composeGroup.Controls.Add(this.sendAndFileCheckBox);
            this.composeGroup.Controls.Add(this.sendAndFileComboBox);
            this.composeGroup.Controls.Add(this.costOnSendCheckBox);
            this.composeGroup.Controls.Add(this.costOnSendComboBox);
            this.composeGroup.Id = "adxRibbonGroup_186345ff578f4462b70219e4ac70caf9";
            this.composeGroup.Image = 3;
            this.composeGroup.ImageList = this.imageList16x16;
            this.composeGroup.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.composeGroup.InsertBeforeIdMso = "GroupClipboard";
            this.composeGroup.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose;

            resources.ApplyResources(this.sendAndFileButton, "sendAndFileButton");
            this.sendAndFileButton.Id = "adxRibbonButton_abe0b9849ab2412d908bdc779a6b7106";
            this.sendAndFileButton.Image = 1;
            this.sendAndFileButton.ImageList = this.imageList32x32;
            this.sendAndFileButton.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.sendAndFileButton.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose;
            this.sendAndFileButton.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.sendAndFileButton.ToggleButton = true;
            this.sendAndFileButton.Visible = false;
            this.sendAndFileButton.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.OnSendAndFileClicked);

            resources.ApplyResources(this.sendAndFileCheckBox, "sendAndFileCheckBox");
            this.sendAndFileCheckBox.Id = "adxRibbonCheckBox_324c01aba9b04748b5f02e9b2a54804a";
            this.sendAndFileCheckBox.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose;
            this.sendAndFileCheckBox.Visible = false;

            resources.ApplyResources(this.sendAndFileComboBox, "sendAndFileComboBox");
            this.sendAndFileComboBox.Id = "adxRibbonComboBox_04d9e74b341e404db05a464cddc74825";
            this.sendAndFileComboBox.Image = 1;
            this.sendAndFileComboBox.ImageList = this.imageList16x16;
            this.sendAndFileComboBox.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.sendAndFileComboBox.Items.Add(this.yesItem);
            this.sendAndFileComboBox.Items.Add(this.noItem);
            this.sendAndFileComboBox.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose;

            resources.ApplyResources(this.yesItem, "yesItem");
            this.yesItem.Id = "adxRibbonItem_392e85f3f76544b280edf33ab275ace6";
            this.yesItem.ImageTransparentColor = System.Drawing.Color.Transparent;

            resources.ApplyResources(this.noItem, "noItem");
            this.noItem.Id = "adxRibbonItem_4e03d39d580b4cd798b71a3194049647";
            this.noItem.ImageTransparentColor = System.Drawing.Color.Transparent;

            resources.ApplyResources(this.costOnSendCheckBox, "costOnSendCheckBox");
            this.costOnSendCheckBox.Id = "adxRibbonCheckBox_8aa9fce3a9f9448f9fc781e101d35b02";
            this.costOnSendCheckBox.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose;
            this.costOnSendCheckBox.Visible = false;

            resources.ApplyResources(this.costOnSendComboBox, "costOnSendComboBox");
            this.costOnSendComboBox.Id = "adxRibbonComboBox_8d91a5e59c9b4349af251b2dcaf9efbc";
            this.costOnSendComboBox.Image = 3;
            this.costOnSendComboBox.ImageList = this.imageList32x32;
            this.costOnSendComboBox.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.costOnSendComboBox.Items.Add(this.cYesRibbonItem);
            this.costOnSendComboBox.Items.Add(this.cNoRibbonItem);
            this.costOnSendComboBox.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose;

            resources.ApplyResources(this.cYesRibbonItem, "cYesRibbonItem");
            this.cYesRibbonItem.Id = "adxRibbonItem_43db48378d3f43c989491e2e22446b0b";
            this.cYesRibbonItem.ImageTransparentColor = System.Drawing.Color.Transparent;

            resources.ApplyResources(this.cNoRibbonItem, "cNoRibbonItem");
            this.cNoRibbonItem.Id = "adxRibbonItem_b7bbf54159f749a88f1b63ba45894203";
            this.cNoRibbonItem.ImageTransparentColor = System.Drawing.Color.Transparent;

            this.mailCheckTimer.Interval = 15000;
            this.mailCheckTimer.Tick += new System.EventHandler(this.OnMailCheckTimerTick);

            this.adxOutlookEvents.HandleEvents = new AddinExpress.MSO.ADXOutlookAppEvents.HandledOutlookEvents(true, true);
            this.adxOutlookEvents.InspectorActivate += new AddinExpress.MSO.ADXOlInspector_EventHandler(this.adxOutlookEvents_InspectorActivate);
            this.adxOutlookEvents.InspectorDeactivate += new AddinExpress.MSO.ADXOlInspector_EventHandler(this.adxOutlookEvents_InspectorDeactivate);
            this.adxOutlookEvents.InspectorClose += new AddinExpress.MSO.ADXOlInspector_EventHandler(this.adxOutlookEvents_InspectorClose);
            this.adxOutlookEvents.ExplorerSelectionChange += new AddinExpress.MSO.ADXOlExplorer_EventHandler(this.OnExplorerSelectionChange);

            resources.ApplyResources(this.evolveMailReadTab, "evolveMailReadTab");
            this.evolveMailReadTab.Controls.Add(this.evolveMailReadGroup);
            this.evolveMailReadTab.Id = "adxRibbonTab1_9c49eed967814900a2b2375037b37c2e";
            this.evolveMailReadTab.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead;

            resources.ApplyResources(this.evolveMailReadGroup, "evolveMailReadGroup");
            this.evolveMailReadGroup.Controls.Add(this.evolveMailReadFileButton);
            this.evolveMailReadGroup.Controls.Add(this.rCostRibbonButton);
            this.evolveMailReadGroup.Id = "adxRibbonGroup1_a2ecaff708f0466fa6d83fd8f585381f";
            this.evolveMailReadGroup.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.evolveMailReadGroup.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead;

            resources.ApplyResources(this.evolveMailReadFileButton, "evolveMailReadFileButton");
            this.evolveMailReadFileButton.Id = "adxRibbonButton_7fdf1afcae3f41c5add729484cbad722";
            this.evolveMailReadFileButton.Image = 1;
            this.evolveMailReadFileButton.ImageList = this.imageList32x32;
            this.evolveMailReadFileButton.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.evolveMailReadFileButton.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead;
            this.evolveMailReadFileButton.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.evolveMailReadFileButton.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.OnFileMailReadEmail);

            resources.ApplyResources(this.rCostRibbonButton, "rCostRibbonButton");
            this.rCostRibbonButton.Id = "adxRibbonButton_7db93212427449c38a1d4bf425389a6c";
            this.rCostRibbonButton.Image = 3;
            this.rCostRibbonButton.ImageList = this.imageList32x32;
            this.rCostRibbonButton.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.rCostRibbonButton.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead;
            this.rCostRibbonButton.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.rCostRibbonButton.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.OnCostMailReadEmail);

            this.emailQueueTimer.Enabled = true;
            this.emailQueueTimer.Interval = 30000;
            this.emailQueueTimer.Tick += new System.EventHandler(this.OnEmailQueueTimerElapsed);

            resources.ApplyResources(this.adxRibbonItem1, "adxRibbonItem1");
            this.adxRibbonItem1.Id = "adxRibbonItem_95ba1ba19a8c49b18f40e326d2ea36bc";
            this.adxRibbonItem1.ImageTransparentColor = System.Drawing.Color.Transparent;

            resources.ApplyResources(this, "$this");
            this.RegisterForAllUsers = true;
            this.SupportedApps = AddinExpress.MSO.ADXOfficeHostApp.ohaOutlook;
            this.AddinStartupComplete += new AddinExpress.MSO.ADXEvents_EventHandler(this.OnAddInStartupComplete);
            this.OnRibbonLoaded += new AddinExpress.MSO.ADXRibbonLoaded_EventHandler(this.OnStartupRibbonComplete);
        }

        /// <summary>
        /// COM registration hook that hands registration of this type to Add-in Express.
        /// </summary>
        [System.Runtime.InteropServices.ComRegisterFunction()]
        public static void AddinRegister(System.Type t)
        {
            AddinExpress.MSO.ADXAddinModule.ADXRegister(t);
        }

        /// <summary>
        /// COM unregistration hook that hands removal of this type to Add-in Express.
        /// </summary>
        [System.Runtime.InteropServices.ComUnregisterFunction()]
        public static void AddinUnregister(System.Type t)
        {
            AddinExpress.MSO.ADXAddinModule.ADXUnregister(t);
        }

        /// <summary>
        /// Overrides only to call the base implementation; no extra controls are removed.
        /// </summary>
        public override void UninstallControls()
        {
            base.UninstallControls();
        }
        #endregion			
        /// <summary>
        /// Returns the running module cast to this type, or null when the current instance is
        /// another module type.
        /// </summary>
        public static AddinModule CurrentInstance
        {
            get
            {
                return AddinExpress.MSO.ADXAddinModule.CurrentInstance as
                    AddinModule;
            }
        }

        /// <summary>
        /// Null whenever the host is not Outlook; OnFileEmail and OnCost check this before doing
        /// anything.
        /// </summary>
        public Microsoft.Office.Interop.Outlook._Application OutlookApp
        {
            get
            {
                return HostApplication as Microsoft.Office.Interop.Outlook._Application;
            }
        }

        /// <summary>
        /// Reads an appSettings value from a fixed .config file under the roaming application-data
        /// folder, not from the add-in's own configuration. A missing key, a missing file or any
        /// read error yields an empty string, so callers' TryParse calls fail.
        /// </summary>
        string GetConfigValue(string key)
        {
            try
            {

                var configFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Documatics\Office Evolve\Client\OfficeEvolveDesktop.exe.config";
                var exeMap = new System.Configuration.ExeConfigurationFileMap { ExeConfigFilename = configFilePath };
                var configuration = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(exeMap, System.Configuration.ConfigurationUserLevel.None);
                var setting = configuration.AppSettings.Settings[key];
                return setting != null ? setting.Value : string.Empty;
            }
            catch (Exception ex)
            {
                CMSOfficeBridgeLibrary.AddInLogger.Logger.Error(ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Uses a config lookup through the proxy as a liveness probe. Any exception from the call
        /// means the bridge cannot be reached, and the returned value is ignored.
        /// </summary>
        bool IsEvolveRunning(CMS.Ui.Office.AddIns.OutlookBridgeProxy proxy)
        {
            try
            {
                proxy.GetConfigValue("cms.outlook.use.file.once.sent");
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Decides, before an outgoing mail is sent, whether to file it into a conversation,
        /// whether to post a time entry, and which folder keeps the sent copy. The bridge must
        /// respond first; otherwise the mail is left untouched. Cancel is set to true only when
        /// filing fails and the user declines to send unfiled. Any exception is logged and shown,
        /// and Cancel keeps its value.
        /// </summary>
        void OnBeforeItemSend(object Item, ref bool Cancel)
        {
            var proxy = new CMS.Ui.Office.AddIns.OutlookBridgeProxy();
            if (!IsEvolveRunning(proxy))
            {
                return;
            }

            var selectedItem = Item as Microsoft.Office.Interop.Outlook.MailItem;
            if (selectedItem == null)
            {
                return;
            }

            var subject = selectedItem.Subject;
            var body = selectedItem.Body;
            // A draft that was never saved has no EntryID; saving gives it one, so
            // SetSendEmailFolder can reopen it by ID later.
            if (string.IsNullOrEmpty(selectedItem.EntryID))
            {
                selectedItem.Save();
            }

            // The wrapper and the modification time are taken before the COM object is released,
            // because later steps use only these values and the wrapper's MailItemEntryId.
            var fileMailItem = new CMS.Ui.Office.AddIns.FileMailItem(selectedItem);
            var lastModificationTime = selectedItem.LastModificationTime;
            Marshal.ReleaseComObject(selectedItem);

            try
            {
                var conversationId = Guid.Empty;
                var conversationPropertyReferences = new Dictionary<string, string>();
                // Forwarded mail, whose subject starts with "FW: ", and blank subjects are treated
                // as new conversations. Otherwise the first conversation ID in the body that has
                // stored properties is used. Example: a body carrying IDs A and B, where only B
                // has properties, selects B.
                if (!string.IsNullOrEmpty(subject) && !subject.StartsWith("FW: "))
                {
                    foreach (var ci in CMS.Ui.Office.AddIns.MailItemUtil.ReadConversationIds(body))
                    {
                        conversationPropertyReferences = CMS.Ui.Office.AddIns.MailItemUtil.ReadConversationProperties(ci);
                        if (conversationPropertyReferences != null)
                        {
                            conversationId = ci;
                            break;
                        }
                    }
                }

                var isNewConversation = false;
                var maintainConversationHistory = false;
                // Three flags come from the bridge; a missing or non-boolean value leaves each one
                // false.
                bool.TryParse(proxy.GetConfigValue("cms.outlook.maintain.conversation"), out maintainConversationHistory);
                var alwaysPromptForFile = false;
                bool.TryParse(proxy.GetConfigValue("cms.outlook.always.prompt.for.file"), out alwaysPromptForFile);
                var useFileOnceSent = false;
                bool.TryParse(proxy.GetConfigValue("cms.outlook.use.file.once.sent"), out useFileOnceSent);
                if (conversationPropertyReferences == null)
                {
                    conversationPropertyReferences = new Dictionary<string, string>();
                }

                // DoNotFileSequence is reset to false for every send, so only the branches below
                // can mark this send as one not to file.
                if (!conversationPropertyReferences.ContainsKey("DoNotFileSequence"))
                {
                    conversationPropertyReferences.Add("DoNotFileSequence", Boolean.FalseString);
                }
                else
                {
                    conversationPropertyReferences["DoNotFileSequence"] = Boolean.FalseString;
                }

                var doFile = false;
                // Both decisions follow the compose-ribbon combo boxes, compared to "Yes" without
                // regard to case. Empty combo text counts as neither Yes nor No.
                var doCost = string.Compare(costOnSendComboBox.Text, "Yes", true) == 0;
                if (conversationId == Guid.Empty)
                {
                    // new conversation
                    doFile = string.Compare(sendAndFileComboBox.Text, "Yes", true) == 0;
                    isNewConversation = true;
                    CMSOfficeBridgeLibrary.AddInLogger.Logger.InfoFormat("Email '{0}' OnBeforeSend is new conversation", subject);
                }
                else
                {
                    // Rules for a known conversation: always-prompt files. A filed conversation
                    // with history kept does not file. A filed conversation without history files
                    // only when the combo says Yes. A conversation not yet filed files only when
                    // use-file-once-sent is on and the combo says Yes. In the filed, no-file
                    // cases, a No combo with use-file-once-sent on sets DoNotFileSequence to true
                    // and registers it.
                    CMSOfficeBridgeLibrary.AddInLogger.Logger.InfoFormat("Email '{0}' OnBeforeSend conversation is already filed", subject);
                    // Registers the conversation with the reset flag before asking the bridge
                    // whether it is filed.
                    CMS.Ui.Office.AddIns.MailItemUtil.RegisterConversation(conversationId, conversationPropertyReferences);
                    var isConversationFiled = proxy.IsConversationFiled(conversationId);
                    if (alwaysPromptForFile)
                    {
                        doFile = true;
                        CMSOfficeBridgeLibrary.AddInLogger.Logger.InfoFormat("Email '{0}' OnBeforeSend always prompt", subject);
                    }
                    else if (isConversationFiled)
                    {
                        if (maintainConversationHistory)
                        {
                            doFile = false;
                            if (useFileOnceSent && string.Compare(sendAndFileComboBox.Text, "No", true) == 0)
                            {
                                conversationPropertyReferences["DoNotFileSequence"] = Boolean.TrueString;
                                CMS.Ui.Office.AddIns.MailItemUtil.RegisterConversation(conversationId, conversationPropertyReferences);
                                CMSOfficeBridgeLibrary.AddInLogger.Logger.InfoFormat("{0} - DoNotFileSequence.a", subject);
                            }

                            CMSOfficeBridgeLibrary.AddInLogger.Logger.InfoFormat("Email '{0}' OnBeforeSend maintainConversationHistory", subject);
                        }
                        else
                        {
                            var prompt = alwaysPromptForFile || string.Compare(sendAndFileComboBox.Text, "Yes", true) == 0;
                            // isNewConversation follows the prompt, so a filed conversation that
                            // is filed again is passed to OfficeUtil.File as new.
                            isNewConversation = prompt;
                            doFile = prompt;
                            if (!doFile)
                            {
                                if (useFileOnceSent && string.Compare(sendAndFileComboBox.Text, "No", true) == 0)
                                {
                                    conversationPropertyReferences["DoNotFileSequence"] = Boolean.TrueString;
                                    CMS.Ui.Office.AddIns.MailItemUtil.RegisterConversation(conversationId, conversationPropertyReferences);
                                    CMSOfficeBridgeLibrary.AddInLogger.Logger.InfoFormat("{0} - DoNotFileSequence.b", subject);
                                }
                            }

                            CMSOfficeBridgeLibrary.AddInLogger.Logger.InfoFormat("Email '{0}' OnBeforeSend maintainConversationHistory=false, prompt={1}", subject, doFile);
                        }
                    }
                    else
                    {
                        // Reaching here means always-prompt is false, so this files only when
                        // use-file-once-sent is on and the combo says Yes.
                        var prompt = alwaysPromptForFile ||
                            (useFileOnceSent ? string.Compare(sendAndFileComboBox.Text, "Yes", true) == 0 : false);
                        isNewConversation = prompt;
                        doFile = prompt;
                        CMSOfficeBridgeLibrary.AddInLogger.Logger.InfoFormat("Email '{0}' OnBeforeSend isConversationFiled=false, prompt={1}", subject, doFile);
                    }
                }

                // The final registration persists whatever DoNotFileSequence value the branches
                // chose; it is skipped for new conversations, which have no ID yet.
                if (conversationPropertyReferences != null && conversationId != Guid.Empty)
                {
                    CMS.Ui.Office.AddIns.MailItemUtil.RegisterConversation(conversationId, conversationPropertyReferences);
                }

                // OpenedDuration is the time since the item was last modified. The narration fills
                // the bridge's sending format with the recipient name, or with the address when no
                // name exists.
                var costObject = new CMSOfficeBridgeLibrary.AddinCostObject
                {
                    Narration = string.Format(proxy.TimeEntryFormatString("sending"), !string.IsNullOrEmpty(fileMailItem.MailData.ToName) ? fileMailItem.MailData.ToName : fileMailItem.MailData.ToEmail),
                    OpenedDuration = DateTime.Now - lastModificationTime,
                    TaskTypeName = proxy.TaskTypeName("sending")
                };

                // OfficeUtil.File may replace conversationPropertyReferences through ref; a null
                // map or a false return is treated as a failed filing.
                if (doFile)
                {
                    // file email as will send without prompting.
                    var fileResult = CMS.Ui.Office.AddIns.OfficeUtil.File(fileMailItem, false, ref conversationPropertyReferences, conversationId, isNewConversation, finder, fileMailItem.MailData.ToEmail, fileMailItem.MailData.FromEmail);
                    if (conversationPropertyReferences == null || !fileResult)
                    {
                        // failed to file - prompt user
                        if (MessageBox.Show("Do you want to send this message without filing?", "Send and File", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                        {
                            Cancel = true;
                        }
                        else
                        {
                            // Sending unfiled still marks the conversation not to be filed; a new
                            // conversation gets a fresh GUID here, so the flag has an ID to be
                            // registered under.
                            if (conversationId == Guid.Empty)
                            {
                                conversationId = Guid.NewGuid();
                            }

                            if (conversationPropertyReferences != null)
                            {
                                conversationPropertyReferences["DoNotFileSequence"] = Boolean.TrueString;
                                CMS.Ui.Office.AddIns.MailItemUtil.RegisterConversation(conversationId, conversationPropertyReferences);
                                CMSOfficeBridgeLibrary.AddInLogger.Logger.InfoFormat("{0} - DoNotFileSequence.c", subject);
                            }
                        }
                    }
                    else if (fileResult)
                    {
                        // After successful filing, the matter ID for costing comes from
                        // RecommendationID when it is present and numeric; otherwise MatterID
                        // stays unset.
                        conversationPropertyReferences["DoNotFileSequence"] = Boolean.FalseString;
                        CMS.Ui.Office.AddIns.MailItemUtil.RegisterConversation(conversationId, conversationPropertyReferences);
                        int matterId = -1;
                        if (conversationPropertyReferences.ContainsKey("RecommendationID") && int.TryParse(conversationPropertyReferences["RecommendationID"], out matterId))
                        {
                            costObject.MatterID = matterId;
                        }
                    }
                }
                else if (doCost)
                {
                    // repeat collection in conversation for matter info
                    var repeatConversationProperties = CMS.Ui.Office.AddIns.MailItemUtil.ReadConversationProperties(conversationId);
                    // When costing without filing, the conversation's MailInfoSourceID supplies
                    // the matter. The lookup uses conversationId even when it is Guid.Empty, and a
                    // null result leaves MatterID unset.
                    if (repeatConversationProperties != null && repeatConversationProperties.ContainsKey("MailInfoSourceID"))
                    {
                        int matterId = 0;
                        if (int.TryParse(repeatConversationProperties["MailInfoSourceID"], out matterId))
                        {
                            costObject.MatterID = matterId;
                        }
                    }
                }

                // The time entry is posted only when the send was not cancelled.
                if (!Cancel)
                {
                    if (doCost)
                    {
                        // Units are whole six-minute blocks, truncated, so 50 minutes gives 8
                        // units. With a positive cap of 5, 8 exceeds it. If the cap setting is
                        // enabled, the user is asked: Yes trims the duration to 30 minutes and No
                        // keeps 50. If it is not enabled, the duration is trimmed to 30 minutes
                        // without asking.
                        var units = (int)(costObject.OpenedDuration.Value.TotalMinutes / 6);
                        if (int.TryParse(proxy.GetConfigValue("cms.outlook.unit.cap.units"), out var cap) && cap > 0)
                        {
                            if (units > cap)
                            {
                                var enabled = false;
                                if (bool.TryParse(proxy.GetConfigValue("cms.outlook.unit.cap.enabled"), out enabled) && enabled)
                                {
                                    if (MessageBox.Show($"Please note, the number of units is going to be automatically reduced from {units} to {cap}.\nDo you agree?", "Cost On Send", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                                    {
                                        costObject.OpenedDuration = TimeSpan.FromMinutes(cap * 6);
                                    }
                                }
                                else
                                {
                                    costObject.OpenedDuration = TimeSpan.FromMinutes(cap * 6);
                                }
                            }
                        }

                        proxy.NewTimeEntry(costObject);
                    }
                }

                // The sent copy is redirected to OutlookUtil.sendandfile for known conversations
                // or when the combo says Yes. This uses the wrapper's EntryID, since the original
                // item was released.
                if (conversationId != Guid.Empty || string.Compare(sendAndFileComboBox.Text, "Yes", true) == 0)
                {
                    SetSendEmailFolder(fileMailItem.MailItemEntryId);
                }

                // Deletes the message file and attachment files listed in MailData, along with
                // their whole parent folders, so anything else in those folders is removed too.
                if (fileMailItem.MailData != null)
                {
                    if (File.Exists(fileMailItem.MailData.Filename))
                    {
                        var folder = Path.GetDirectoryName(fileMailItem.MailData.Filename);
                        File.Delete(fileMailItem.MailData.Filename);
                        if (Directory.Exists(folder))
                        {
                            Directory.Delete(folder, true);
                        }
                    }

                    foreach (string attachment in fileMailItem.MailData.Attachments)
                    {
                        if (File.Exists(attachment))
                        {
                            var folder = Path.GetDirectoryName(attachment);
                            File.Delete(attachment);
                            if (Directory.Exists(folder))
                            {
                                Directory.Delete(folder, true);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CMSOfficeBridgeLibrary.AddInLogger.Logger.Error(ex);
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Reopens the mail by EntryID and sets the folder where Outlook saves its sent copy.
        /// </summary>
        private void SetSendEmailFolder(string entryId)
        {
            Microsoft.Office.Interop.Outlook.MailItem item = OutlookApp.Session.GetItemFromID(entryId);
            if (item != null)
            {
                item.SaveSentMessageFolder = CMS.Ui.Office.AddIns.OutlookUtil.sendandfile;
                System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
                item = null;
            }
        }

        /// <summary>
        /// Builds a duplicate-detection key from the sent date, hour, minute and second, plus To
        /// and Subject; a null item gives an empty key. Two messages sent in the same second to the
        /// same recipients with the same subject produce equal keys.
        /// </summary>
        private string SentOnKey(Microsoft.Office.Interop.Outlook.MailItem mailItem)
        {
            if (mailItem == null)
            {
                return string.Empty;
            }

            return string.Format("{0}:{1}:{2}:{3}:{4}:{5}", mailItem.SentOn.Date.Ticks, mailItem.SentOn.Hour, mailItem.SentOn.Minute, mailItem.SentOn.Second, mailItem.To, mailItem.Subject);
        }

        /// <summary>
        /// Keys of mail already handled by OnSent. Entries are only ever added, so a given key is
        /// processed at most once for the life of this module.
        /// </summary>
        private List<string> sentCache = new List<string>();

        /// <summary>
        /// Files a just-sent mail into its conversations and writes the collected references onto
        /// it as a user property. When any conversation is marked for archive, it also moves the
        /// mail to OutlookUtil.folder. The bridge must respond, and repeated calls for the same
        /// SentOnKey are dropped under a lock. Errors after that point are logged and shown to the
        /// user with a note that the mail was already sent.
        /// </summary>
        void OnSent(object item)
        {
            var proxy = new CMS.Ui.Office.AddIns.OutlookBridgeProxy();
            if (!IsEvolveRunning(proxy))
            {
                CMSOfficeBridgeLibrary.AddInLogger.Logger.Warn("OnSent - Evolve is not running - returning");
                return;
            }

            var mailItem = item as Microsoft.Office.Interop.Outlook.MailItem;
            if (mailItem == null)
            {
                return;
            }

            // EntryID is read before the lock because the COM object is released before filing and
            // reopened by ID later.
            var entryId = mailItem.EntryID;
            lock (this.sentCache)
            {
                var sentOnKey = SentOnKey(mailItem);
                if (this.sentCache.Contains(sentOnKey))
                {
                    return;
                }

                this.sentCache.Add(sentOnKey);
            }

            try
            {
                var subject = mailItem.Subject;
                var body = mailItem.Body;
                // Released before FileConversation, which opens its own reference by ID; mailItem
                // is reopened only if a reference must be written.
                Marshal.ReleaseComObject(mailItem);
                mailItem = null;

                CMSOfficeBridgeLibrary.AddInLogger.Logger.InfoFormat("OnSent - about to file conversation for '{0}'", subject);
                var conversationInfoReferences = new Dictionary<Guid, string>();
                if (FileConversation(entryId, out conversationInfoReferences))
                {
                    CMSOfficeBridgeLibrary.AddInLogger.Logger.InfoFormat("OnSent - filing conversation for " + entryId + "-" + subject);
                    StringBuilder builder = new StringBuilder();
                    var isArchived = false;
                    // A conversation counts as archived when its MailInfoArchive equals "True",
                    // ignoring case. References are trimmed and joined with "; ", so " A1 " and
                    // "B2" give "A1; B2".
                    foreach (var ci in CMS.Ui.Office.AddIns.MailItemUtil.ReadConversationIds(body))
                    {
                        var conversationPropertyReferences = CMS.Ui.Office.AddIns.MailItemUtil.ReadConversationProperties(ci);
                        if (conversationPropertyReferences != null && conversationPropertyReferences.ContainsKey("MailInfoArchive") && string.Compare(conversationPropertyReferences["MailInfoArchive"], bool.TrueString, true) == 0)
                        {
                            isArchived = true;
                        }

                        if (conversationPropertyReferences != null && conversationPropertyReferences.ContainsKey("MailInfoRef") && !string.IsNullOrEmpty(conversationPropertyReferences["MailInfoRef"]))
                        {
                            if (builder.Length != 0)
                            {
                                builder.Append("; ");
                            }

                            builder.Append(conversationPropertyReferences["MailInfoRef"].Trim());
                        }
                    }

                    if (builder.Length != 0)
                    {
                        CMSOfficeBridgeLibrary.AddInLogger.Logger.InfoFormat("OnSent - filing conversation for {0}-{1}. Properties: {2}", entryId, subject, builder);
                        try
                        {
                            if (mailItem == null)
                            {
                                mailItem = GetMailItem(entryId);
                            }

                            // The property value is prefixed with the property's own name and a
                            // colon. Rethrowing sends any error to the outer catch, which shows
                            // the message box.
                            var mailProperty = mailItem.ItemProperties.Add(CMS.Ui.Office.AddIns.OutlookConstants.MailField, Microsoft.Office.Interop.Outlook.OlUserPropertyType.olText, Type.Missing, Type.Missing);
                            mailProperty.Value = $"{CMS.Ui.Office.AddIns.OutlookConstants.MailField}:{builder.ToString()}".Trim();
                            mailItem.Save();
                            Marshal.ReleaseComObject(mailProperty);
                            CMSOfficeBridgeLibrary.AddInLogger.Logger.Info("OnSent - filing conversation for " + entryId + "-" + subject + ". Evolve ID Set");
                        }
                        catch (Exception ex)
                        {
                            CMSOfficeBridgeLibrary.AddInLogger.Logger.Error("OnSent - filing conversation for " + entryId + "-" + subject + ". Failed", ex);
                            throw ex;
                        }

                    }
                    else
                    {
                        CMSOfficeBridgeLibrary.AddInLogger.Logger.InfoFormat("OnSent - filing conversation for " + entryId + "-" + subject + ". NO CONVERSATION PROPERTIES FOUND");
                    }

                    // Moving runs last, and only when OutlookUtil.folder is set and some
                    // conversation is archived; MoveEmail reopens the item by EntryID.
                    if (CMS.Ui.Office.AddIns.OutlookUtil.folder != null && isArchived)
                    {
                        MoveEmail(entryId);
                    }
                }
            }
            catch (Exception ex)
            {
                CMSOfficeBridgeLibrary.AddInLogger.Logger.Error(ex);
                MessageBox.Show(string.Format("Your email has been sent, however the following error occurred while attempting to file it to Evolve.\n\n{0}", ex.Message));
            }
            finally
            {
                if (mailItem != null)
                {
                    Marshal.ReleaseComObject(mailItem);
                }
            }
        }

        /// <summary>
        /// Mirrors the toggle button's state into the checkbox. Both controls are hidden in
        /// InitializeComponent, and OnBeforeItemSend reads the combo box instead.
        /// </summary>
        private void OnSendAndFileClicked(object sender, AddinExpress.MSO.IRibbonControl control, bool pressed)
        {
            sendAndFileCheckBox.Pressed = sendAndFileButton.Pressed;
        }

        /// <summary>
        /// The read-window button files the mail open in the active inspector.
        /// </summary>
        private void OnFileMailReadEmail(object sender, AddinExpress.MSO.IRibbonControl control, bool pressed)
        {
            OnFileEmail(FileSource.MailWindow);
        }
        /// <summary>
        /// The explorer ribbon button and the legacy command-bar button both file the explorer
        /// selection.
        /// </summary>
        private void OnFileEmail(object sender, AddinExpress.MSO.IRibbonControl control, bool pressed)
        {
            OnFileEmail(FileSource.MainListView);
        }

        private void OnOldFileClicked(object sender)
        {
            OnFileEmail(FileSource.MainListView);
        }

        /// <summary>
        /// Subscribes to NewMailReceived before the sync list is loaded or created. On first run,
        /// with no sync file, sync times are initialized from the current time and the Outlook
        /// session and then saved; otherwise the saved list is loaded. The inbox check timer then
        /// starts according to configuration.
        /// </summary>
        private void OnAddInStartupComplete(object sender, EventArgs e)
        {
            syncItems.NewMailReceived += OnSyncItemsNewMailReceived;
            if (!File.Exists(syncItems.FileName))
            {
                syncItems.InitializeSyncTimesAccounts(DateTime.Now, this.OutlookApp);
                syncItems.Save();
            }
            else
            {
                syncItems.Load();
            }

            CheckForTimerStart();
        }

        /// <summary>
        /// Handles one queued incoming mail. When the item is fully downloaded and the autofile
        /// setting reads "true", the mail is filed into its conversations and the joined
        /// MailInfoRef values are written onto it. The entry is removed from syncItems in every
        /// outcome, including errors and partly downloaded items, so each mail is attempted once.
        /// An unset setting means no filing here, although CheckForTimerStart treats an unset value
        /// as enabled.
        /// </summary>
        private void OnSyncItemsNewMailReceived(object sender, CMS.Ui.Office.AddIns.Util.SyncItem e)
        {
            Microsoft.Office.Interop.Outlook.MailItem mailItem = null;
            try
            {
                mailItem = OutlookApp.Session.GetItemFromID(e.EntryID) as Microsoft.Office.Interop.Outlook.MailItem;
                CMSOfficeBridgeLibrary.AddInLogger.Logger.InfoFormat("Incoming Mail " + e.EntryID + " - Detected");
                if (mailItem.DownloadState == Microsoft.Office.Interop.Outlook.OlDownloadState.olFullItem)
                {
                    var conversationInfoReferences = new Dictionary<Guid, string>();
                    var autofileIncoming = false;
                    bool.TryParse(GetConfigValue("cms.outlook.autofile.incoming"), out autofileIncoming);
                    if (autofileIncoming)
                    {
                        CMSOfficeBridgeLibrary.AddInLogger.Logger.InfoFormat("Incoming Mail " + e.EntryID + " - Attempting autofile");
                        if (FileConversation(mailItem.EntryID, out conversationInfoReferences))
                        {
                            StringBuilder builder = new StringBuilder();

                            foreach (var ci in CMS.Ui.Office.AddIns.MailItemUtil.ReadConversationIds(mailItem.Body))
                            {
                                CMSOfficeBridgeLibrary.AddInLogger.Logger.DebugFormat("Incoming Mail " + e.EntryID + " - Conversation Filed: " + ci.ToString());
                                var conversationPropertyReferences = CMS.Ui.Office.AddIns.MailItemUtil.ReadConversationProperties(ci);
                                if (conversationPropertyReferences != null && conversationPropertyReferences.ContainsKey("MailInfoRef") && !string.IsNullOrEmpty(conversationPropertyReferences["MailInfoRef"]))
                                {
                                    if (builder.Length != 0)
                                    {
                                        builder.Append("; ");
                                    }

                                    builder.Append(conversationPropertyReferences["MailInfoRef"].Trim());
                                }
                            }

                            if (builder.Length != 0)
                            {
                                CMSOfficeBridgeLibrary.AddInLogger.Logger.InfoFormat("Incoming Mail {0} - Properties: {1}", e.EntryID, builder);
                                try
                                {
                                    if (mailItem == null)
                                    {
                                        mailItem = GetMailItem(mailItem.EntryID);
                                    }

                                    var mailProperty = mailItem.ItemProperties.Add(CMS.Ui.Office.AddIns.OutlookConstants.MailField, Microsoft.Office.Interop.Outlook.OlUserPropertyType.olText, Type.Missing, Type.Missing);
                                    mailProperty.Value = $"{CMS.Ui.Office.AddIns.OutlookConstants.MailField}:{builder.ToString()}".Trim();
                                    mailItem.Save();
                                    Marshal.ReleaseComObject(mailProperty);
                                    CMSOfficeBridgeLibrary.AddInLogger.Logger.Info("Incoming Mail " + e.EntryID + ". Evolve ID Set");
                                }
                                catch (Exception ex)
                                {
                                    CMSOfficeBridgeLibrary.AddInLogger.Logger.Error("Incoming Mail " + e.EntryID + ". Failed", ex);
                                    throw ex;
                                }
                            }
                            else
                            {
                                CMSOfficeBridgeLibrary.AddInLogger.Logger.Info("Incoming Mail " + e.EntryID + ". No properties found");
                            }
                        }
                        else
                        {
                            CMSOfficeBridgeLibrary.AddInLogger.Logger.InfoFormat("Incoming Mail Detected " + e.EntryID + " - Could not file");
                        }
                    }
                    else
                    {
                        CMSOfficeBridgeLibrary.AddInLogger.Logger.InfoFormat("Incoming Mail Detected " + e.EntryID + " - Not Autofiling");
                    }

                    syncItems.Remove(e.EntryID);
                }
                else
                {
                    CMSOfficeBridgeLibrary.AddInLogger.Logger.InfoFormat("Incoming Mail " + e.EntryID + ". Was not downloaded fully, will not file");
                    syncItems.Remove(e.EntryID);
                }

                if (mailItem != null)
                {
                    Marshal.ReleaseComObject(mailItem);
                    mailItem = null;
                }
            }
            catch (Exception ex)
            {
                CMSOfficeBridgeLibrary.AddInLogger.Logger.Error("Incoming Mail " + e.EntryID + ". Failed", ex);
                syncItems.Remove(e.EntryID);
            }
            finally
            {
                if (mailItem != null)
                {
                    Marshal.ReleaseComObject(mailItem);
                }

            }

        }

        /// <summary>
        /// Posts CheckMailMessage rather than scanning inline, so the scan runs from
        /// AddinModule_OnSendMessage.
        /// </summary>
        private void OnMailCheckTimerTick(object sender, System.EventArgs e)
        {
            SendMessage(CheckMailMessage, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Starts the inbox check timer unless the autofile setting parses as false; an unset or
        /// unreadable value counts as enabled. The configured interval is capped at 15000 ms: 60000
        /// becomes 15000, 5000 stays 5000, and an unparsable value keeps the current interval.
        /// </summary>
        private void CheckForTimerStart()
        {
            var autofileIncoming = false;
            if (!bool.TryParse(GetConfigValue("cms.outlook.autofile.incoming"), out autofileIncoming) || autofileIncoming)
            {
                int interval = 15000;
                if (Int32.TryParse(GetConfigValue("cms.outlook.autofile.interval"), out interval))
                {
                    mailCheckTimer.Interval = interval > 15000 ? 15000 : interval;
                }

                mailCheckTimer.Start();
            }
        }

        /// <summary>
        /// Saves the mail as a temporary .msg file and adds it, with selected attachments, as a new
        /// sequence to each conversation named in its body. It returns true if at least one
        /// sequence was created. The out map collects MailInfoRef per conversation ID for
        /// conversations whose properties exist, or become readable after the bridge reports them
        /// filed. Temporary files are removed on every path, and failures are logged and shown with
        /// the stack trace before returning false.
        /// </summary>
        private bool FileConversation(string mailItemEntryId, out Dictionary<Guid, string> conversationInfoReference)
        {
            var conversationBridge = new CMS.Ui.Office.AddIns.OutlookBridgeProxy();
            Microsoft.Office.Interop.Outlook.MailItem itemMail = null;
            conversationInfoReference = new Dictionary<Guid, string>();
            List<string> files = new List<string>();

            var toReturn = false;
            try
            {
                itemMail = GetMailItem(mailItemEntryId);
                var subject = itemMail.Subject;
                var body = itemMail.Body;
                CMSOfficeBridgeLibrary.AddInLogger.Logger.DebugFormat("FileConversation for '{0}", subject);
                // No conversation IDs in the body means there is nothing to file; the finally
                // block still releases the item.
                var ids = CMS.Ui.Office.AddIns.MailItemUtil.ReadConversationIds(body);
                if (ids.Count == 0)
                {
                    CMSOfficeBridgeLibrary.AddInLogger.Logger.DebugFormat("FileConversation for '{0}', no conversations, returning", subject);
                    return false;
                }

                // The same sequence ID is used for the message and every attachment, which ties
                // them to one filing.
                var sequenceId = CMS.Ui.Office.AddIns.MailItemUtil.ToConversationSequenceId(itemMail);
                CMSOfficeBridgeLibrary.AddInLogger.Logger.DebugFormat("FileConversation for '{0}', sequence id is {1}", subject, sequenceId);
                // Each call saves into its own GUID-named temp folder, so repeated filings of the
                // same subject do not overwrite each other.
                var folder = string.Format("{0}\\{1}", Path.GetTempPath(), Guid.NewGuid());
                Directory.CreateDirectory(folder);
                var filename = subject;
                if (filename == null)
                {
                    filename = string.Empty;
                }

                foreach (var ci in ids)
                {
                    var conversationPropertyReferences = CMS.Ui.Office.AddIns.MailItemUtil.ReadConversationProperties(ci);
                    // Missing local properties trigger a bridge check, and a second read follows
                    // only when the bridge says the conversation is filed.
                    if (conversationPropertyReferences == null)
                    {
                        if (conversationBridge.IsConversationFiled(ci))
                        {
                            conversationPropertyReferences = CMS.Ui.Office.AddIns.MailItemUtil.ReadConversationProperties(ci);
                        }
                    }

                    if (conversationPropertyReferences != null)
                    {
                        if (conversationPropertyReferences.ContainsKey("MailInfoRef"))
                        {
                            conversationInfoReference.Add(ci, conversationPropertyReferences["MailInfoRef"]);
                        }

                        CMS.Ui.Office.AddIns.MailItemUtil.RegisterConversation(ci, conversationPropertyReferences);
                    }
                }

                // Strips characters that are invalid in file names from the subject. "Re:
                // Q3/plan?" becomes "Re Q3plan" and is saved as "Re Q3plan.msg"; a subject that is
                // empty after stripping becomes "Email.msg".
                var invalidChars = new List<char>(Path.GetInvalidFileNameChars());
                var validBuilder = new System.Text.StringBuilder();
                foreach (var c in filename)
                {
                    if (!invalidChars.Contains(c))
                    {
                        validBuilder.Append(c);
                    }
                }

                filename = validBuilder.ToString().Trim();
                if (string.IsNullOrEmpty(filename))
                {
                    filename = "Email";
                }

                filename = filename.ToUpper().EndsWith(".MSG") ? string.Format("{0}\\{1}", folder, filename) : string.Format("{0}\\{1}.msg", folder, filename);
                // GetValidFileName receives the folder path length along with the name, and its
                // result is rejoined with the folder before SaveAs.
                var fileName = CMS.Ui.Office.AddIns.MailItemUtil.GetValidFileName(folder.Length, Path.GetFileName(filename.ToUpper().EndsWith(".MSG") ? filename : filename + ".msg"));
                filename = Path.Combine(folder, fileName);
                itemMail.SaveAs(filename, Type.Missing);

                files.Add(filename);
                CMSOfficeBridgeLibrary.AddInLogger.Logger.InfoFormat("FileConversation for '{0}', saved to {1}", subject, filename);
                var additionalKeys = new List<string>();
                foreach (var ci in ids)
                {
                    // Only conversation IDs that IsConversationFilename accepts get a sequence.
                    // Properties that cannot be read produce a message box, and that ID is
                    // skipped.
                    if (CMS.Ui.Office.AddIns.MailItemUtil.IsConversationFilename(ci))
                    {
                        var conversationPropertyReferences = CMS.Ui.Office.AddIns.MailItemUtil.ReadConversationProperties(ci);
                        if (conversationPropertyReferences != null)
                        {
                            // A DoNotFileSequence value of exactly "True", as OnBeforeItemSend
                            // sets it, blocks filing into that conversation.
                            if (!conversationPropertyReferences.ContainsKey("DoNotFileSequence") || !conversationPropertyReferences["DoNotFileSequence"].Equals(bool.TrueString))
                            {
                                if (conversationPropertyReferences.ContainsKey("MailInfoID") && conversationPropertyReferences.ContainsKey("MailInfoType"))
                                {
                                    var id = conversationPropertyReferences["MailInfoID"];
                                    var type = conversationPropertyReferences["MailInfoType"];
                                    // Conversations that point at the same MailInfoType:MailInfoID
                                    // pair are filed once per call, so a second ID with key
                                    // "type:42" after the first is skipped.
                                    var key = $"{type}:{id}";
                                    if (additionalKeys.Contains(key))
                                    {
                                        CMSOfficeBridgeLibrary.AddInLogger.Logger.InfoFormat("Not importing conversation id {0} into ID {1} as it has already been imported in this filing sequence", ci, id);
                                        continue;
                                    }

                                    additionalKeys.Add(key);
                                }

                                // ToMailDataAttachments receives the names listed in
                                // MailInfoAttachmentNames, split on ';'. When that key exists,
                                // SelectedAttachments narrows the result again. Every list is also
                                // added to files for cleanup.
                                var attachments = CMS.Ui.Office.AddIns.MailItemUtil.ToMailDataAttachments(itemMail, conversationPropertyReferences.ContainsKey("MailInfoAttachmentNames") ? conversationPropertyReferences["MailInfoAttachmentNames"].Split(';').ToList() : new List<string>());
                                files.AddRange(attachments);

                                if (conversationPropertyReferences.ContainsKey("MailInfoAttachmentNames"))
                                {
                                    attachments = SelectedAttachments(conversationPropertyReferences["MailInfoAttachmentNames"].Split(';').ToList(), attachments);
                                    files.AddRange(attachments);
                                }

                                foreach (var file in attachments)
                                {
                                    files.Add(file);
                                    // The attachment loop stops at the first attachment the
                                    // conversation rejects, but the message itself is still
                                    // offered to CreateConversationSequence.
                                    if (!CMS.Ui.Office.AddIns.MailItemUtil.CreateConversationSequenceAttachment(ci, file, sequenceId))
                                    {
                                        break;
                                    }
                                }

                                if (CMS.Ui.Office.AddIns.MailItemUtil.CreateConversationSequence(ci, filename, sequenceId))
                                {
                                    CMSOfficeBridgeLibrary.AddInLogger.Logger.InfoFormat("FileConversation for '{0}', created conversation sequence", subject);
                                    toReturn = true;
                                }
                            }
                        }
                        else
                        {
                            System.Windows.Forms.MessageBox.Show(string.Format("Could not read the conversation filename for {0}", ci));
                        }
                    }
                }

                // Remove any attachments and temp conversation email
                foreach (var file in files)
                {
                    // Deletes each temp file and its whole parent folder. The finally block
                    // repeats this pass, and files already removed here are skipped there.
                    if (File.Exists(file))
                    {
                        var fileFolder = Path.GetDirectoryName(file);
                        File.Delete(file);
                        if (Directory.Exists(fileFolder))
                        {
                            Directory.Delete(fileFolder, true);
                        }
                    }
                }

                // Removes the GUID folder when the saved message still exists at this point.
                if (File.Exists(filename))
                {
                    Directory.Delete(folder, true);
                }

                return toReturn;
            }
            catch (Exception ex)
            {
                CMSOfficeBridgeLibrary.AddInLogger.Logger.Error(ex);
                MessageBox.Show(string.Format("{0}\n{1}", ex.Message, ex.StackTrace));
                return false;
            }
            finally
            {
                if (itemMail != null)
                {
                    Marshal.ReleaseComObject(itemMail);
                    itemMail = null;
                }

                // Remove any attachments and temp conversation email
                foreach (var file in files)
                {
                    if (File.Exists(file))
                    {
                        var fileFolder = Path.GetDirectoryName(file);
                        File.Delete(file);
                        if (Directory.Exists(fileFolder))
                        {
                            Directory.Delete(fileFolder, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keeps attachments whose file name matches an entry in the selection list, ignoring case.
        /// Each entry is split on '|': the first field is the name, and the third is a state that
        /// defaults to "1" when absent. Only state "1" selects. Example: "report.pdf" and
        /// "report.pdf|x|1" select report.pdf, while "report.pdf|x|0" does not.
        /// </summary>
        private List<string> SelectedAttachments(List<string> selectedAttachments, List<string> allAttachments)
        {
            List<string> attachments = new List<string>();
            foreach (var attachment in allAttachments)
            {
                foreach (var selectedAttachment in selectedAttachments)
                {
                    var items = selectedAttachment.Split('|');
                    if (items.Length == 0) break;

                    var selection = items[0];
                    var state = "1";
                    if (items.Length > 2) state = items[2];
                    if ((state == "1") && string.Compare(System.IO.Path.GetFileName(attachment), selection, true) == 0)
                    {
                        try
                        {
                            attachments.Add(attachment);
                            break;
                        }
                        catch (Exception ex)
                        {
                            break;
                        }
                    }
                }

            }
            return attachments;
        }
        /// <summary>
        /// Prefixes the property with OfficeUtil.PropertyNamespace and a colon, and returns the
        /// bare name if that fails.
        /// </summary>
        public string PropertyName(string property)
        {
            try
            {
                return string.Format("{0}:{1}", CMS.Ui.Office.AddIns.OfficeUtil.PropertyNamespace, property);
            }
            catch (Exception ex)
            {
                return property;
            }
        }

        /// <summary>
        /// For the mail window source, the mail in the passed inspector wins and is returned alone.
        /// If there is no inspector, or it holds no mail, the explorer selection is used instead.
        /// Non-mail entries are skipped, each COM item is released once its wrapper is built, and
        /// any error yields an empty list.
        /// </summary>
        private List<CMS.Ui.Office.AddIns.FileMailItem> GetSelectedMailItems(FileSource fileSource, Microsoft.Office.Interop.Outlook.Inspector inspector, Microsoft.Office.Interop.Outlook.Explorer explorer, Microsoft.Office.Interop.Outlook.Selection selection)
        {
            try
            {
                var toReturn = new List<CMS.Ui.Office.AddIns.FileMailItem>();
                if (fileSource == FileSource.MailWindow && inspector != null)
                {
                    var item = inspector.CurrentItem as Microsoft.Office.Interop.Outlook.MailItem;
                    if (item != null)
                    {
                        var mailItem = new CMS.Ui.Office.AddIns.FileMailItem(item);
                        Marshal.ReleaseComObject(item);
                        return new List<CMS.Ui.Office.AddIns.FileMailItem> { mailItem };
                    }
                }

                if (selection != null && selection.Count != 0)
                {
                    for (int i = 0; i < selection.Count; i++)
                    {
                        // Outlook selections are indexed from 1, hence i + 1.
                        var item = selection[i + 1] as Microsoft.Office.Interop.Outlook.MailItem;
                        if (item != null)
                        {
                            toReturn.Add(new CMS.Ui.Office.AddIns.FileMailItem(item));
                            Marshal.ReleaseComObject(item);
                        }
                    }
                }

                return toReturn;
            }
            catch (Exception ex)
            {
                CMSOfficeBridgeLibrary.AddInLogger.Logger.Error(ex);
                return new List<CMS.Ui.Office.AddIns.FileMailItem>();
            }
        }

        /// <summary>
        /// Returns null both when the ID cannot be resolved and when the item is not mail, so
        /// callers must null-check.
        /// </summary>
        private Microsoft.Office.Interop.Outlook.MailItem GetMailItem(string entryId)
        {
            try
            {
                return OutlookApp.Session.GetItemFromID(entryId, System.Type.Missing) as Microsoft.Office.Interop.Outlook.MailItem;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes a reference into the mail's filed-reference user property and saves. It returns
        /// true when the property already contains the reference or when the save succeeds. An
        /// empty value becomes the property name, a colon and the reference; a non-empty value gets
        /// ";" and the reference appended, so MailField:A1 plus B2 becomes MailField:A1;B2. Every
        /// COM object taken here is released in finally, including on early return.
        /// </summary>
        private bool SetMailFiledProperty(string entryId, string reference)
        {
            Microsoft.Office.Interop.Outlook.MailItem itemMail = null;
            Microsoft.Office.Interop.Outlook.ItemProperty mailProperty = null;
            Microsoft.Office.Interop.Outlook.ItemProperties properties = null;
            try
            {
                itemMail = GetMailItem(entryId);
                if (itemMail == null)
                {
                    return false;
                }

                properties = itemMail.ItemProperties;
                mailProperty = properties.Add(CMS.Ui.Office.AddIns.OutlookConstants.MailField, Microsoft.Office.Interop.Outlook.OlUserPropertyType.olText, Type.Missing, Type.Missing);

                string originalValue = mailProperty.Value;
                if (!string.IsNullOrEmpty(originalValue) && originalValue.Contains(reference))
                {
                    CMSOfficeBridgeLibrary.AddInLogger.Logger.Info("Mail Filed Property already set");
                    return true;
                }

                var newValue = originalValue.Length != 0 ? string.Format("{0};{1}", originalValue, reference) : $"{CMS.Ui.Office.AddIns.OutlookConstants.MailField}:{reference}".Trim();
                mailProperty.Value = newValue;
                itemMail.Save();
                CMSOfficeBridgeLibrary.AddInLogger.Logger.Info("Setting Mail Filed Property succeeded: " + newValue);

                return true;
            }
            catch (Exception ex)
            {
                CMSOfficeBridgeLibrary.AddInLogger.Logger.Error("Setting Mail Filed Property FAILED:", ex);
                return false;
            }
            finally
            {
                if (mailProperty != null)
                {
                    Marshal.ReleaseComObject(mailProperty);
                }

                if (properties != null)
                {
                    Marshal.ReleaseComObject(properties);
                }

                if (itemMail != null)
                {
                    Marshal.ReleaseComObject(itemMail);
                }
            }
        }

        /// <summary>
        /// Moves the mail to OutlookUtil.folder by EntryID; a failed lookup or move is only logged.
        /// </summary>
        private void MoveEmail(string entryId)
        {
            Microsoft.Office.Interop.Outlook.MailItem itemMail = null;
            try
            {
                itemMail = GetMailItem(entryId);
                itemMail.Move(CMS.Ui.Office.AddIns.OutlookUtil.folder);
            }
            catch (Exception ex)
            {
                CMSOfficeBridgeLibrary.AddInLogger.Logger.Error(ex);
            }
            finally
            {
                if (itemMail != null)
                {
                    Marshal.ReleaseComObject(itemMail);
                    itemMail = null;
                }
            }
        }

        /// <summary>
        /// Selects which window supplies the mail: the open mail inspector or the main explorer
        /// list.
        /// </summary>
        private enum FileSource { MailWindow, MainListView };
        /// <summary>
        /// Files the chosen mail through OfficeUtil.File. For the results Filed or Cancelled, it
        /// writes each returned recommendation's Reference onto its mail, moves the mail when
        /// requested, and optionally posts a time entry. The bridge must respond and at least one
        /// mail must be found; otherwise the user is told and nothing happens. COM references to
        /// the inspector, explorer and selection are released in finally.
        /// </summary>
        private void OnFileEmail(FileSource fileSource)
        {
            if (OutlookApp == null)
                return;
            var proxy = new CMS.Ui.Office.AddIns.OutlookBridgeProxy();
            if (!IsEvolveRunning(proxy))
            {
                MessageBox.Show("Please ensure that Evolve is running before attempting to file an email");
                return;
            }

            Microsoft.Office.Interop.Outlook.Inspector currentInspector = null;
            Microsoft.Office.Interop.Outlook.Explorer explorer = null;
            Microsoft.Office.Interop.Outlook.Selection selection = null;
            // Failures getting the active inspector or explorer are ignored, because
            // GetSelectedMailItems accepts nulls.
            try
            {
                currentInspector = OutlookApp.ActiveInspector();
                explorer = OutlookApp.ActiveExplorer();
                if(explorer != null)
                {
                    selection = explorer.Selection;
                }
            }
            catch (Exception ex) { }

            var mailItems = GetSelectedMailItems(fileSource, currentInspector, explorer, selection);
            if (mailItems.Count == 0)
            {
                MessageBox.Show("Please make sure an email is selected before attempting to file");
                return;
            }

            try
            {

                bool moveEmail = false;
                bool combinedFileAndCost = false;
                bool.TryParse(GetConfigValue("cms.outlook.file.and.cost.enabled"), out combinedFileAndCost);

                bool searchContactForm = false;
                bool.TryParse(GetConfigValue("cms.outlook.default.search.enabled"), out searchContactForm);

                int searchAddressToUse = 8;
                Int32.TryParse(GetConfigValue("cms.outlook.default.search.count"), out searchAddressToUse);

                int searchResultCount = 2;
                Int32.TryParse(GetConfigValue("cms.outlook.default.search.result.count"), out searchResultCount);

                bool ignoreConversation = false;
                bool.TryParse(GetConfigValue("cms.outlook.default.search.ignoreconversation"), out ignoreConversation);

                var items = new Dictionary<CMS.Ui.Office.AddIns.FileMailItem, CMS.Ui.Office.AddIns.Recommendation>();
                var attachments = new List<string>();
                var searchAddressesList = new List<string>();
                // With search enabled, candidate addresses are the sender when it contains '@' and
                // each ';'-separated recipient that contains '@'. They are deduplicated and cut to
                // the configured count. Example: from a@x and to a@x;b@y, with a count of 8, gives
                // "a@x;b@y".
                if (searchContactForm)
                {
                    foreach (var item in mailItems)
                    {
                        // Doubled backslashes in the message path are collapsed, so
                        // GetDirectoryName yields the real folder for the cleanup below.
                        attachments.Add(item.MailData.Filename.Replace("\\\\", "\\"));
                        foreach (var attachment in item.MailData.Attachments)
                        {
                            attachments.Add(attachment);
                        }

                        if (item.MailData.FromEmail != "" && item.MailData.FromEmail.Contains("@"))
                        {
                            searchAddressesList.Add(item.MailData.FromEmail);
                        }

                        if (item.MailData.ToEmail != "")
                        {
                            searchAddressesList.AddRange(item.MailData.ToEmail.Split(';').Where(a => a.Contains("@")));
                        }
                    }

                    searchAddressesList = searchAddressesList.Distinct().Take(searchAddressToUse).ToList();
                }

                var searchAddresses = string.Join(";", searchAddressesList);
                var result = CMS.Ui.Office.AddIns.OfficeUtil.File(mailItems, ref items, ref moveEmail, finder, searchAddresses);

                // Cancelled is handled like Filed, so every entry that OfficeUtil.File put into
                // items is applied.
                if (result == CMS.Ui.Office.AddIns.RecommendationFilingResult.Filed || result == CMS.Ui.Office.AddIns.RecommendationFilingResult.Cancelled)
                {
                    foreach (var mailItem in items.Keys)
                    {
                        // Mail without an EntryID is skipped entirely.
                        if (!string.IsNullOrEmpty(mailItem.MailItemEntryId))
                        {
                            var recommendation = items[mailItem];
                            if (recommendation.Information.ContainsKey("Reference"))
                            {
                                SetMailFiledProperty(mailItem.MailItemEntryId, recommendation.Information["Reference"]);
                            }

                            if (CMS.Ui.Office.AddIns.OutlookUtil.folder != null)
                            {
                                if (moveEmail)
                                {
                                    MoveEmail(mailItem.MailItemEntryId);
                                }
                            }

                            // Combined cost takes the duration from the mail's EntryID stopwatch
                            // or, failing that, from the current inspector's stopwatch, stopping
                            // and removing it. The narration falls back to "Reviewing email from
                            // {0}" with the sender name, and the matter is the recommendation's
                            // Id.
                            if (combinedFileAndCost)
                            {
                                var costObject = new CMSOfficeBridgeLibrary.AddinCostObject();
                                if (emailOpenedTimes.ContainsKey(mailItem.MailItemEntryId))
                                {
                                    emailOpenedTimes[mailItem.MailItemEntryId].Stop();
                                    costObject.OpenedDuration = emailOpenedTimes[mailItem.MailItemEntryId].Elapsed;
                                    emailOpenedTimes.Remove(mailItem.MailItemEntryId);
                                }
                                else if (currentInspector != null && inspectorOpenedTimes.ContainsKey(currentInspector))
                                {
                                    inspectorOpenedTimes[currentInspector].Stop();
                                    costObject.OpenedDuration = inspectorOpenedTimes[currentInspector].Elapsed;
                                    inspectorOpenedTimes.Remove(currentInspector);
                                }

                                var costNarration = proxy.TimeEntryFormatString("filing");
                                var costTaskTypeName = proxy.TaskTypeName("filing");
                                if (string.IsNullOrEmpty(costNarration))
                                {
                                    costNarration = "Reviewing email from {0}";
                                }

                                costObject.Narration = string.Format(costNarration, mailItem.MailData.FromName);
                                costObject.MatterID = recommendation.Id;
                                costObject.TaskTypeName = costTaskTypeName;

                                proxy.NewTimeEntry(costObject);
                            }
                        }
                    }

                    // Preferences are saved through a new proxy after any filing that returned
                    // items.
                    if (items.Count > 0 && CMS.Ui.Office.AddIns.OfficeUtil.Preferences != null)
                    {
                        CMS.Ui.Office.AddIns.IOfficeOutlookBridge bridge = new CMS.Ui.Office.AddIns.OutlookBridgeProxy();
                        if (bridge == null)
                        {
                            MessageBox.Show("There is no integration with Jalravel");
                            return;
                        }

                        bridge.SavePreferences(CMS.Ui.Office.AddIns.OfficeUtil.Preferences);
                    }
                }
                else if (CMS.Ui.Office.AddIns.RecommendationFilingResult.FailedToConnect == result)
                {
                    MessageBox.Show(string.Format("Failed to file the emails. Please ensure that {0} is running.", "Practice Evolve"));
                }

                // Deletes each collected file's whole parent folder, removing the temporary
                // message and attachment copies.
                foreach (var attachment in attachments)
                {
                    var folder = System.IO.Path.GetDirectoryName(attachment);
                    if (Directory.Exists(folder))
                    {
                        Directory.Delete(folder, true);
                    }
                }
            }
            catch (Exception ex)
            {
                CMSOfficeBridgeLibrary.AddInLogger.Logger.Error(ex);
                MessageBox.Show(ex.Message);
            }
            finally
            {
                if (selection != null)
                    Marshal.ReleaseComObject(selection);
                if (explorer != null)
                    Marshal.ReleaseComObject(explorer);
                if (currentInspector != null )
                    Marshal.ReleaseComObject(currentInspector);
            }
        }

        /// <summary>
        /// Scans the default inbox from its stored sync time. When newer mail was queued, it
        /// advances that sync time to the latest received time and saves. lastReceivedDate is reset
        /// to MinValue only when a sync time exists for the inbox's EntryID; otherwise it keeps its
        /// previous value, which is saved if later than MinValue. Errors are logged.
        /// </summary>
        private void CheckDefaultFolder()
        {
            try
            {
                // Resolving the inbox by its EntryID gives a folder whose EntryID keys the sync
                // time lookup.
                var accountFolder = OutlookApp.Session.GetFolderFromID(AutofileInboxId);
                if (accountFolder != null)
                {
                    var toCheck = syncItems.SyncTimes.Find(s => s.AccountID == accountFolder.EntryID);
                    if (toCheck != null)
                    {
                        lastReceivedDate = DateTime.MinValue;
                        ScanFolder(accountFolder, toCheck.LatestTime, accountFolder.EntryID);
                    }

                    if (lastReceivedDate > DateTime.MinValue)
                    {
                        syncItems.SetSyncTime(lastReceivedDate, accountFolder.EntryID);
                        syncItems.Save();
                    }

                    if (accountFolder != null)
                    {
                        Marshal.ReleaseComObject(accountFolder);
                    }
                }
            }
            catch (Exception ex)
            {
                CMSOfficeBridgeLibrary.AddInLogger.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Newest ReceivedTime seen by ScanFolder; it starts at construction time and is reset by
        /// CheckDefaultFolder before a scan.
        /// </summary>
        private DateTime lastReceivedDate = DateTime.Now;

        /// <summary>
        /// Queues fully downloaded mail received no earlier than one minute before receivedTime,
        /// then recurses into subfolders. At the top level only subfolders named "inbox", in any
        /// case, are entered; once inside, inbox is true and every subfolder is scanned. Items for
        /// which IsSentItem returns true are skipped. Errors show a message box and stop the scan
        /// of that folder.
        /// </summary>
        private void ScanFolder(Microsoft.Office.Interop.Outlook.MAPIFolder folder, DateTime receivedTime, string accountId, bool inbox = false)
        {
            try
            {
                if (folder.DefaultItemType == Microsoft.Office.Interop.Outlook.OlItemType.olMailItem)
                {
                    var items = folder.Items;
                    // The "g" format drops seconds and follows the current culture, and the
                    // one-minute margin keeps mail from the stored minute. Example: a sync time of
                    // 09:30:45 restricts from 09:29 in short date-time form, so mail already
                    // queued may be seen again.
                    var filteredItems = items.Restrict(string.Format("[ReceivedTime] >= '{0}'", receivedTime.AddMinutes(-1).ToString("g")));
                    Marshal.ReleaseComObject(items);
                    // Outlook collections are indexed from 1 to Count inclusive.
                    for (int i = 1; i <= filteredItems.Count; i++)
                    {
                        var item = filteredItems[i];
                        if (IsSentItem(item))
                        {
                            // not user inbox
                        }
                        else
                        {
                            if (item is Microsoft.Office.Interop.Outlook.MailItem)
                            {
                                var mailItem = (Microsoft.Office.Interop.Outlook.MailItem)item;
                                if (mailItem.DownloadState == Microsoft.Office.Interop.Outlook.OlDownloadState.olFullItem)
                                {
                                    var syncItem = new CMS.Ui.Office.AddIns.Util.SyncItem();
                                    syncItem.EntryID = mailItem.EntryID;
                                    syncItem.SenderSubject = mailItem.Subject;
                                    syncItem.ReceivedTime = mailItem.ReceivedTime;
                                    syncItem.AccountID = accountId;
                                    syncItems.Add(syncItem);
                                    if (syncItem.ReceivedTime > lastReceivedDate)
                                    {
                                        lastReceivedDate = syncItem.ReceivedTime;
                                    }
                                }
                            }
                        }

                        Marshal.ReleaseComObject(item);
                    }
                }

                var folders = folder.Folders;
                for (int i = 1; i <= folders.Count; i++)
                {
                    var subFolder = folders[i];
                    if (inbox || string.Compare(subFolder.Name, "inbox", true) == 0)
                    {
                        // mail only in inbox folders
                        ScanFolder(subFolder, receivedTime, accountId, true);
                    }
                    Marshal.ReleaseComObject(subFolder);
                }

                Marshal.ReleaseComObject(folders);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
            }

        }

        /// <summary>
        /// Walks the Parent chain by late-bound reflection until an object's parent is the
        /// NameSpace, and returns the EntryID of that last object, which is the top folder of the
        /// item's store. Example: for mail in Inbox, Inbox's parent is the store root, whose parent
        /// is the NameSpace, so the root's EntryID is returned. Each parent is released after the
        /// recursion returns, and errors propagate to the caller.
        /// </summary>
        private string GetItemAccountID(object item)
        {
            var toReturn = string.Empty;
            object folder = null;
            try
            {
                folder = item.GetType().InvokeMember("Parent", BindingFlags.GetProperty, null, item, new object[] { });
                if (IsNamespace(folder))
                {
                    var folderId = item.GetType().InvokeMember("EntryID", BindingFlags.GetProperty, null, item, new object[] { });
                    if (folderId != null)
                    {
                        toReturn = folderId.ToString();
                    }
                }
                else
                {
                    toReturn = GetItemAccountID(folder);
                }
            }
            finally
            {
                if (folder != null) Marshal.ReleaseComObject(folder);
            }

            return toReturn;
        }

        private bool IsNamespace(object Folder)
        {
            if (Folder is Microsoft.Office.Interop.Outlook.NameSpace)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns true, which makes ScanFolder skip the item, when it is not mail, when Sent is
        /// false, or when Sent is true but ReceivedByName is null or empty. It returns false for
        /// sent mail with a recipient name and on any error.
        /// </summary>
        private bool IsSentItem(object item)
        {
            try
            {
                var sent = false;
                var receivedByName = string.Empty;
                if (item is Microsoft.Office.Interop.Outlook.MailItem)
                {
                    var mailItem = (Microsoft.Office.Interop.Outlook.MailItem)item;
                    sent = mailItem.Sent;
                    receivedByName = mailItem.ReceivedByName;
                }

                if (!sent)
                {
                    return true;
                }
                else
                {
                    if (sent && (receivedByName != null && receivedByName == string.Empty || receivedByName == null))
                    {
                        // sent please do not cost
                        return true;
                    }

                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        private void OnCostMailReadEmail(object sender, AddinExpress.MSO.IRibbonControl control, bool pressed)
        {
            OnCost(FileSource.MailWindow);
        }

        private void OnCost(object sender, AddinExpress.MSO.IRibbonControl control, bool pressed)
        {
            OnCost(FileSource.MainListView);
        }

        /// <summary>
        /// Posts one time entry for the first of the chosen mails. Its matter comes from
        /// MailInfoSourceID of the first conversation in its body with stored properties. Its
        /// duration comes from its EntryID stopwatch or the current inspector's stopwatch. Its
        /// narration uses the bridge's filing format with the sender name. The temporary folders of
        /// every chosen mail are then deleted.
        /// </summary>
        private void OnCost(FileSource fileSource)
        {
            if (OutlookApp == null)
                return;
            var proxy = new CMS.Ui.Office.AddIns.OutlookBridgeProxy();
            if (!IsEvolveRunning(proxy))
            {
                MessageBox.Show("Please ensure that Evolve is running before attempting to cost an email");
                return;
            }

            Microsoft.Office.Interop.Outlook.Inspector currentInspector = null;
            Microsoft.Office.Interop.Outlook.Explorer explorer = null;
            Microsoft.Office.Interop.Outlook.Selection selection = null;
            try
            {
                currentInspector = OutlookApp.ActiveInspector();
                explorer = OutlookApp.ActiveExplorer();
                if (explorer != null)
                {
                    selection = explorer.Selection;
                }
            }
            catch (Exception ex) { }

            var mailItems = GetSelectedMailItems(fileSource, currentInspector, explorer, selection);
            if (mailItems.Count == 0)
            {
                MessageBox.Show("Please make sure an email is selected before attempting to cost");
                return;
            }

            var mailItem = mailItems[0];
            var attachments = new List<string>();
            foreach (var currentMailItem in mailItems)
            {
                attachments.Add(currentMailItem.MailData.Filename.Replace("\\\\", "\\"));
                foreach (var attachment in currentMailItem.MailData.Attachments)
                {
                    attachments.Add(attachment);
                }
            }

            var conversationIds = CMS.Ui.Office.AddIns.MailItemUtil.ReadConversationIds(mailItem.MailData.Body);
            var costObject = new CMSOfficeBridgeLibrary.AddinCostObject();
            Dictionary<string, string> properties = null;
            if (conversationIds.Count > 0)
            {
                foreach (var conversationId in conversationIds)
                {
                    properties = CMS.Ui.Office.AddIns.MailItemUtil.ReadConversationProperties(conversationId);
                    if (properties != null)
                    {
                        break;
                    }
                }
            }

            // MatterID stays unset when no conversation has properties or when MailInfoSourceID is
            // not an integer.
            int matterId = -1;
            if (properties != null && properties.ContainsKey("MailInfoSourceID") && int.TryParse(properties["MailInfoSourceID"], out matterId))
            {
                costObject.MatterID = matterId;
            }

            // Stopping and removing the stopwatch means the next selection of this mail starts
            // timing from zero.
            if (emailOpenedTimes.ContainsKey(mailItem.MailItemEntryId))
            {
                emailOpenedTimes[mailItem.MailItemEntryId].Stop();
                costObject.OpenedDuration = emailOpenedTimes[mailItem.MailItemEntryId].Elapsed;
                emailOpenedTimes.Remove(mailItem.MailItemEntryId);
            }
            else if (currentInspector != null && inspectorOpenedTimes.ContainsKey(currentInspector))
            {
                inspectorOpenedTimes[currentInspector].Stop();
                costObject.OpenedDuration = inspectorOpenedTimes[currentInspector].Elapsed;
                inspectorOpenedTimes.Remove(currentInspector);
            }

            var costNarration = proxy.TimeEntryFormatString("filing");
            if (string.IsNullOrEmpty(costNarration))
            {
                costNarration = "Reviewing email from {0}";
            }

            costObject.Narration = string.Format(costNarration, mailItem.MailData.FromName);
            proxy.NewTimeEntry(costObject);

            foreach (var attachment in attachments)
            {
                var folder = System.IO.Path.GetDirectoryName(attachment);
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        #region Stopwatch
        /// <summary>
        /// Outlook passes the explorer, but the handler fetches ActiveExplorer itself, and finally
        /// releases that fetched reference.
        /// </summary>
        private void OnExplorerSelectionChange(object sender, object explorer)
        {
            try
            {
                explorer = OutlookApp.ActiveExplorer();
                var currentExplorer = explorer as Microsoft.Office.Interop.Outlook.Explorer;
                if (currentExplorer != null)
                {
                    var selection = currentExplorer.Selection;
                    OnExplorerSelectionChange(selection);
                }
            }
            catch (Exception ex) { CMSOfficeBridgeLibrary.AddInLogger.Logger.Error(string.Format("Error while Starting Stopwatch {0}", ex)); }
            finally
            {
                if (explorer != null) Marshal.ReleaseComObject(explorer);
            }
        }

        /// <summary>
        /// For the first selected mail, restarts its EntryID stopwatch and pauses the others. If
        /// the bridge then reports the mail already filed and its first conversation has a
        /// MailInfoRef, that reference is written onto it with SetMailFiledProperty. Errors are
        /// logged rather than shown.
        /// </summary>
        private void OnExplorerSelectionChange(Microsoft.Office.Interop.Outlook.Selection selection)
        {
            try
            {
                var checkFiled = false;
                bool.TryParse(GetConfigValue("cms.outlook.checkfiled"), out checkFiled);
                if (selection.Count > 0)
                {
                    var itemObj = selection[1];

                    var mailItem = itemObj as Microsoft.Office.Interop.Outlook.MailItem;
                    if (mailItem != null)
                    {
                        try
                        {
                            if (mailItem.EntryID != null)
                            {
                                this.StartStopWatchForID(mailItem.EntryID);
                            }

                            if (mailItem.ItemProperties != null)
                            {
                                var entryId = "";
                                var ids = CMS.Ui.Office.AddIns.MailItemUtil.ReadConversationIds(mailItem.Body);
                                if (ids != null && ids.Count > 0)
                                {
                                    var filedConversationId = new CMS.Ui.Office.AddIns.OutlookBridgeProxy().IsAlreadyFiled(ids, CMS.Ui.Office.AddIns.MailItemUtil.ToConversationSequenceId(mailItem));
                                    if (filedConversationId != Guid.Empty)
                                    {
                                        var conversationProperties = CMS.Ui.Office.AddIns.MailItemUtil.ReadConversationProperties(ids[0]);

                                        if (conversationProperties != null && conversationProperties.ContainsKey("MailInfoRef") && !string.IsNullOrEmpty(conversationProperties["MailInfoRef"]))
                                        {
                                            entryId = mailItem.EntryID;
                                        }
                                    }

                                    if (!string.IsNullOrEmpty(entryId))
                                    {
                                        var conversationPropertyReferences = CMS.Ui.Office.AddIns.MailItemUtil.ReadConversationProperties(ids[0]);
                                        // The item is released before SetMailFiledProperty reopens
                                        // it by EntryID, and mailItem is nulled so finally does
                                        // not release it a second time.
                                        Marshal.ReleaseComObject(mailItem);
                                        mailItem = null;
                                        SetMailFiledProperty(entryId, conversationPropertyReferences["MailInfoRef"]);
                                    }
                                }
                            }
                        }
                        catch (Exception ex) { throw ex; }
                        finally
                        {
                            if (mailItem != null) Marshal.ReleaseComObject(mailItem);
                        }

                    }
                }
            }
            catch (Exception ex) { CMSOfficeBridgeLibrary.AddInLogger.Logger.Error(string.Format("Error while reading mail item property {0}", ex)); }
        }

        /// <summary>
        /// Closing an inspector drops its stopwatch entirely, so the elapsed time for that window
        /// is discarded.
        /// </summary>
        private void adxOutlookEvents_InspectorClose(object sender, object inspector, string folderName)
        {
            try
            {
                var currentInspector = inspector as Microsoft.Office.Interop.Outlook.Inspector;
                if (currentInspector != null)
                {
                    PauseStopWatchForInspector(currentInspector, true);
                    Marshal.ReleaseComObject(currentInspector);
                    currentInspector = null;
                }
            }
            catch (Exception ex) { CMSOfficeBridgeLibrary.AddInLogger.Logger.Error(string.Format("Error while Stopping Stopwatch {0}", ex)); }
        }

        /// <summary>
        /// Deactivation pauses the inspector's stopwatch and keeps its elapsed time for a later
        /// activation or cost.
        /// </summary>
        private void adxOutlookEvents_InspectorDeactivate(object sender, object inspector, string folderName)
        {
            try
            {
                var currentInspector = inspector as Microsoft.Office.Interop.Outlook.Inspector;
                if (currentInspector != null)
                {
                    PauseStopWatchForInspector(currentInspector);
                }
            }
            catch (Exception ex) { CMSOfficeBridgeLibrary.AddInLogger.Logger.Error(string.Format("Error while Pausing Stopwatch {0}", ex)); }
        }

        /// <summary>
        /// Activation resumes this inspector's stopwatch and pauses all others, so only the focused
        /// window accumulates time.
        /// </summary>
        private void adxOutlookEvents_InspectorActivate(object sender, object inspector, string folderName)
        {
            try
            {
                var currentInspector = inspector as Microsoft.Office.Interop.Outlook.Inspector;
                if (currentInspector != null)
                {
                    StartStopWatchForInspector(currentInspector);
                }
            }
            catch (Exception ex) { CMSOfficeBridgeLibrary.AddInLogger.Logger.Error(string.Format("Error while Starting Stopwatch {0}", ex)); }
        }

        /// <summary>
        /// Starts timing for a newly opened inspector the same way activation does.
        /// </summary>
        private void OnNewInspector(Microsoft.Office.Interop.Outlook.Inspector Inspector)
        {
            StartStopWatchForInspector(Inspector);
        }

        /// <summary>
        /// Reading time per mail EntryID, driven by explorer selection; at most one runs at a time,
        /// because starting one stops the rest.
        /// </summary>
        private Dictionary<string, Stopwatch> emailOpenedTimes;
        /// <summary>
        /// Time per open Inspector, used as the fallback duration when no EntryID stopwatch exists
        /// for the mail being costed.
        /// </summary>
        private Dictionary<Microsoft.Office.Interop.Outlook.Inspector, Stopwatch> inspectorOpenedTimes;
        private void StartStopWatchForInspector(Microsoft.Office.Interop.Outlook.Inspector inspector)
        {
            if (inspector == null)
            {
                return;
            }

            // stop all other mail item timers
            foreach (var timer in inspectorOpenedTimes.Where(kvp => kvp.Key != inspector).Select(kvp => kvp.Value))
            {
                timer.Stop();
            }

            // start this mail item timer
            if (!inspectorOpenedTimes.ContainsKey(inspector))
            {
                inspectorOpenedTimes[inspector] = new Stopwatch();
            }

            // Start resumes rather than resets, so repeated activations accumulate into one total.
            inspectorOpenedTimes[inspector].Start();
        }

        /// <summary>
        /// A missing entry is created first, so pausing an unknown inspector leaves a stopped zero
        /// entry, and removing one is harmless.
        /// </summary>
        private void PauseStopWatchForInspector(Microsoft.Office.Interop.Outlook.Inspector inspector, bool remove = false)
        {
            if (inspector == null)
            {
                return;
            }

            if (!inspectorOpenedTimes.ContainsKey(inspector))
            {
                inspectorOpenedTimes[inspector] = new Stopwatch();
            }

            if (remove)
            {
                inspectorOpenedTimes.Remove(inspector);
            }
            else
            {
                inspectorOpenedTimes[inspector].Stop();
            }
        }

        private void StartStopWatchForID(string id)
        {
            if (id == null)
            {
                return;
            }

            // stop all other mail item timers
            foreach (var timer in emailOpenedTimes.Where(kvp => kvp.Key != id).Select(kvp => kvp.Value))
            {
                timer.Stop();
            }

            // start this mail item timer
            if (!emailOpenedTimes.ContainsKey(id))
            {
                emailOpenedTimes[id] = new Stopwatch();
            }

            // Start resumes an existing stopwatch, so returning to a mail adds to its earlier
            // time.
            emailOpenedTimes[id].Start();
        }

        /// <summary>
        /// Pauses the stopwatch for an EntryID and creates a stopped zero entry if none exists.
        /// </summary>
        private void StopStopWatchForID(string id)
        {
            if (id == null)
            {
                return;
            }

            if (!emailOpenedTimes.ContainsKey(id))
            {
                emailOpenedTimes[id] = new Stopwatch();
            }

            emailOpenedTimes[id].Stop();
        }
        #endregion
    }
}
