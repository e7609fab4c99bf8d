using System.Collections.Generic;

namespace Vallalin
{
    internal static class Guard
    {
        public static int Pua { get { return -1; } } // placeholder
        public static int Cfa { get { return -1; } } // placeholder
        public static string ApplyPrefs(Dictionary<string, string> prefs) { return "недоступно"; } // placeholder
        public static List<string> CfaAllowed(out string err) { err = "недоступно"; return null; } // placeholder
        public static List<string> ChangeCfaApp(bool add, string exePath, out string err) { err = "недоступно"; return null; } // placeholder
        public static string ExclReason(Excl x, ICollection<string> knownInstallPaths) { return null; } // placeholder
        public static void AdminCfaAllow(bool allow, string exePath) { } // placeholder
    }
}
