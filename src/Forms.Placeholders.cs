using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Vallalin
{
    // placeholder: each form below is written for real by the issue that owns it.
    internal class BrowserWipeForm : Form { public bool Confirmed, Passwords; } // placeholder
}
