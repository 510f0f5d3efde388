// Stand-in for Add-in Express's Outlook events component: raises the module's handlers from the
// stand-in Outlook's events, with COM-wrapped arguments.
using System;
using System.ComponentModel;
using Microsoft.Office.Interop.Outlook;

namespace AddinExpress.MSO
{
    public delegate void ADXOlNewMailEx_EventHandler(object sender, string entryIDCollection);

    public delegate void ADXOlSyncObjectEnd_EventHandler(object sender, object syncObject);

    public delegate void ADXOlInspector_EventHandler(object sender, object inspector, string folderName);

    public delegate void ADXOlExplorer_EventHandler(object sender, object explorer);

    public class ADXOutlookAppEvents : Component
    {
        public ADXOutlookAppEvents(IContainer container)
        {
            container.Add(this);
        }

        public class HandledOutlookEvents
        {
            /// <summary>
            /// Both flags are ignored in this stub, so every event wired in Connect is raised
            /// whatever is passed. In Add-in Express these flags choose whether explorer and
            /// inspector events are handled.
            /// </summary>
            public HandledOutlookEvents(bool explorerEvents, bool inspectorEvents)
            {
            }
        }

        public bool Enabled { get; set; }
        public HandledOutlookEvents HandleEvents { get; set; }

        public event ADXOlNewMailEx_EventHandler NewMailEx;
        public event ADXOlSyncObjectEnd_EventHandler SyncEnd;
        public event ADXOlInspector_EventHandler InspectorActivate;
        public event ADXOlInspector_EventHandler InspectorDeactivate;
        public event ADXOlInspector_EventHandler InspectorClose;
        public event ADXOlExplorer_EventHandler ExplorerSelectionChange;

        internal void Connect(OutlookApplication application)
        {
            application.NewMailEx += ids => Raise(() => NewMailEx?.Invoke(this, ids));
            application.SyncEnd += () => Raise(() => SyncEnd?.Invoke(this, null));
            application.SelectionChange += explorer => Raise(() => ExplorerSelectionChange?.Invoke(this, ComObject.Wrap(explorer)));
            application.InspectorActivate += inspector => Raise(() => InspectorActivate?.Invoke(this, ComObject.Wrap(inspector), inspector.Item.Parent?.Name));
            application.InspectorDeactivate += inspector => Raise(() => InspectorDeactivate?.Invoke(this, ComObject.Wrap(inspector), inspector.Item.Parent?.Name));
            application.InspectorClose += inspector => Raise(() => InspectorClose?.Invoke(this, ComObject.Wrap(inspector), inspector.Item.Parent?.Name));
        }

        private void Raise(Action handler)
        {
            if (Enabled)
            {
                ADXAddinModule.Raise(handler);
            }
        }
    }
}
