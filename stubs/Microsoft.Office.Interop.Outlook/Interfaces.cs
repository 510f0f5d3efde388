// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook): the interfaces and enums
// that the add-in calls, declared as COM interfaces so that the add-in receives runtime-callable
// wrappers, as it does from Outlook (see ComObject).
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// Only these three folder values are declared, out of the many Outlook defines; the values
    /// given match Outlook's.
    /// </summary>
    public enum OlDefaultFolders { olFolderSentMail = 5, olFolderInbox = 6, olFolderDrafts = 16 }

    public enum OlUserPropertyType { olText = 1 }

    public enum OlDownloadState { olHeaderOnly = 0, olFullItem = 1 }

    public enum OlItemType { olMailItem = 0 }

    public delegate void ApplicationEvents_11_ItemSendEventHandler(object Item, ref bool Cancel);

    public delegate void InspectorsEvents_NewInspectorEventHandler(Inspector Inspector);

    public delegate void ItemsEvents_ItemAddEventHandler(object Item);

    /// <summary>
    /// Every interface here is declared IUnknown-based with only the members the add-in uses, so
    /// calls bind to vtable slots in declaration order, whereas Outlook's interfaces are
    /// dispatch-based and far larger.
    /// </summary>
    [ComImport, Guid("F0F37BBA-EFC2-44D9-A2C1-89709C17434B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface _Application
    {
        NameSpace Session { get; }
        Inspectors Inspectors { get; }
        Explorer ActiveExplorer();
        Inspector ActiveInspector();
    }

    [ComImport, Guid("875EE95C-BB3D-40D5-BD14-4266C10D2610"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ApplicationEvents_11_Event
    {
        event ApplicationEvents_11_ItemSendEventHandler ItemSend;
    }

    [ComImport, Guid("2E3DE319-058A-44BC-9A42-0F6852A679D3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface Application : _Application, ApplicationEvents_11_Event
    {
    }

    [ComImport, Guid("F4E2AF8F-CD3C-42EB-83D7-8858D1B7B489"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface NameSpace
    {
        Accounts Accounts { get; }
        MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType);
        /// <summary>
        /// The store argument travels as an IUnknown pointer, where Outlook takes a VARIANT holding
        /// the store's ID.
        /// </summary>
        dynamic GetItemFromID(string EntryIDItem, [MarshalAs(UnmanagedType.IUnknown)] object EntryIDStore = null);
        MAPIFolder GetFolderFromID(string EntryIDFolder, [MarshalAs(UnmanagedType.IUnknown)] object EntryIDStore = null);
    }

    [ComImport, Guid("38139495-E181-4E31-A106-57F468B0BE43"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface Account
    {
        Store DeliveryStore { get; }
    }

    [ComImport, Guid("D3D493CA-853D-45E0-AB66-56B03F90FB84"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface Store
    {
        MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType);
    }

    [ComImport, Guid("F6508C93-775D-4046-A54C-0CEA82066592"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface Accounts
    {
        int Count { get; }
        Account this[int Index] { get; }
    }

    [ComImport, Guid("319F96AD-A435-42A5-AD77-B47F340FEC71"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface MAPIFolder
    {
        string EntryID { get; }
        string Name { get; }
        OlItemType DefaultItemType { get; }
        dynamic Parent { get; }
        Items Items { get; }
        Folders Folders { get; }
    }

    [ComImport, Guid("205F9D98-2349-4800-B003-DF867DCB3B12"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface Folders
    {
        int Count { get; }
        MAPIFolder this[int Index] { get; }
    }

    [ComImport, Guid("F3A81A66-FE12-4903-B6D7-8F31EE517604"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface Items
    {
        int Count { get; }
        dynamic this[int Index] { get; }
        dynamic Find(string Filter);
        dynamic FindNext();
        Items Restrict(string Filter);
        event ItemsEvents_ItemAddEventHandler ItemAdd;
    }

    [ComImport, Guid("62D2F832-C00C-4D7D-8483-5B1D9A5E21E9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface _MailItem
    {
        string EntryID { get; }
        string Subject { get; }
        string Body { get; set; }
        string To { get; }
        string SenderName { get; }
        string SenderEmailAddress { get; }
        string ReceivedByName { get; }
        DateTime ReceivedTime { get; }
        DateTime SentOn { get; }
        DateTime LastModificationTime { get; }
        bool Sent { get; }
        OlDownloadState DownloadState { get; }
        dynamic Parent { get; }
        ItemProperties ItemProperties { get; }
        Recipients Recipients { get; }
        Attachments Attachments { get; }
        /// <summary>
        /// Only a setter is declared, while Outlook's property can also be read.
        /// </summary>
        MAPIFolder SaveSentMessageFolder { set; }
        void Save();
        void SaveAs(string Path, [MarshalAs(UnmanagedType.IUnknown)] object Type = null);
        void Move(MAPIFolder DestFldr);
    }

    [ComImport, Guid("88EA372F-1194-452D-A3E7-1A9AEF3EE07A"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface MailItem : _MailItem
    {
    }

    [ComImport, Guid("0A547A78-8446-4AEB-A1F2-03EEA1E31091"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ItemProperties
    {
        ItemProperty Add(string Name, OlUserPropertyType Type, [MarshalAs(UnmanagedType.IUnknown)] object AddToFolderFields, [MarshalAs(UnmanagedType.IUnknown)] object DisplayFormat);
    }

    [ComImport, Guid("3C5A7EA4-D448-49CA-B8E2-390DB414A7D2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ItemProperty
    {
        dynamic Value { get; [param: MarshalAs(UnmanagedType.IUnknown)] set; }
    }

    [ComImport, Guid("FC191306-8D18-4529-B118-A141830F208E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface Recipients
    {
        int Count { get; }
        Recipient this[int Index] { get; }
    }

    [ComImport, Guid("89B93A68-1331-40BA-8227-16157509ACC8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface Recipient
    {
        string Name { get; }
        string Address { get; }
    }

    [ComImport, Guid("6753126C-C073-4129-A279-CF9FE05F8A30"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface Attachments
    {
        int Count { get; }
        Attachment this[int Index] { get; }
    }

    [ComImport, Guid("D0880084-1AC8-4C11-8B8D-26FDE7AA7D2A"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface Attachment
    {
        string FileName { get; }
        void SaveAsFile(string Path);
    }

    [ComImport, Guid("959CE772-7BC2-405D-BB0B-0A51E9931D11"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface Explorer
    {
        NameSpace Session { get; }
        Selection Selection { get; }
    }

    [ComImport, Guid("B1D61724-C831-4293-B61E-C7D69A1022E5"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface Selection
    {
        int Count { get; }
        dynamic this[int Index] { get; }
    }

    [ComImport, Guid("3085AC38-FBCE-4FF7-8CCC-8CD2432BBB0C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface Inspector
    {
        dynamic CurrentItem { get; }
    }

    [ComImport, Guid("6A737ED5-C382-4BAE-82FE-F06C16A6AEB9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface Inspectors
    {
        event InspectorsEvents_NewInspectorEventHandler NewInspector;
    }
}
