/*
 * Finds an Outlook mail by its EntryID through the session of the application it was built with.
 * Any lookup exception, such as an unknown id, is logged and gives null. An item that is not a
 * MailItem also gives null, through the as cast.
 */
using System;

namespace CMSOfficeOutlookUniversalAddInLibrary
{
    public class OutlookItemFinder
    {
        private readonly Microsoft.Office.Interop.Outlook._Application application;

        public OutlookItemFinder(Microsoft.Office.Interop.Outlook._Application application)
        {
            this.application = application;
        }

        public Microsoft.Office.Interop.Outlook.MailItem FindMailItem(string entryId)
        {
            try
            {
                return application.Session.GetItemFromID(entryId, Type.Missing) as Microsoft.Office.Interop.Outlook.MailItem;
            }
            catch (Exception ex)
            {
                CMSOfficeBridgeLibrary.AddInLogger.Logger.Error(ex);
                return null;
            }
        }
    }
}
