/*
 * Implements the bridge contract by opening a new net.tcp channel, without security, for each
 * call. It uses one shared ChannelFactory and the static Address. A channel is closed after a
 * successful call, and aborted before the exception is rethrown on failure, so no channel stays
 * open between calls.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace CMS.Ui.Office.AddIns
{
    /// <summary>The client of Evolve's bridge service; a call throws when Evolve is not running.</summary>
    public class OutlookBridgeProxy : IOfficeOutlookBridge
    {
        /// <summary>
        /// Read at every call, so assigning a new address affects the next call.
        /// </summary>
        public static string Address = "net.tcp://localhost:8523/OfficeOutlookBridge";

        /// <summary>
        /// Built once for the process and shared by every instance and thread.
        /// </summary>
        private static readonly ChannelFactory<IOfficeOutlookBridge> factory = new ChannelFactory<IOfficeOutlookBridge>(new NetTcpBinding(SecurityMode.None));

        public string GetConfigValue(string key) => Call(b => b.GetConfigValue(key));

        public string TimeEntryFormatString(string action) => Call(b => b.TimeEntryFormatString(action));

        public string TaskTypeName(string action) => Call(b => b.TaskTypeName(action));

        /// <summary>
        /// Void operations return a dummy true so they can go through the generic Call.
        /// </summary>
        public void NewTimeEntry(CMSOfficeBridgeLibrary.AddinCostObject costObject) => Call(b => { b.NewTimeEntry(costObject); return true; });

        public bool IsConversationFiled(Guid conversationId) => Call(b => b.IsConversationFiled(conversationId));

        public Guid IsAlreadyFiled(List<Guid> conversationIds, string sequenceId) => Call(b => b.IsAlreadyFiled(conversationIds, sequenceId));

        public void SavePreferences(Preferences preferences) => Call(b => { b.SavePreferences(preferences); return true; });

        public List<Recommendation> Recommendations(string searchAddresses) => Call(b => b.Recommendations(searchAddresses));

        public bool FileEmail(int recommendationId, List<string> files) => Call(b => b.FileEmail(recommendationId, files));

        private static T Call<T>(Func<IOfficeOutlookBridge, T> call)
        {
            var channel = factory.CreateChannel(new EndpointAddress(Address));
            try
            {
                var result = call(channel);
                ((IClientChannel)channel).Close();
                return result;
            }
            catch (Exception)
            {
                ((IClientChannel)channel).Abort();
                throw;
            }
        }
    }
}
