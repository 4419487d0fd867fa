/*
 * Plain data holders with no behaviour: battery history as labelled batteries, each with a list of
 * Capacity readings; printer usage history as ink-level snapshots of Cartridge entries plus paper
 * counts; and battery/HDD event lists built from Event records.
 */
using System;
using System.Collections.Generic;

namespace ProductConfig
{
    //////////// Battery Information  //////////////////
    public class BatteryHistory
    {
        /// <summary>
        /// No initializer, so this list is null until a caller assigns it.
        /// </summary>
        public List<BatteryInfo> Batteries { get; set; }
    }

    public class BatteryInfo
    {
        public string CTLabel { get; set; }
        /// <summary>
        /// Uses the same Capacity type as UsageInfo.PaperCounts, not CapacityInfo.
        /// </summary>
        public List<Capacity> ChargeCapacity { get; set; }
    }
    /// <summary>
    /// A struct, so assigning or passing it copies both properties, and a default instance holds
    /// null for each.
    /// </summary>
    public struct CapacityInfo
    {
        public string Capacity { get; set; }

        public string SerialNumber { get; set; }
  
    }

    //////////// Usage History Object  ////////////////
    public class UsageInfoHistory
    {
        public UsageInfo UsageHistory { get; set; }
    }
    public class UsageInfo
    {
        public string PrinterSerial { get; set; }
        public List<InkLevelsHistory> InkLevels { get; set; }
        public List<Capacity> PaperCounts { get; set; }
    }
    public class InkLevelsHistory
    {
        public string D { get; set; }
        public List<Cartridge> C { get; set; }
    }
    public class InkToner
    {
        public string Type { get; set; }
        public Cartridge Cartridge { get; set; }
    }
    public class Cartridge
    {
        public string N { get; set; }
        public string S { get; set; }
        public string L { get; set; }
    }
    public class Capacity
    {
        public string D { get; set; }
        public string C { get; set; }
    }

    //////////// Battery Events ////////////
    public class Event
    {
        public string Index { get; set; }
        public string Category { get; set; }
        public string ComponentSN { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// Kept as text, so no date parsing or validation happens in this type.
        /// </summary>
        public string EventDate { get; set; }
        public string ErrorId { get; set; }
        public string FailureId { get; set; }
        public string Data { get; set; }

    }

    public class BatteryHDDEvents
    {
        /// <summary>
        /// Typed as IList, so any list implementation can be assigned.
        /// </summary>
        public IList<Event> Events { get; set; }
    }
}
