using System.Collections.Generic;

namespace Vallalin
{
    internal static class AdminOps
    {
        public static void ResumeIfPaused() { } // placeholder
        public static List<Excl> ListExcl() { return new List<Excl>(); } // placeholder
    }
}
