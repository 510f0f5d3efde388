// Stand-in for Practice Evolve, the practice-management desktop program: hosts the Outlook bridge
// service on this machine and does its work on its own data file (settings, matters, conversations),
// printing what each call did.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Xml.Linq;
using CMS.Ui.Office.AddIns;
using CMSOfficeBridgeLibrary;

namespace Evolve
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var service = new EvolveService(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "evolve-data.xml"));
            using (var host = service.Start())
            {
                Console.WriteLine("Evolve is running at {0}; press Enter to stop.", OutlookBridgeProxy.Address);
                Console.ReadLine();
            }
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class EvolveService : IOfficeOutlookBridge
    {
        private readonly XElement data;

        public EvolveService(string dataFile)
        {
            data = XElement.Load(dataFile);
            FiledFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataFile)), "Filed");
            Settings = data.Elements("setting").ToDictionary(s => (string)s.Attribute("key"), s => (string)s.Attribute("value"));
        }

        public static string ConfigurationFile => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Documatics\Office Evolve\Client\OfficeEvolveDesktop.exe.config";

        public Dictionary<string, string> Settings { get; }
        public string FiledFolder { get; }
        public List<AddinCostObject> TimeEntries { get; } = new List<AddinCostObject>();
        public List<Preferences> SavedPreferences { get; } = new List<Preferences>();

        public ServiceHost Start()
        {
            var host = new ServiceHost(this);
            host.AddServiceEndpoint(typeof(IOfficeOutlookBridge), new NetTcpBinding(SecurityMode.None), OutlookBridgeProxy.Address);
            // one session at a time: Mono's listener can lose a connection accepted while the last session still closes
            host.Description.Behaviors.Add(new ServiceThrottlingBehavior { MaxConcurrentSessions = 1 });
            host.Open();
            WriteConfiguration();
            return host;
        }

        // the Evolve configuration file that the add-in reads its settings from
        public void WriteConfiguration()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigurationFile));
            new XElement("configuration", new XElement("appSettings", Settings.Select(s => new XElement("add", new XAttribute("key", s.Key), new XAttribute("value", s.Value))))).Save(ConfigurationFile);
        }

        public string GetConfigValue(string key) => Settings.TryGetValue(key, out var value) ? value : string.Empty;

        public string TimeEntryFormatString(string action) => (string)Narration(action)?.Attribute("format") ?? string.Empty;

        public string TaskTypeName(string action) => (string)Narration(action)?.Attribute("taskType") ?? string.Empty;

        public void NewTimeEntry(AddinCostObject costObject)
        {
            lock (TimeEntries)
            {
                TimeEntries.Add(costObject);
            }

            Console.WriteLine("Time entry: matter {0}, '{1}', {2}, {3:0.#} minutes", costObject.MatterID, costObject.Narration, costObject.TaskTypeName, costObject.OpenedDuration?.TotalMinutes);
        }

        public bool IsConversationFiled(Guid conversationId)
        {
            var conversation = data.Elements("conversation").FirstOrDefault(c => (Guid)c.Attribute("id") == conversationId);
            var matter = Matter((int?)conversation?.Attribute("matter"));
            if (matter == null)
            {
                return false;
            }

            MailItemUtil.RegisterConversation(conversationId, new Dictionary<string, string>
            {
                { "MailInfoRef", (string)matter.Attribute("reference") },
                { "MailInfoID", (string)matter.Attribute("id") },
                { "MailInfoType", (string)matter.Attribute("type") },
                { "MailInfoSourceID", (string)matter.Attribute("id") },
                { "MailInfoArchive", (string)conversation.Attribute("archive") ?? bool.FalseString },
                { "RecommendationID", (string)matter.Attribute("id") },
            });
            Console.WriteLine("Conversation {0} is filed in {1}", conversationId, (string)matter.Attribute("reference"));
            return true;
        }

        public Guid IsAlreadyFiled(List<Guid> conversationIds, string sequenceId)
        {
            return conversationIds.FirstOrDefault(id => Directory.Exists(Path.Combine(MailItemUtil.ConversationsFolder, id.ToString(), sequenceId)));
        }

        public void SavePreferences(Preferences preferences)
        {
            SavedPreferences.Add(preferences);
            Console.WriteLine("Preferences: matter {0}, move email {1}", preferences.RecommendationId, preferences.MoveEmail);
        }

        public List<Recommendation> Recommendations(string searchAddresses)
        {
            var addresses = (searchAddresses ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim().ToLower()).ToList();
            return data.Elements("matter")
                .Where(m => addresses.Count == 0 || ((string)m.Attribute("contacts")).ToLower().Split(';').Intersect(addresses).Any())
                .Select(m => new Recommendation
                {
                    Id = (int)m.Attribute("id"),
                    Information = new Dictionary<string, string> { { "Reference", (string)m.Attribute("reference") }, { "Description", (string)m.Attribute("description") }, { "Type", (string)m.Attribute("type") } }
                }).ToList();
        }

        public bool FileEmail(int recommendationId, List<string> files)
        {
            var matter = Matter(recommendationId);
            if (matter == null)
            {
                return false;
            }

            var folder = Path.Combine(FiledFolder, ((string)matter.Attribute("reference")).Replace('/', '-'));
            Directory.CreateDirectory(folder);
            foreach (var file in files)
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
                Console.WriteLine("Filed {0} into {1}", Path.GetFileName(file), (string)matter.Attribute("reference"));
            }

            return true;
        }

        private XElement Narration(string action) => data.Elements("narration").FirstOrDefault(n => (string)n.Attribute("action") == action);

        private XElement Matter(int? id) => data.Elements("matter").FirstOrDefault(m => (int)m.Attribute("id") == id);
    }
}
