using System;
using System.Drawing;
using System.Windows.Forms;

namespace Vallalin
{
    public partial class MainForm : Form
    {
        private void BuildSettings() { NewPage("settings", "Настройки", null); sOnly = new ToggleSwitch(); } // placeholder
        private void LoadSettings() { } // placeholder
        private void SetOnlyMode(bool on, bool quiet) { } // placeholder
        private void CheckUpdatesAsync(bool manual) { } // placeholder
        private void CleanUpdateLeftovers() { } // placeholder
        private void ShowSbieRow(SbieRelease release) { } // placeholder
        private void SyncVtMenu() { } // placeholder
        private void HashFile(string path) { } // placeholder
        private void ShowVt(VtResult r) { } // placeholder
        private void FillVtInfo(VtResult r) { } // placeholder
        private void UploadVt() { } // placeholder
        private void OpenVtQuick(string path) { } // placeholder

        /// <summary>Переключатель меняется без вызова своего обработчика.</summary>
        private void Silent(ToggleSwitch t, bool on)
        {
            bool was = loadingSettings;
            loadingSettings = true;
            t.Checked = on;
            loadingSettings = was;
        }

        /// <summary>Выпадающий список для строки настроек.</summary>
        private static ComboBox MkCombo(int width, string[] items)
        {
            ComboBox c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Theme.S(width), Font = Theme.F(10f) };
            c.Items.AddRange(items);
            return c;
        }
    }
}
