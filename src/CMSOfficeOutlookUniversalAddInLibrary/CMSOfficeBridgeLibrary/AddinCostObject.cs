/*
 * Holds the time-entry data sent through the bridge's NewTimeEntry; MatterID and OpenedDuration
 * may be null.
 */
using System;
using System.Runtime.Serialization;

namespace CMSOfficeBridgeLibrary
{
    [DataContract]
    public class AddinCostObject
    {
        [DataMember]
        public int? MatterID { get; set; }

        [DataMember]
        public TimeSpan? OpenedDuration { get; set; }

        [DataMember]
        public string Narration { get; set; }

        [DataMember]
        public string TaskTypeName { get; set; }
    }
}
