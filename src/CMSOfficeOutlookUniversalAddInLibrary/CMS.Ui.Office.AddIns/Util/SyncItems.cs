/*
 * Keeps, as XML in the roaming application-data folder, the incoming emails waiting to be filed
 * and the last synchronised time of each account. Accounts are keyed by their Inbox EntryID. Add
 * skips EntryIDs already listed and raises NewMailReceived only for new ones. Save writes the
 * whole object and Load copies the saved lists into this instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace CMS.Ui.Office.AddIns.Util
{
    public class SyncItem
    {
        public string EntryID { get; set; }
        public string SenderSubject { get; set; }
        public DateTime ReceivedTime { get; set; }
        public string AccountID { get; set; }
    }

    public class SyncTime
    {
        // the EntryID of the account's Inbox
        public string AccountID { get; set; }
        public DateTime LatestTime { get; set; }
    }

    /// <summary>The incoming emails waiting to be filed, and each account's last synchronised time.</summary>
    public class SyncItems
    {
        /// <summary>
        /// Not serialized, so the path stays whatever this instance holds.
        /// </summary>
        [XmlIgnore]
        public string FileName { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jalravel", "SyncItems.xml");

        public List<SyncItem> Items { get; set; } = new List<SyncItem>();

        public List<SyncTime> SyncTimes { get; set; } = new List<SyncTime>();

        /// <summary>
        /// XmlSerializer writes only public properties, so this event is never saved, and Load
        /// keeps the current subscribers.
        /// </summary>
        public event EventHandler<SyncItem> NewMailReceived;

        public void Add(SyncItem item)
        {
            // A duplicate EntryID is ignored and raises no event.
            if (Items.Exists(i => i.EntryID == item.EntryID))
            {
                return;
            }

            Items.Add(item);
            NewMailReceived?.Invoke(this, item);
        }

        public void Remove(string entryId)
        {
            // Removes every entry with that EntryID; an unknown id changes nothing.
            Items.RemoveAll(i => i.EntryID == entryId);
        }

        public void SetSyncTime(DateTime time, string accountId)
        {
            // Updates the account's entry when one exists and adds one otherwise, so each account
            // id appears at most once.
            var syncTime = SyncTimes.Find(s => s.AccountID == accountId);
            if (syncTime == null)
            {
                SyncTimes.Add(new SyncTime { AccountID = accountId, LatestTime = time });
            }
            else
            {
                syncTime.LatestTime = time;
            }
        }

        /// <summary>
        /// Gives every account the same time, keyed by the EntryID of its delivery store's Inbox.
        /// Each COM object is released within the loop.
        /// </summary>
        public void InitializeSyncTimesAccounts(DateTime time, Microsoft.Office.Interop.Outlook._Application application)
        {
            var accounts = application.Session.Accounts;
            for (int i = 1; i <= accounts.Count; i++)
            {
                var account = accounts[i];
                var store = account.DeliveryStore;
                var inbox = store.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderInbox);
                SetSyncTime(time, inbox.EntryID);
                Marshal.ReleaseComObject(inbox);
                Marshal.ReleaseComObject(store);
                Marshal.ReleaseComObject(account);
            }

            Marshal.ReleaseComObject(accounts);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            // StreamWriter truncates the existing file, so each save replaces the previous one.
            using (var writer = new StreamWriter(FileName))
            {
                new XmlSerializer(typeof(SyncItems)).Serialize(writer, this);
            }
        }

        public void Load()
        {
            try
            {
                // Copying the lists rather than replacing this object keeps FileName and the event
                // handlers. A missing or unreadable file is only logged, and the current lists
                // stay as they are.
                using (var reader = new StreamReader(FileName))
                {
                    var loaded = (SyncItems)new XmlSerializer(typeof(SyncItems)).Deserialize(reader);
                    Items = loaded.Items;
                    SyncTimes = loaded.SyncTimes;
                }
            }
            catch (Exception ex)
            {
                CMSOfficeBridgeLibrary.AddInLogger.Logger.Error(ex);
            }
        }
    }
}
