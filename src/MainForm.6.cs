using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Vallalin
{
    public partial class MainForm : Form
    {
        private void BuildScan() { NewPage("scan", "Проверка", null); } // placeholder
        private void BuildUpdate() { NewPage("update", "Обновление баз", null); updBtn = new FlatButton("Обновить базы"); updMsg = new Label(); } // placeholder
        private void StartScan(int type, string path) { } // placeholder
        private void SetScanning(bool on, string title) { } // placeholder
        private void FinishScan(MpJob job, string output, int code, string err, List<Detection> found) { } // placeholder
        private void StartUpdate() { } // placeholder
        private void UpdBarOn(bool on) { } // placeholder
        private void ApplyStatus(DefStatus s) { st = s; } // placeholder
        private void RefreshStatusAsync() { } // placeholder
        private void DoPause(string arg) { } // placeholder
        private void DoResume() { } // placeholder
        private bool PauseActive(bool realTime, out string left) { left = ""; return false; } // placeholder
        private void StartInstallMode() { } // placeholder
        private void StopInstallMode(bool b) { } // placeholder
        private bool InstallModeActive(out string until) { until = ""; return false; } // placeholder
        private string InstallModeSub(string until) { return until; } // placeholder
        private void OpenRepair() { } // placeholder

        /// <summary>Время проверки: «45 с», «3 мин 05 с», «1 ч 02 мин».</summary>
        private static string Dur(TimeSpan t)
        {
            if (t.TotalHours >= 1) return (int)t.TotalHours + " ч " + t.Minutes.ToString("00") + " мин";
            if (t.TotalMinutes >= 1) return (int)t.TotalMinutes + " мин " + t.Seconds.ToString("00") + " с";
            return Math.Max(0, (int)t.TotalSeconds) + " с";
        }

        /// <summary>Размер по-человечески: «512 байт», «3,4 МБ».</summary>
        private static string SizeText(long bytes)
        {
            string[] units = { "байт", "КБ", "МБ", "ГБ", "ТБ" };
            double v = Math.Max(0, bytes);
            int i = 0;
            while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
            return (i == 0 ? v.ToString("0") : v.ToString(v < 10 ? "0.0" : "0")) + " " + units[i];
        }
    }
}
