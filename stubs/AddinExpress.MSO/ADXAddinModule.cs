// Stand-in for Add-in Express (AddinExpress.MSO): registers add-in modules, loads them into the
// stand-in Outlook, raises their events and routes the user's clicks to their ribbon and command bar
// controls. It draws no ribbon: the host names a control by its caption.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;

namespace AddinExpress.MSO
{
    public delegate void ADXEvents_EventHandler(object sender, EventArgs e);

    public delegate void ADXRibbonLoaded_EventHandler(object sender, IRibbonUI ribbon);

    public delegate void ADXSendMessage_EventHandler(object sender, ADXSendMessageEventArgs e);

    public enum ADXOfficeHostApp { ohaOutlook = 16 }

    public interface IRibbonUI
    {
    }

    public class ADXSendMessageEventArgs : EventArgs
    {
        public ADXSendMessageEventArgs(int message, IntPtr wParam, IntPtr lParam)
        {
            Message = message;
            WParam = wParam;
            LParam = lParam;
        }

        public int Message { get; }
        public IntPtr WParam { get; }
        public IntPtr LParam { get; }
    }

    public class ADXAddinModule : Component
    {
        private class RibbonUI : IRibbonUI
        {
        }

        private readonly Control messageWindow = new Control();

        public ADXAddinModule()
        {
            CurrentInstance = this;
            messageWindow.CreateControl();
        }

        public static ADXAddinModule CurrentInstance { get; private set; }

        public static string RegistrationFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AddinExpress", "Addins.txt");

        public object HostApplication { get; private set; }
        public bool RegisterForAllUsers { get; set; }
        public ADXOfficeHostApp SupportedApps { get; set; }

        public event ADXEvents_EventHandler AddinInitialize;
        public event ADXEvents_EventHandler AddinStartupComplete;
        public event ADXRibbonLoaded_EventHandler OnRibbonLoaded;
        public event ADXSendMessage_EventHandler OnSendMessage;

        public virtual IContainer GetContainer() => null;

        /// <summary>Takes the module's ribbon and command bar controls off the host.</summary>
        public virtual void UninstallControls()
        {
            var container = GetContainer();
            foreach (var control in container.Components.Cast<IComponent>().Where(c => c is ADXRibbonControl || c is ADXCommandBarControl).ToList())
            {
                container.Remove(control);
            }
        }

        /// <summary>Posts a message that reaches OnSendMessage later, through the message loop.</summary>
        public void SendMessage(int message, IntPtr wParam, IntPtr lParam)
        {
            messageWindow.BeginInvoke(new Action(() => Raise(() => OnSendMessage?.Invoke(this, new ADXSendMessageEventArgs(message, wParam, lParam)))));
        }

        /// <summary>
        /// This stub writes the assembly path and type name to a text file. Add-in Express instead
        /// registers a COM add-in in the Windows registry, which is where Office looks for add-ins.
        /// </summary>
        public static void ADXRegister(Type type)
        {
            var entry = $"{type.Assembly.Location}|{type.FullName}";
            var entries = Registered().Where(e => !e.EndsWith("|" + type.FullName)).Concat(new[] { entry });
            Directory.CreateDirectory(Path.GetDirectoryName(RegistrationFile));
            File.WriteAllLines(RegistrationFile, entries);
        }

        public static void ADXUnregister(Type type)
        {
            File.WriteAllLines(RegistrationFile, Registered().Where(e => !e.EndsWith("|" + type.FullName)));
            if (CurrentInstance?.GetType() == type)
            {
                CurrentInstance.UninstallControls();
            }
        }

        /// <summary>What the host does at its start: creates each registered module and connects it.</summary>
        public static List<ADXAddinModule> LoadRegistered(OutlookApplication application)
        {
            var modules = new List<ADXAddinModule>();
            foreach (var entry in Registered())
            {
                var parts = entry.Split('|');
                var module = (ADXAddinModule)Activator.CreateInstance(Assembly.LoadFrom(parts[0]).GetType(parts[1]));
                module.HostApplication = ComObject.Wrap(application);
                foreach (var events in module.GetContainer().Components.OfType<ADXOutlookAppEvents>())
                {
                    events.Connect(application);
                }

                Raise(() => module.AddinInitialize?.Invoke(module, EventArgs.Empty));
                Raise(() => module.OnRibbonLoaded?.Invoke(module, new RibbonUI()));
                Raise(() => module.AddinStartupComplete?.Invoke(module, EventArgs.Empty));
                modules.Add(module);
            }

            return modules;
        }

        /// <summary>Clicks the visible control of that caption on a ribbon (the explorer's also has the command bar).</summary>
        public bool Click(string caption, ADXRibbons ribbon)
        {
            var controls = GetContainer().Components.Cast<IComponent>().ToList();
            var button = controls.OfType<ADXRibbonButton>().FirstOrDefault(b => b.Caption == caption && b.Visible && (b.Ribbons & ribbon) != 0);
            var barButton = controls.OfType<ADXCommandBarButton>().FirstOrDefault(b => b.Caption == caption && ribbon == ADXRibbons.msrOutlookExplorer);
            if (button != null)
            {
                button.Pressed = button.ToggleButton ? !button.Pressed : button.Pressed;
                Raise(() => button.RaiseOnClick());
            }
            else if (barButton != null)
            {
                Raise(() => barButton.RaiseClick());
            }

            return button != null || barButton != null;
        }

        /// <summary>Chooses an item of the visible combo box of that caption.</summary>
        public bool Choose(string caption, string itemCaption, ADXRibbons ribbon)
        {
            var comboBox = GetContainer().Components.OfType<ADXRibbonComboBox>().FirstOrDefault(c => c.Caption == caption && c.Visible && (c.Ribbons & ribbon) != 0);
            var item = comboBox?.Items.FirstOrDefault(i => i.Caption == itemCaption);
            if (item != null)
            {
                comboBox.Text = item.Caption;
            }

            return item != null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                GetContainer()?.Dispose();
                messageWindow.Dispose();
            }

            base.Dispose(disposing);
        }

        // Add-in Express reports an add-in's unhandled exception instead of passing it to the host.
        internal static void Raise(Action handler)
        {
            try
            {
                handler();
            }
            catch (System.Exception ex)
            {
                Console.Error.WriteLine("Add-in Express: unhandled exception in the add-in: " + ex.Message);
            }
        }

        private static IEnumerable<string> Registered()
        {
            return File.Exists(RegistrationFile) ? File.ReadAllLines(RegistrationFile).Where(l => l.Length > 0).ToList() : new List<string>();
        }
    }
}
