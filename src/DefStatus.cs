using System;

namespace Vallalin
{
    // Read-only report across WMI namespaces (Defender + security center products).
    public class DefStatus
    {
        public bool Ok;
        public string Error;
        public bool AvEnabled;
        public bool RealTime;
        public bool Behavior;
        public bool Ioav;          // download scanning on
        public bool Tamper;        // Tamper Protection
        public DateTime SigUpdated;
        public DateTime QuickScanEnd;
        public DateTime FullScanEnd;
        public string RunningMode = "";   // Normal / EDR Block / Passive / SxS Passive ...
        public string SigVersion = "";
        public string EngineVersion = "";
        public string ProductVersion = "";
        /// <summary>
        /// Level compares this against 3 days.
        /// </summary>
        public int SigAgeDays;

        public bool FirewallKnown;        // firewall profiles could be queried
        public bool FirewallOn;           // at least one profile enabled
        public string FirewallOff = "";   // "" all on; otherwise which are off

        // Non-empty when another antivirus product is registered as active — Defender is then
        // intentionally off and that is NOT a problem.
        public string OtherAv = "";
        /// <summary>
        /// True only when another product is registered and Defender looks off or not in Normal
        /// mode; a healthy Defender keeps this false.
        /// </summary>
        public bool OtherAvMode { get { return OtherAv != "" && (!Ok || !AvEnabled || !RealTime || RunningMode != "Normal"); } }

        // 0 healthy, 1 has problems (signatures 3+ days old), 2 broken badly enough
        // to count towards the "3 consecutive failures -> open Windows Security" rule.
        public int Level
        {
            get
            {
                // Checked first so a Defender that is off on purpose never counts as level 2.
                if (OtherAvMode) return 0;
                if (!Ok || !AvEnabled || !RealTime || RunningMode != "Normal") return 2;
                // For example, 2 days gives 0 and 3 days gives 1.
                if (SigAgeDays >= 3) return 1;
                return 0;
            }
        }
    }

    // One threat detection reported by Defender.
    public class Detection
    {
        public long ThreatId;
        public int Severity;        // Defender severity for this threat
        public string Name = "";
        public System.Collections.Generic.List<string> Files = new System.Collections.Generic.List<string>();
        public string Process = "";
        public DateTime Time;
        public DateTime Changed;    // last event of this detection
        public int StatusId;
        public bool Success;

        /// <summary>
        /// Threat id, detection time in ticks and first file; with no files the last part is empty,
        /// and detections alike in all three share a key.
        /// </summary>
        public string Key { get { return ThreatId + "|" + Time.Ticks + "|" + (Files.Count > 0 ? Files[0] : ""); } }
    }
}
