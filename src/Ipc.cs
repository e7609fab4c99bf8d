namespace Vallalin
{
    internal static class Ipc
    {
        public static void Send(string msg) { } // placeholder
    }
}
