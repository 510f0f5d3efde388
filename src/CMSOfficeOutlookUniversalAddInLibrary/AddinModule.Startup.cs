/*
 * Finds the configured archive folder and the Sent Items folder when the ribbon starts up, stores
 * both in OutlookUtil's static fields, and then wires the send, new-inspector and sent-item-added
 * events. FindFolder walks a folder path from the mailbox root one segment at a time. It releases
 * each COM folder it passes over and keeps only the match for the next step.
 */
using System;
using System.Runtime.InteropServices;

namespace CMSOfficeOutlookUniversalAddInLibrary
{
    public partial class AddinModule
    {
        // kept referenced so that its ItemAdd stays wired
        private Microsoft.Office.Interop.Outlook.Items sentItems;

        /// <summary>
        /// One try covers every step, so the first exception is logged and the steps after it never
        /// run. For example, if FindFolder throws, no event handlers get wired.
        /// </summary>
        private void OnStartupRibbonComplete(object sender, AddinExpress.MSO.IRibbonUI ribbon)
        {
            try
            {
                var session = OutlookApp.Session;
                CMS.Ui.Office.AddIns.OutlookUtil.folder = FindFolder(session, GetConfigValue("cms.outlook.archive.folder"));
                CMS.Ui.Office.AddIns.OutlookUtil.sendandfile = session.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderSentMail);
                ((Microsoft.Office.Interop.Outlook.ApplicationEvents_11_Event)OutlookApp).ItemSend += OnBeforeItemSend;
                OutlookApp.Inspectors.NewInspector += OnNewInspector;
                sentItems = CMS.Ui.Office.AddIns.OutlookUtil.sendandfile.Items;
                sentItems.ItemAdd += OnSent;
            }
            catch (Exception ex)
            {
                CMSOfficeBridgeLibrary.AddInLogger.Logger.Error(ex);
            }
        }

        // a folder path under the mailbox root, such as "Archive" or "Inbox\Filed"
        private Microsoft.Office.Interop.Outlook.MAPIFolder FindFolder(Microsoft.Office.Interop.Outlook.NameSpace session, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            // The Inbox's parent is the mailbox root, where the path starts; the first pass of the
            // loop releases this root.
            var folder = session.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderInbox).Parent as Microsoft.Office.Interop.Outlook.MAPIFolder;
            // Backslash and slash both separate segments: "Inbox/Filed" looks for Inbox under the
            // root and then Filed under Inbox. A trailing separator leaves an empty segment, which
            // matches no folder.
            foreach (var name in path.Split('\\', '/'))
            {
                var folders = folder.Folders;
                Microsoft.Office.Interop.Outlook.MAPIFolder found = null;
                // COM collections start at 1. The loop stops at the first case-insensitive name
                // match.
                for (int i = 1; i <= folders.Count && found == null; i++)
                {
                    var subFolder = folders[i];
                    if (string.Compare(subFolder.Name, name, true) == 0)
                    {
                        found = subFolder;
                    }
                    else
                    {
                        // Non-matching subfolders are released at once. The match survives because
                        // it becomes the parent for the next segment.
                        Marshal.ReleaseComObject(subFolder);
                    }
                }

                Marshal.ReleaseComObject(folders);
                Marshal.ReleaseComObject(folder);
                folder = found;
                // Any missing segment logs the whole path and gives null, so OutlookUtil.folder
                // stays null.
                if (folder == null)
                {
                    CMSOfficeBridgeLibrary.AddInLogger.Logger.WarnFormat("Archive folder {0} not found", path);
                    return null;
                }
            }

            return folder;
        }
    }
}
