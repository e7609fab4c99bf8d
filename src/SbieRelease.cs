/*
 * Two plain data holders with public fields. Each string field starts as an empty string, not
 * null, and Size starts at zero.
 */
using System;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Vallalin {
    public class SbieRelease {
        public long Size;
        public string Version = "";
        public string Url = "";
        public string FileName = "";
        public string Sha256 = "";
    }

    public class SbieItem {
        public string Name = "";
        public string LinkInBox = "";
        public string VirtualPath = "";
        public string Target = "";
    }
}
