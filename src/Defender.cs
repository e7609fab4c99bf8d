using System;
using System.Collections.Generic;

namespace Vallalin
{
    internal static class Defender
    {
        // placeholder: the Defender issue writes this class for real.
        public static bool IsAdmin { get { return false; } } // placeholder
        public static bool DefenderUiHidden { get { return false; } } // placeholder
        public static bool DefenderToastsHidden { get { return false; } set { } } // placeholder
        public static int PurgeDays { get { return 0; } } // placeholder
        public static bool RunAdmin(out string output, out string error, params string[] args) { output = ""; error = "недоступно"; return false; } // placeholder
        public static void WriteUiPolicies(bool hide) { } // placeholder
        public static DateTime PurgeDate(DateTime quarantinedLocal) { return DateTime.MinValue; } // placeholder
        public static List<QItem> GetQuarantine(bool elevate, out string err, out bool needAdmin) { err = null; needAdmin = false; return new List<QItem>(); } // placeholder
        public static List<QItem> RestoreElevated(string threat, string excludePath, string waitKey, out string err) { err = "недоступно"; return null; } // placeholder
        public static List<Detection> GetDetections() { return new List<Detection>(); } // placeholder
        public static string SeverityText(int severity) { return ""; } // placeholder
        public static string StatusText(int statusId) { return ""; } // placeholder
        public static bool StatusIsSafe(int statusId) { return true; } // placeholder
        public static bool StatusIsUserChoice(int statusId) { return false; } // placeholder
        public static List<Excl> GetExclusions(bool elevate, out string err, out bool needAdmin) { err = null; needAdmin = false; return new List<Excl>(); } // placeholder
        public static List<Excl> ChangeExclusion(bool add, string kind, string value, out string err) { err = "недоступно"; return null; } // placeholder
        public static DefStatus GetStatus() { return new DefStatus { Error = "недоступно" }; } // placeholder
        public static string ExplainHr(string hex) { return hex; } // placeholder
        public static string QuoteArg(string s) { return "\"" + s + "\""; } // placeholder
    }
}
