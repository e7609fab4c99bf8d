namespace Vallalin
{
    // One exclusion entry of the given kind (Path / Extension / Process).
    public class Excl
    {
        /// <summary>
        /// Both fields start as "" rather than null.
        /// </summary>
        public string Kind = "";
        public string Value = "";
    }
}
