using System.Drawing;
using System.Windows.Forms;

namespace Vallalin
{
    /// <summary>Подключили флешку или диск — проверить его?</summary>
    internal class UsbForm : VallalinDialog
    {
        /// <summary>The user chose to scan the drive.</summary>
        public bool Scan;

        public UsbForm(string driveRoot) : base("Дозор — подключён диск", 460)
        {
            TopMost = true;
            AddText("Подключён диск " + driveRoot.TrimEnd('\\'), Theme.F(13.5f, true), Theme.Text, Theme.S(6));
            AddText("Флешки — частый путь вирусов между компьютерами. Проверить диск, прежде чем открывать файлы с него?", Theme.F(10f), Theme.Muted, Theme.S(18));
            AddText("Как поступать с дисками, меняется в настройках.", Theme.F(9f), Theme.Muted, Theme.S(14));
            FlatButton yes = new FlatButton("Проверить");
            yes.Click += delegate { Scan = true; Close(); };
            FlatButton no = new FlatButton("Не сейчас", true);
            no.Click += delegate { Close(); };
            AddButtons(yes, no);
        }
    }
}
