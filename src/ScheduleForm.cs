using System;
using System.Drawing;
using System.Windows.Forms;

namespace Vallalin
{
    /// <summary>Проверки по расписанию: ежедневная быстрая и еженедельная полная (их запускает OnClock).</summary>
    internal class ScheduleForm : VallalinDialog
    {
        private static readonly string[] Days = { "понедельник", "вторник", "среда", "четверг", "пятница", "суббота", "воскресенье" };

        public ScheduleForm(Settings cfg) : base("Проверка по расписанию", 560)
        {
            AddText("Проверка по расписанию", Theme.F(13.5f, true), Theme.Text, Theme.S(4));
            AddText("Дозор запустит проверку сам, если компьютер включён в это время. Если нет — проверка пропускается до следующего раза.", Theme.F(9.5f), Theme.Muted, Theme.S(14));
            SettingsCard card = AddCard(0);
            ToggleSwitch daily = new ToggleSwitch { Checked = cfg.GetB("Daily", false) };
            card.Add("Быстрая проверка каждый день", "", daily);
            ComboBox dHour = Hours(cfg.GetI("DailyHour", 13));
            card.Add("В котором часу", "", dHour);
            ToggleSwitch weekly = new ToggleSwitch { Checked = cfg.GetB("Weekly", false) };
            card.Add("Полная проверка раз в неделю", "Идёт долго, лучше в то время, когда компьютером не пользуются", weekly);
            ComboBox wDay = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Theme.S(150), Font = Theme.F(10f) };
            wDay.Items.AddRange(Days);
            wDay.SelectedIndex = Math.Max(0, Math.Min(6, cfg.GetI("WeeklyDay", 6)));
            card.Add("День недели", "", wDay);
            ComboBox wHour = Hours(cfg.GetI("WeeklyHour", 3));
            card.Add("В котором часу", "", wHour);
            Y = card.Bottom + Theme.S(16);

            FlatButton save = new FlatButton("Сохранить");
            save.Click += delegate
            {
                cfg.Set("Daily", daily.Checked);
                cfg.Set("DailyHour", dHour.SelectedIndex.ToString());
                cfg.Set("Weekly", weekly.Checked);
                cfg.Set("WeeklyDay", wDay.SelectedIndex.ToString());
                cfg.Set("WeeklyHour", wHour.SelectedIndex.ToString());
                Close();
            };
            FlatButton cancel = new FlatButton("Отмена", true);
            cancel.Click += delegate { Close(); };
            AddButtons(save, cancel);
        }

        private static ComboBox Hours(int selected)
        {
            ComboBox c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Theme.S(90), Font = Theme.F(10f) };
            for (int h = 0; h < 24; h++) c.Items.Add(h.ToString("00") + ":00");
            c.SelectedIndex = Math.Max(0, Math.Min(23, selected));
            return c;
        }
    }
}
