using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Vallalin
{
    // placeholder: each form below is written for real by the issue that owns it.
    internal class BrowserWipeForm : Form { public bool Confirmed, Passwords; } // placeholder
    internal class SandboxBorder : Form { public Func<bool> Enabled2; public Color BorderColor { set { } } public SandboxBorder(Color c) { } public void StartTracking() { } } // placeholder
    internal class BusyForm : Form { public Action<Action<string, int>> Work; public BusyForm(string title, string text) { } } // placeholder
}
