/*
 * Takes a snapshot of an Outlook mail at construction. It saves the message as a .msg file and its
 * attachments into a new temporary folder, and copies the sender, recipients and body into
 * strings, so filing can work from files and text. Only the EntryID is kept for finding the live
 * item again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace CMS.Ui.Office.AddIns
{
    /// <summary>An email to file or cost: its EntryID and its data, saved to a temporary folder.</summary>
    public class FileMailItem
    {
        public FileMailItem(Microsoft.Office.Interop.Outlook.MailItem mailItem)
        {
            MailItemEntryId = mailItem.EntryID;
            MailData = new MailData(mailItem);
        }

        public string MailItemEntryId { get; }

        public MailData MailData { get; }
    }

    public class MailData
    {
        public MailData(Microsoft.Office.Interop.Outlook.MailItem mailItem)
        {
            // A new GUID folder per instance keeps two emails with the same subject from
            // overwriting each other's files. Nothing here deletes the folder.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            // Characters that are invalid in file names are dropped from the subject, so "Re:
            // Q3/Plan?" becomes "Re Q3Plan". A missing or emptied subject gives "Email.msg".
            var name = new string((mailItem.Subject ?? string.Empty).Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim();
            Filename = Path.Combine(folder, MailItemUtil.GetValidFileName(folder.Length, (name.Length == 0 ? "Email" : name) + ".msg"));
            mailItem.SaveAs(Filename, Type.Missing);
            Attachments = MailItemUtil.SaveAttachments(mailItem, folder);
            FromName = mailItem.SenderName;
            // A null sender address becomes an empty string, so callers can join it without a null
            // check.
            FromEmail = mailItem.SenderEmailAddress ?? string.Empty;
            Body = mailItem.Body;
            var names = new List<string>();
            var addresses = new List<string>();
            var recipients = mailItem.Recipients;
            // Recipients are counted from 1. Names and addresses are joined with ';' in the same
            // order, so two recipients give "A;B" in each. Each recipient is released right after
            // it is read.
            for (int i = 1; i <= recipients.Count; i++)
            {
                var recipient = recipients[i];
                names.Add(recipient.Name);
                addresses.Add(recipient.Address);
                Marshal.ReleaseComObject(recipient);
            }

            Marshal.ReleaseComObject(recipients);
            ToName = string.Join(";", names);
            ToEmail = string.Join(";", addresses);
        }

        public string Filename { get; }
        public List<string> Attachments { get; }
        public string FromName { get; }
        public string FromEmail { get; }
        public string ToName { get; }
        public string ToEmail { get; }
        public string Body { get; }
    }
}
