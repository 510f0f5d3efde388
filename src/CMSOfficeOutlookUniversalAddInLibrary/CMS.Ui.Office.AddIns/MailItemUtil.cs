/*
 * Keeps per-conversation state on disk under the user's roaming application data: one XML file of
 * key/value properties per conversation id, and, per conversation, one folder per email sequence
 * that files are copied into. Conversation ids are found in email bodies by pattern.
 * ToConversationSequenceId turns an email's send time, sender and subject into the sequence folder
 * name. SaveAttachments writes an email's attachments into a folder, shortening names to fit the
 * path limit and numbering repeats. Reading properties and copying into a sequence log failures
 * and return null or false, while RegisterConversation and SaveAttachments let exceptions reach
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace CMS.Ui.Office.AddIns
{
    /// <summary>Evolve conversations: an email carries its conversation's id as [EVOLVE:guid] in its body.</summary>
    public static class MailItemUtil
    {
        /// <summary>
        /// The path length limit GetValidFileName works to; the room left for a name is this minus
        /// the folder length and one separator.
        /// </summary>
        private const int MaxPath = 260;

        /// <summary>
        /// Holds both the &lt;id&gt;.xml property files and the &lt;id&gt;/&lt;sequence&gt;
        /// folders.
        /// </summary>
        public static string ConversationsFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jalravel", "Conversations");

        public static List<Guid> ReadConversationIds(string body)
        {
            // A null body is read as empty and gives an empty list. Only the hyphenated 8-4-4-4-12
            // hex form inside [EVOLVE:...] matches, so Guid.Parse never sees malformed text such
            // as [EVOLVE:not-a-guid], which is skipped rather than throwing. Upper- and lower-case
            // spellings of one id parse to equal Guids and are merged by Distinct.
            return Regex.Matches(body ?? string.Empty, @"\[EVOLVE:([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})\]")
                .Cast<Match>().Select(m => Guid.Parse(m.Groups[1].Value)).Distinct().ToList();
        }

        /// <summary>
        /// True only when the properties file exists; a sequence folder alone does not count.
        /// </summary>
        public static bool IsConversationFilename(Guid conversationId)
        {
            return File.Exists(ConversationFilename(conversationId));
        }

        public static Dictionary<string, string> ReadConversationProperties(Guid conversationId)
        {
            try
            {
                // An unknown conversation and a failed read both give null, so callers cannot tell
                // them apart.
                if (!IsConversationFilename(conversationId))
                {
                    return null;
                }

                // A repeated key makes ToDictionary throw, and so does a property without a key
                // attribute; both end in the catch below and give null.
                return XDocument.Load(ConversationFilename(conversationId)).Root.Elements("property")
                    .ToDictionary(p => (string)p.Attribute("key"), p => (string)p.Attribute("value"));
            }
            catch (Exception ex)
            {
                CMSOfficeBridgeLibrary.AddInLogger.Logger.Error(ex);
                return null;
            }
        }

        public static void RegisterConversation(Guid conversationId, Dictionary<string, string> properties)
        {
            Directory.CreateDirectory(ConversationsFolder);
            // Null values are stored as empty strings, since an XAttribute cannot take a null
            // value, so they read back as "" rather than null. Save replaces any earlier file for
            // the same id.
            new XDocument(new XElement("properties", properties.Select(p => new XElement("property", new XAttribute("key", p.Key), new XAttribute("value", p.Value ?? string.Empty)))))
                .Save(ConversationFilename(conversationId));
        }

        // the same for every copy of one email: when it was sent, by whom, about what
        public static string ToConversationSequenceId(Microsoft.Office.Interop.Outlook.MailItem mailItem)
        {
            using (var md5 = MD5.Create())
            {
                // MD5 serves only as a short fingerprint of sender and subject.
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(mailItem.SenderEmailAddress + "|" + mailItem.Subject));
                // The send time is taken in UTC so that copies seen in different time zones agree.
                // The result is 14 digits of time followed by the first 4 hash bytes as 8
                // uppercase hex digits, 22 characters in all.
                return string.Format("{0:yyyyMMddHHmmss}{1}", mailItem.SentOn.ToUniversalTime(), BitConverter.ToString(hash, 0, 4).Replace("-", string.Empty));
            }
        }

        // shortens the name, keeping its extension, so that the folder and the name stay within MAX_PATH
        public static string GetValidFileName(int folderLength, string name)
        {
            // Worked case: with a folder of 246 characters, room is 260 - 246 - 1 = 13, so "Offer
            // for 4 High Street.msg" (27 characters) keeps 13 - 4 = 9 base characters and becomes
            // "Offer for.msg".
            var room = MaxPath - folderLength - 1;
            if (name.Length <= room)
            {
                return name;
            }

            var extension = Path.GetExtension(name);
            // Math.Max keeps at least one base character, so when the room is smaller than the
            // extension plus one, the result is longer than the room.
            return Path.GetFileNameWithoutExtension(name).Substring(0, Math.Max(room - extension.Length, 1)) + extension;
        }

        public static List<string> ToMailDataAttachments(Microsoft.Office.Interop.Outlook.MailItem mailItem, List<string> attachmentNames)
        {
            // A fresh folder per call keeps names from different emails apart.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            return SaveAttachments(mailItem, folder);
        }

        public static bool CreateConversationSequence(Guid conversationId, string filename, string sequenceId)
        {
            // Copies the file into the conversation's sequence folder and returns whether the copy
            // is there.
            return CopyToSequence(conversationId, filename, sequenceId);
        }

        public static bool CreateConversationSequenceAttachment(Guid conversationId, string filename, string sequenceId)
        {
            return CopyToSequence(conversationId, filename, sequenceId);
        }

        internal static List<string> SaveAttachments(Microsoft.Office.Interop.Outlook.MailItem mailItem, string folder)
        {
            var files = new List<string>();
            var attachments = mailItem.Attachments;
            // Outlook collections are indexed from 1.
            for (int i = 1; i <= attachments.Count; i++)
            {
                var attachment = attachments[i];
                var file = Path.Combine(folder, GetValidFileName(folder.Length, attachment.FileName));
                // The first repeat of a name becomes "name (2).ext", the next "name (3).ext". The
                // suffix length is reserved before shortening, so the suffix is never cut off.
                for (var copy = 2; File.Exists(file); copy++)
                {
                    var suffix = string.Format(" ({0})", copy);
                    var name = GetValidFileName(folder.Length + suffix.Length, attachment.FileName);
                    file = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + suffix + Path.GetExtension(name));
                }

                attachment.SaveAsFile(file);
                files.Add(file);
                // Each attachment's COM reference is released once it is saved, and the collection
                // is released after the loop.
                Marshal.ReleaseComObject(attachment);
            }

            Marshal.ReleaseComObject(attachments);
            return files;
        }

        private static string ConversationFilename(Guid conversationId)
        {
            // The Guid's default string form gives
            // <ConversationsFolder>/<lowercase-hyphenated-id>.xml.
            return Path.Combine(ConversationsFolder, conversationId + ".xml");
        }

        private static bool CopyToSequence(Guid conversationId, string filename, string sequenceId)
        {
            try
            {
                // Conversations/<conversation id>/<sequence id>; the existence of this folder is
                // what marks the email as filed in that conversation.
                var folder = Path.Combine(ConversationsFolder, conversationId.ToString(), sequenceId);
                Directory.CreateDirectory(folder);
                var target = Path.Combine(folder, Path.GetFileName(filename));
                // Overwriting lets the same file be copied in again without failing.
                File.Copy(filename, target, true);
                return File.Exists(target);
            }
            catch (Exception ex)
            {
                CMSOfficeBridgeLibrary.AddInLogger.Logger.Error(ex);
                return false;
            }
        }
    }
}
