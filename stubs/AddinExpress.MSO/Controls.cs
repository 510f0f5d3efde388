// Stand-in for Add-in Express's ribbon and command bar controls: the properties that the designer
// code sets, and the click events that the stand-in's Click raises.
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AddinExpress.MSO
{
    public delegate void ADXRibbonOnAction_EventHandler(object sender, IRibbonControl control, bool pressed);

    public delegate void ADXClick_EventHandler(object sender);

    /// <summary>
    /// Only three ribbons are defined in this stub, whereas Add-in Express's ADXRibbons names many
    /// more Office ribbons.
    /// </summary>
    [System.Flags]
    public enum ADXRibbons { msrOutlookMailRead = 1, msrOutlookMailCompose = 2, msrOutlookExplorer = 4 }

    public enum ADXRibbonXControlSize { Regular, Large }

    public enum ADXMsoButtonStyle { adxMsoButtonAutomatic, adxMsoButtonIconAndCaptionBelow }

    /// <summary>
    /// Only Id is declared here, whereas the Office ribbon control interface also carries Context
    /// and Tag.
    /// </summary>
    public interface IRibbonControl
    {
        string Id { get; }
    }

    public class ADXRibbonControl : Component, IRibbonControl
    {
        public ADXRibbonControl(IContainer container)
        {
            container.Add(this);
        }

        public string Caption { get; set; }
        public string Id { get; set; }
        public string IdMso { get; set; }
        public string InsertBeforeIdMso { get; set; }
        public int Image { get; set; } = -1;
        public ImageList ImageList { get; set; }
        public Color ImageTransparentColor { get; set; }
        public ADXRibbons Ribbons { get; set; }
        public ADXRibbonXControlSize Size { get; set; }
        public bool Visible { get; set; } = true;
        public List<ADXRibbonControl> Controls { get; } = new List<ADXRibbonControl>();
    }

    public class ADXRibbonTab : ADXRibbonControl
    {
        public ADXRibbonTab(IContainer container) : base(container)
        {
        }
    }

    public class ADXRibbonGroup : ADXRibbonControl
    {
        public ADXRibbonGroup(IContainer container) : base(container)
        {
        }
    }

    public class ADXRibbonItem : ADXRibbonControl
    {
        public ADXRibbonItem(IContainer container) : base(container)
        {
        }
    }

    public class ADXRibbonButton : ADXRibbonControl
    {
        public ADXRibbonButton(IContainer container) : base(container)
        {
        }

        public bool ToggleButton { get; set; }
        public bool Pressed { get; set; }
        public event ADXRibbonOnAction_EventHandler OnClick;

        internal void RaiseOnClick() => OnClick?.Invoke(this, this, Pressed);
    }

    public class ADXRibbonCheckBox : ADXRibbonButton
    {
        public ADXRibbonCheckBox(IContainer container) : base(container)
        {
        }
    }

    public class ADXRibbonComboBox : ADXRibbonControl
    {
        public ADXRibbonComboBox(IContainer container) : base(container)
        {
        }

        public List<ADXRibbonItem> Items { get; } = new List<ADXRibbonItem>();

        /// <summary>The caption of the chosen item.</summary>
        public string Text { get; set; }
    }

    public class ADXCommandBarControl : Component
    {
        public ADXCommandBarControl(IContainer container)
        {
            container.Add(this);
        }

        public bool Temporary { get; set; }
        public int UpdateCounter { get; set; }
    }

    public class ADXOlExplorerCommandBar : ADXCommandBarControl
    {
        public ADXOlExplorerCommandBar(IContainer container) : base(container)
        {
        }

        public string CommandBarName { get; set; }
        public string CommandBarTag { get; set; }
        public List<ADXCommandBarControl> Controls { get; } = new List<ADXCommandBarControl>();
    }

    public class ADXCommandBarButton : ADXCommandBarControl
    {
        public ADXCommandBarButton(IContainer container) : base(container)
        {
        }

        public string Caption { get; set; }
        public string ControlTag { get; set; }
        public int Image { get; set; } = -1;
        public ImageList ImageList { get; set; }
        public Color ImageTransparentColor { get; set; }
        public ADXMsoButtonStyle Style { get; set; }
        public event ADXClick_EventHandler Click;

        internal void RaiseClick() => Click?.Invoke(this);
    }
}
