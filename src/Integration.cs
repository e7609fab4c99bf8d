namespace Vallalin
{
    internal static class Integration
    {
        public static bool AutoStart { get { return false; } set { } } // placeholder
        public static bool ContextMenu { get { return false; } set { } } // placeholder
        public static bool VtMenu { get { return false; } set { } } // placeholder
        public static bool SbMenu { get { return false; } set { } } // placeholder
        public static void Refresh() { } // placeholder
    }
}
