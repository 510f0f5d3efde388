// Stand-in for Outlook itself: one mailbox kept in memory (folders with their mails, the explorer
// and its selection, inspectors), driven by the host's user actions, with the events the add-in and
// Add-in Express listen to.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Outlook
{
    public class OutlookApplication : Application, NameSpace, Inspectors
    {
        private static readonly Dictionary<OlDefaultFolders, string> DefaultFolderNames = new Dictionary<OlDefaultFolders, string>
        {
            { OlDefaultFolders.olFolderInbox, "Inbox" },
            { OlDefaultFolders.olFolderSentMail, "Sent Items" },
            { OlDefaultFolders.olFolderDrafts, "Drafts" },
        };

        public OutlookApplication(string userName, string address)
        {
            UserName = userName;
            Address = address;
            Mailbox = new OutlookFolder(this, null, address);
            foreach (var name in DefaultFolderNames.Values.Concat(new[] { "Archive" }))
            {
                Mailbox.Subfolders.Add(new OutlookFolder(this, Mailbox, name));
            }

            Explorer = new OutlookExplorer(this);
        }

        public string UserName { get; }
        public string Address { get; }
        public OutlookFolder Mailbox { get; }
        public OutlookExplorer Explorer { get; }
        public OutlookInspector Inspector { get; private set; }

        // what Add-in Express listens to
        public event Action<string> NewMailEx;
        public event Action<OutlookExplorer> SelectionChange;
        public event Action<OutlookInspector> InspectorActivate;
        public event Action<OutlookInspector> InspectorDeactivate;
        public event Action<OutlookInspector> InspectorClose;
        public event Action SyncEnd;
        private event ApplicationEvents_11_ItemSendEventHandler itemSend;
        private event InspectorsEvents_NewInspectorEventHandler newInspector;

        /// <summary>
        /// Only Inbox, Sent Items and Drafts are known; any other folder type throws
        /// KeyNotFoundException, where Outlook returns the matching default folder.
        /// </summary>
        public OutlookFolder DefaultFolder(OlDefaultFolders type) => Mailbox.Subfolder(DefaultFolderNames[type]);

        public IEnumerable<OutlookFolder> AllFolders() => Mailbox.AllFolders();

        public OutlookMailItem Deliver(string fromName, string fromAddress, string subject, string body, params string[] attachments)
        {
            var mail = new OutlookMailItem(this) { Subject = subject, Body = body, SenderName = fromName, SenderEmailAddress = fromAddress, ReceivedByName = UserName, Sent = true };
            mail.Recipients.Add(new OutlookRecipient(UserName, Address));
            mail.Attachments.AddRange(attachments.Select(a => new OutlookAttachment(a)));
            mail.SentOn = mail.ReceivedTime = DateTime.Now;
            DefaultFolder(OlDefaultFolders.olFolderInbox).Add(mail);
            NewMailEx?.Invoke(mail.EntryID);
            return mail;
        }

        public OutlookMailItem Compose(string to, string subject, string body)
        {
            var mail = new OutlookMailItem(this) { Subject = subject, Body = body, SenderName = UserName, SenderEmailAddress = Address };
            // Each recipient takes the address as typed for both its name and its address, with
            // none of the address-book resolution Outlook performs.
            mail.Recipients.AddRange(to.Split(';').Select(a => new OutlookRecipient(a.Trim(), a.Trim())));
            Open(mail);
            return mail;
        }

        public void Select(params OutlookMailItem[] mails)
        {
            Explorer.Selected = mails.ToList();
            SelectionChange?.Invoke(Explorer);
        }

        public void Open(OutlookMailItem mail)
        {
            // Only one inspector exists at a time, so opening a mail first closes the open one,
            // whereas Outlook keeps several inspectors open side by side.
            Close();
            Inspector = new OutlookInspector(mail);
            newInspector?.Invoke((Inspector)ComObject.Wrap(Inspector));
            InspectorActivate?.Invoke(Inspector);
        }

        public void Close()
        {
            if (Inspector != null)
            {
                InspectorDeactivate?.Invoke(Inspector);
                InspectorClose?.Invoke(Inspector);
                Inspector = null;
            }
        }

        public void EndSync() => SyncEnd?.Invoke();

        /// <summary>Sends a composed mail: ItemSend may cancel it, else its sent copy is stored.</summary>
        public bool Send(OutlookMailItem mail)
        {
            var cancel = false;
            itemSend?.Invoke(ComObject.Wrap(mail), ref cancel);
            if (cancel)
            {
                return false;
            }

            if (Inspector?.Item == mail)
            {
                Close();
            }

            mail.Parent?.Items.Remove(mail);
            mail.Sent = true;
            mail.SentOn = DateTime.Now;
            (mail.SaveSentMessageFolder ?? DefaultFolder(OlDefaultFolders.olFolderSentMail)).Add(mail);
            return true;
        }

        NameSpace _Application.Session => this;
        Inspectors _Application.Inspectors => this;
        Explorer _Application.ActiveExplorer() => Explorer;
        Inspector _Application.ActiveInspector() => Inspector;

        event ApplicationEvents_11_ItemSendEventHandler ApplicationEvents_11_Event.ItemSend
        {
            add { itemSend += value; }
            remove { itemSend -= value; }
        }

        event InspectorsEvents_NewInspectorEventHandler Inspectors.NewInspector
        {
            add { newInspector += value; }
            remove { newInspector -= value; }
        }

        Accounts NameSpace.Accounts => new OutlookList(new[] { Mailbox });
        MAPIFolder NameSpace.GetDefaultFolder(OlDefaultFolders type) => DefaultFolder(type);

        dynamic NameSpace.GetItemFromID(string entryId, object store)
        {
            return AllFolders().SelectMany(f => f.Items).FirstOrDefault(m => m.EntryID == entryId) ?? throw new COMException("The item could not be found.");
        }

        MAPIFolder NameSpace.GetFolderFromID(string entryId, object store)
        {
            return AllFolders().FirstOrDefault(f => f.EntryID == entryId) ?? throw new COMException("The folder could not be found.");
        }
    }

    public class OutlookFolder : MAPIFolder, Account, Store
    {
        private readonly OutlookApplication application;

        public OutlookFolder(OutlookApplication application, OutlookFolder parent, string name)
        {
            this.application = application;
            Parent = parent;
            Name = name;
        }

        // a folder keeps its EntryID from one start to the next
        public string EntryID => BitConverter.ToString(Encoding.UTF8.GetBytes(Path)).Replace("-", string.Empty);
        public string Path => (Parent == null ? string.Empty : Parent.Path + "/") + Name;
        public string Name { get; }
        public OutlookFolder Parent { get; }
        public List<OutlookFolder> Subfolders { get; } = new List<OutlookFolder>();
        public List<OutlookMailItem> Items { get; } = new List<OutlookMailItem>();
        public event ItemsEvents_ItemAddEventHandler ItemAdd;

        public OutlookFolder Subfolder(string name) => Subfolders.FirstOrDefault(f => string.Compare(f.Name, name, true) == 0);

        public IEnumerable<OutlookFolder> AllFolders() => new[] { this }.Concat(Subfolders.SelectMany(f => f.AllFolders()));

        public void Add(OutlookMailItem mail)
        {
            mail.Parent?.Items.Remove(mail);
            mail.Parent = this;
            mail.Save();
            Items.Add(mail);
            ItemAdd?.Invoke(ComObject.Wrap(mail));
        }

        OlItemType MAPIFolder.DefaultItemType => OlItemType.olMailItem;
        dynamic MAPIFolder.Parent => (object)Parent ?? application;
        Items MAPIFolder.Items => new OutlookItems(this, Items);
        Folders MAPIFolder.Folders => new OutlookList(Subfolders);
        Store Account.DeliveryStore => this;
        MAPIFolder Store.GetDefaultFolder(OlDefaultFolders type) => application.DefaultFolder(type);
    }

    public class OutlookItems : Items
    {
        private readonly OutlookFolder folder;
        private readonly List<OutlookMailItem> items;
        private List<OutlookMailItem> found;

        public OutlookItems(OutlookFolder folder, IEnumerable<OutlookMailItem> items)
        {
            this.folder = folder;
            this.items = items.ToList();
        }

        public int Count => items.Count;
        public dynamic this[int index] => items[index - 1];

        public dynamic Find(string filter)
        {
            found = items.Where(m => Matches(m, filter)).ToList();
            return FindNext();
        }

        public dynamic FindNext()
        {
            var next = found?.FirstOrDefault();
            found?.Remove(next);
            return next;
        }

        public Items Restrict(string filter) => new OutlookItems(folder, items.Where(m => Matches(m, filter)));

        public event ItemsEvents_ItemAddEventHandler ItemAdd
        {
            add { folder.ItemAdd += value; }
            remove { folder.ItemAdd -= value; }
        }

        // [Field] op 'value' clauses joined by And; Find writes dates "dd-MM-yyyy HH:mm", Restrict in the culture's "g"
        private static bool Matches(OutlookMailItem mail, string filter)
        {
            // Text between clauses, such as And, Or or Not, is skipped, so every clause found must
            // hold; Outlook evaluates the full filter syntax.
            foreach (Match clause in Regex.Matches(filter, @"\[(\w+)\]\s*(>=|<=|<>|=|>|<)\s*'((?:[^']|'')*)'"))
            {
                var value = clause.Groups[3].Value.Replace("''", "'");
                int compared;
                if (clause.Groups[1].Value == "Subject")
                {
                    compared = string.Compare(mail.Subject ?? string.Empty, value, true);
                }
                else
                {
                    if (!DateTime.TryParseExact(value, "dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    {
                        date = DateTime.Parse(value, CultureInfo.CurrentCulture);
                    }

                    // Any field other than Subject and SentOn is compared with ReceivedTime.
                    compared = (clause.Groups[1].Value == "SentOn" ? mail.SentOn : mail.ReceivedTime).CompareTo(date);
                }

                var op = clause.Groups[2].Value;
                if (!(op.Contains("=") && compared == 0 || op.Contains(">") && compared > 0 || op.Contains("<") && compared < 0))
                {
                    return false;
                }
            }

            return true;
        }
    }

    public class OutlookMailItem : MailItem, ItemProperties
    {
        private readonly OutlookApplication application;

        public OutlookMailItem(OutlookApplication application)
        {
            this.application = application;
        }

        public string EntryID { get; private set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string SenderName { get; set; }
        public string SenderEmailAddress { get; set; }
        public string ReceivedByName { get; set; }
        public DateTime ReceivedTime { get; set; }
        public DateTime SentOn { get; set; }
        public DateTime LastModificationTime { get; set; } = DateTime.Now;
        public bool Sent { get; set; }
        public OutlookFolder Parent { get; set; }
        public OutlookFolder SaveSentMessageFolder { get; set; }
        public List<OutlookRecipient> Recipients { get; } = new List<OutlookRecipient>();
        public List<OutlookAttachment> Attachments { get; } = new List<OutlookAttachment>();
        public Dictionary<string, object> UserProperties { get; } = new Dictionary<string, object>();
        public string To => string.Join("; ", Recipients.Select(r => r.Name));

        public void Save()
        {
            if (EntryID == null)
            {
                EntryID = Guid.NewGuid().ToString("N").ToUpper();
                if (Parent == null)
                {
                    Parent = application.DefaultFolder(OlDefaultFolders.olFolderDrafts);
                    Parent.Items.Add(this);
                }
            }

            LastModificationTime = DateTime.Now;
        }

        public void SaveAs(string path, object type)
        {
            // The type argument is ignored and a short text of headers and body is written, unlike
            // Outlook, which writes the format the type names.
            File.WriteAllText(path, $"From: {SenderName} <{SenderEmailAddress}>\r\nTo: {To}\r\nSubject: {Subject}\r\n\r\n{Body}");
        }

        public void Move(MAPIFolder folder) => ((OutlookFolder)folder).Add(this);

        /// <summary>
        /// The type, folder-field and format arguments are ignored; a new property starts as an
        /// empty string and an existing one keeps its value.
        /// </summary>
        public ItemProperty Add(string name, OlUserPropertyType type, object addToFolderFields, object displayFormat)
        {
            if (!UserProperties.ContainsKey(name))
            {
                UserProperties[name] = string.Empty;
            }

            return new OutlookItemProperty(this, name);
        }

        /// <summary>
        /// Every item reports a full download, while Outlook can report header-only items.
        /// </summary>
        OlDownloadState _MailItem.DownloadState => OlDownloadState.olFullItem;
        dynamic _MailItem.Parent => Parent;
        ItemProperties _MailItem.ItemProperties => this;
        Recipients _MailItem.Recipients => new OutlookList(Recipients);
        Attachments _MailItem.Attachments => new OutlookList(Attachments);
        MAPIFolder _MailItem.SaveSentMessageFolder { set { SaveSentMessageFolder = (OutlookFolder)value; } }
    }

    public class OutlookItemProperty : ItemProperty
    {
        private readonly OutlookMailItem mail;
        private readonly string name;

        public OutlookItemProperty(OutlookMailItem mail, string name)
        {
            this.mail = mail;
            this.name = name;
        }

        public dynamic Value
        {
            get { return mail.UserProperties[name]; }
            set { mail.UserProperties[name] = value; }
        }
    }

    public class OutlookRecipient : Recipient
    {
        public OutlookRecipient(string name, string address)
        {
            Name = name;
            Address = address;
        }

        public string Name { get; }
        public string Address { get; }
    }

    public class OutlookAttachment : Attachment
    {
        public OutlookAttachment(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; }

        /// <summary>
        /// The file name, not any content, is written to the path, where Outlook writes the
        /// attachment's data.
        /// </summary>
        public void SaveAsFile(string path) => File.WriteAllText(path, FileName);
    }

    public class OutlookExplorer : Explorer
    {
        private readonly OutlookApplication application;

        public OutlookExplorer(OutlookApplication application)
        {
            this.application = application;
        }

        public List<OutlookMailItem> Selected { get; set; } = new List<OutlookMailItem>();

        NameSpace Explorer.Session => application;
        Selection Explorer.Selection => new OutlookList(Selected);
    }

    public class OutlookInspector : Inspector
    {
        public OutlookInspector(OutlookMailItem item)
        {
            Item = item;
        }

        public OutlookMailItem Item { get; }

        dynamic Inspector.CurrentItem => Item;
    }

    public class OutlookList : Folders, Selection, Recipients, Attachments, Accounts
    {
        private readonly IList items;

        public OutlookList(IList items)
        {
            this.items = items;
        }

        public int Count => items.Count;
        public dynamic this[int index] => items[index - 1];
        MAPIFolder Folders.this[int index] => (MAPIFolder)items[index - 1];
        Recipient Recipients.this[int index] => (Recipient)items[index - 1];
        Attachment Attachments.this[int index] => (Attachment)items[index - 1];
        Account Accounts.this[int index] => (Account)items[index - 1];
    }
}
