/*
 * Declares the WCF service contract that OutlookBridgeProxy implements for calls to Evolve's
 * bridge, plus the matter and preference data contracts that travel over it.
 * RecommendationFilingResult is what OfficeUtil.File returns.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace CMS.Ui.Office.AddIns
{
    [ServiceContract]
    public interface IOfficeOutlookBridge
    {
        [OperationContract]
        string GetConfigValue(string key);

        [OperationContract]
        string TimeEntryFormatString(string action);

        [OperationContract]
        string TaskTypeName(string action);

        [OperationContract]
        void NewTimeEntry(CMSOfficeBridgeLibrary.AddinCostObject costObject);

        [OperationContract]
        bool IsConversationFiled(Guid conversationId);

        [OperationContract]
        Guid IsAlreadyFiled(List<Guid> conversationIds, string sequenceId);

        [OperationContract]
        void SavePreferences(Preferences preferences);

        // the matters whose contacts have one of the addresses (';' separated), all matters for none
        [OperationContract]
        List<Recommendation> Recommendations(string searchAddresses);

        // files an email's saved file and attachments into a matter
        [OperationContract]
        bool FileEmail(int recommendationId, List<string> files);
    }

    [DataContract]
    public class Recommendation
    {
        /// <summary>
        /// FilingForm matches this against Preferences.RecommendationId, and OfficeUtil passes it
        /// to FileEmail.
        /// </summary>
        [DataMember]
        public int Id { get; set; }

        // Reference, Description and Type
        [DataMember]
        public Dictionary<string, string> Information { get; set; } = new Dictionary<string, string>();
    }

    [DataContract]
    public class Preferences
    {
        [DataMember]
        public int RecommendationId { get; set; }

        [DataMember]
        public bool MoveEmail { get; set; }
    }

    /// <summary>
    /// Filed is returned even when the bridge rejects some of the emails. The caller learns which
    /// emails were filed from the dictionary that OfficeUtil.File fills.
    /// </summary>
    public enum RecommendationFilingResult { Filed, Cancelled, FailedToConnect }
}
