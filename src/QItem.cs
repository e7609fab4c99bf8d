using System;

namespace Vallalin
{
    // One quarantined file displayed in the list.
    public class QItem
    {
        public DateTime When;
        public long ThreatId;
        /// <summary>
        /// Text fields start as "" so the list never sees null.
        /// </summary>
        public string Threat = "";
        public string Kind = "";
        public string Path = "";
    }
}
