using System.Collections.Generic;

namespace Vallalin
{
    /// <summary>Одна запись автозагрузки.</summary>
    public class StartupItem
    {
        public string Name = "";
        /// <summary>"" when the publisher is unknown.</summary>
        public string Publisher = "";
        public string Source = "";
        public bool Enabled = true;
        /// <summary>0 ordinary, 1 worth a look, 2 suspicious.</summary>
        public int Level;
        public string Reason = "";
        public string Command = "";
        /// <summary>The file the entry starts; it may not exist.</summary>
        public string File = "";
        /// <summary>A change needs administrator rights (machine-wide entries).</summary>
        public bool NeedAdmin;
    }

    internal static class Autoruns
    {
        public static List<StartupItem> List() { return new List<StartupItem>(); } // placeholder
        public static bool SetEnabled(StartupItem it, bool enable, out string err) { err = "недоступно"; return false; } // placeholder
    }
}
