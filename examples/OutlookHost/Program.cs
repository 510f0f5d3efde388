// The host's part: registers the add-in as its installation does, starts the stand-in Outlook with
// one mailbox, loads the registered add-ins through Add-in Express and takes a user's actions as
// typed commands.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AddinExpress.MSO;
using CMSOfficeOutlookUniversalAddInLibrary;
using Microsoft.Office.Interop.Outlook;

namespace OutlookHost
{
    public static class Program
    {
        private const string Help = "commands: deliver NAME|ADDRESS|SUBJECT|BODY[|ATTACHMENT,...]; select N [N...]; open N; close; compose TO|SUBJECT|BODY; send; "
            + "click CAPTION; choose COMBO|ITEM; sync; list; unregister; quit";

        [STAThread]
        public static void Main()
        {
            // Runs before LoadRegistered, which reads the registration list only when it is
            // called.
            AddinModule.AddinRegister(typeof(AddinModule));
            var outlook = new OutlookApplication("Alex Lawyer", "alex.lawyer@example.com");
            var modules = ADXAddinModule.LoadRegistered(outlook);
            // Invoke needs a window handle, so this control's handle is created here on the STA
            // thread before the console thread uses it.
            var window = new Control();
            window.CreateControl();
            Console.WriteLine("Outlook is running with {0} add-in(s). {1}", modules.Count, Help);
            // Console input is read on a background thread because Application.Run blocks this
            // one. Invoke waits for each command, so commands run one at a time, in order, on the
            // thread that created the modules.
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    window.Invoke(new Action(() => Run(outlook, modules, line.Trim())));
                }

                // End of input, such as a piped file running out, ends the message loop;
                // BeginInvoke does not wait for the loop to end.
                window.BeginInvoke(new Action(System.Windows.Forms.Application.Exit));
            }) { IsBackground = true }.Start();
            System.Windows.Forms.Application.Run();
            // Reached once the loop exits through quit or end of input.
            modules.ForEach(m => m.Dispose());
        }

        private static void Run(OutlookApplication outlook, List<ADXAddinModule> modules, string line)
        {
            // The verb is the first space-separated word, and parts splits the rest on '|'. For
            // example, "compose ann|Hi|Text" gives verb compose and parts ann, Hi and Text.
            var verb = line.Split(' ')[0];
            var rest = line.Substring(verb.Length).Trim();
            var parts = rest.Split('|');
            // Holds every mail of every folder, in AllFolders order, rebuilt for each command.
            // Commands number mails from 1, so numbers shift after a delivery.
            var mails = outlook.AllFolders().SelectMany(f => f.Items).ToList();
            // No open inspector means the explorer ribbon. An open item that was sent means the
            // read ribbon, and an unsent one the compose ribbon.
            var ribbon = outlook.Inspector == null ? ADXRibbons.msrOutlookExplorer : outlook.Inspector.Item.Sent ? ADXRibbons.msrOutlookMailRead : ADXRibbons.msrOutlookMailCompose;
            try
            {
                switch (verb)
                {
                    case "deliver":
                        // Fewer than four fields throw IndexOutOfRangeException, which the catch
                        // below prints. A fifth field is split on commas into attachment names.
                        outlook.Deliver(parts[0], parts[1], parts[2], parts[3], parts.Length > 4 ? parts[4].Split(',') : new string[0]);
                        break;
                    case "select":
                        outlook.Select(rest.Split(' ').Select(n => mails[int.Parse(n) - 1]).ToArray());
                        break;
                    case "open":
                        outlook.Open(mails[int.Parse(rest) - 1]);
                        break;
                    case "close":
                        outlook.Close();
                        break;
                    case "compose":
                        outlook.Compose(parts[0], parts[1], parts[2]);
                        break;
                    case "send":
                        Console.WriteLine(outlook.Inspector != null && outlook.Send(outlook.Inspector.Item) ? "sent" : "not sent");
                        break;
                    case "click":
                        // Any stops at the first module whose control matches.
                        Console.WriteLine(modules.Any(m => m.Click(rest, ribbon)) ? "clicked " + rest : "no control " + rest + " on " + ribbon);
                        break;
                    case "choose":
                        Console.WriteLine(modules.Any(m => m.Choose(parts[0], parts[1], ribbon)) ? "chose " + parts[1] : "no choice " + rest + " on " + ribbon);
                        break;
                    case "sync":
                        outlook.EndSync();
                        break;
                    case "unregister":
                        AddinModule.AddinUnregister(typeof(AddinModule));
                        Console.WriteLine("unregistered");
                        break;
                    case "list":
                        List(outlook, mails);
                        break;
                    case "quit":
                        System.Windows.Forms.Application.Exit();
                        break;
                    default:
                        Console.WriteLine(Help);
                        break;
                }
            }
            catch (System.Exception ex)
            {
                // Failures from parsing, the host or the add-in are printed here, so the loop goes
                // on reading commands.
                Console.WriteLine("error: " + ex.Message);
            }
        }

        private static void List(OutlookApplication outlook, List<OutlookMailItem> mails)
        {
            foreach (var folder in outlook.AllFolders())
            {
                Console.WriteLine(folder.Name);
                foreach (var mail in folder.Items)
                {
                    var properties = string.Join(", ", mail.UserProperties.Select(p => p.Key + "=" + p.Value));
                    // IndexOf against the same list that Run builds keeps these numbers in step
                    // with select and open.
                    Console.WriteLine("  {0}. {1} | {2} | {3} | {4}", mails.IndexOf(mail) + 1, mail.SenderEmailAddress, mail.To, mail.Subject, properties);
                }
            }
        }
    }
}
