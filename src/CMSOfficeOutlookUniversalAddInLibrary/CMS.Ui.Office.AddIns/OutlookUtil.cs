namespace CMS.Ui.Office.AddIns
{
    public static class OutlookUtil
    {
        // the archive folder (cms.outlook.archive.folder), null when unset
        public static Microsoft.Office.Interop.Outlook.MAPIFolder folder;

        // where sent emails are saved
        public static Microsoft.Office.Interop.Outlook.MAPIFolder sendandfile;
    }

    public static class OutlookConstants
    {
        // the user property that marks a filed email
        public const string MailField = "Evolve";
    }
}
