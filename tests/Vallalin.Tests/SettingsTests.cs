/*
 * Tests the settings page and what it writes to Windows: the autostart Run value, Explorer
 * context-menu verbs, Defender policy and preference switches, and the schedule text. Settings are
 * changed through the form's controls and then read back three ways: from the registry, through a
 * new Settings instance, and through a second form. The schedule tests call the static
 * ScheduleText with a fixed "now", so the next run it names can be predicted.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Vallalin.Tests
{
    public class SettingsTests
    {
        public SettingsTests() { Machine.Use(); }

        [Fact]
        public void SwitchesWriteTheirRegistryValuesAndShowThemAfterRestart()
        {
            Machine.Ui(delegate
            {
                using (MainForm f = new MainForm())
                {
                    f.Show();
                    Machine.Call(f, "LoadSettings");
                    // Switching autostart off and then on makes sure a real change happens
                    // whatever state was loaded, so the Run value is rewritten.
                    Machine.Get<ToggleSwitch>(f, "sAuto").Checked = false;
                    Machine.Get<ToggleSwitch>(f, "sAuto").Checked = true;
                    Machine.Get<ToggleSwitch>(f, "sMenu").Checked = false;
                    // Index 2 of the threat combo is stored as "auto", and index 2 of the USB
                    // combo as "off", as the asserts below show.
                    Machine.Get<ComboBox>(f, "cThreat").SelectedIndex = 2;
                    Machine.Get<ComboBox>(f, "sUsb").SelectedIndex = 2;
                }
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    Assert.Equal("\"" + Application.ExecutablePath + "\" --tray", k.GetValue("Vallalin"));
                Assert.False(Integration.ContextMenu);
                Settings cfg = new Settings();
                Assert.Equal("auto", cfg.Get("ThreatMode", "ask"));
                Assert.False(cfg.GetB("Notify", true));
                Assert.Equal("off", cfg.Get("UsbMode", "ask"));
                // A second form loading the same settings must show what the first one saved. This
                // proves the values survive a restart.
                using (MainForm f = new MainForm())
                {
                    f.Show();
                    Machine.Call(f, "LoadSettings");
                    Assert.True(Machine.Get<ToggleSwitch>(f, "sAuto").Checked);
                    Assert.False(Machine.Get<ToggleSwitch>(f, "sMenu").Checked);
                    Assert.Equal(2, Machine.Get<ComboBox>(f, "cThreat").SelectedIndex);
                }
            });
        }

        [Fact]
        public void ExplorerItemsStartThisExeWithTheirArguments()
        {
            // ContextMenu writes shell verbs for both files (*) and folders. Explorer fills in the
            // chosen path for %1.
            Integration.ContextMenu = true;
            Integration.VtMenu = true;
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\*\shell\VallalinScan\command"))
                Assert.Equal("\"" + Application.ExecutablePath + "\" --scan \"%1\"", k.GetValue(""));
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Directory\shell\VallalinScan\command"))
                Assert.NotNull(k);
            Assert.True(Integration.VtMenu);
            // The VirusTotal item turns off on its own, without taking the main scan item with it.
            Integration.VtMenu = false;
            Assert.False(Integration.VtMenu);
            Assert.True(Integration.ContextMenu);
        }

        [Fact]
        public void OnlyModeWritesAndRemovesTheWindowsSecurityPolicies()
        {
            // ApplyPrefs returns null on success. "only" = 1 both hides the Defender UI and
            // silences its notifications, and "0" undoes both.
            Assert.Null(Guard.ApplyPrefs(new Dictionary<string, string> { { "only", "1" } }));
            Assert.True(Defender.DefenderUiHidden);
            Assert.True(Defender.DefenderToastsHidden);
            Assert.Null(Guard.ApplyPrefs(new Dictionary<string, string> { { "only", "0" } }));
            Assert.False(Defender.DefenderUiHidden);
            Assert.False(Defender.DefenderToastsHidden);
        }

        [Fact]
        public void PuaAndRansomwareProtectionSwitchAndReadBack()
        {
            Assert.Null(Guard.ApplyPrefs(new Dictionary<string, string> { { "pua", "0" }, { "cfa", "1" } }));
            Assert.Equal(0, Guard.Pua);
            Assert.Equal(1, Guard.Cfa);
            string err;
            // ChangeCfaApp returns the allowed-app list after the change, so adding and then
            // removing the same path can each be checked.
            Assert.Contains("/opt/game.exe", Guard.ChangeCfaApp(true, "/opt/game.exe", out err));
            Assert.DoesNotContain("/opt/game.exe", Guard.ChangeCfaApp(false, "/opt/game.exe", out err));
            Assert.NotNull(Guard.CfaAllowed(out err));
            // Writing the preferences straight into the fake WMI store shows how raw values are
            // read back. PUA 2 reads as 2, while folder access 4 is reported as 2.
            Machine.SetWmi("root_Microsoft_Windows_Defender", "MSFT_MpPreference", "PUAProtection", "2");
            Machine.SetWmi("root_Microsoft_Windows_Defender", "MSFT_MpPreference", "EnableControlledFolderAccess", "4");
            Assert.Equal(2, Guard.Pua);
            Assert.Equal(2, Guard.Cfa);
            // Puts both protections back, so later tests start from a known state.
            Assert.Null(Guard.ApplyPrefs(new Dictionary<string, string> { { "pua", "1" }, { "cfa", "0" } }));
        }

        [Fact]
        public void ScheduleNamesTheNextRun()
        {
            Settings cfg = new Settings();
            cfg.Set("Daily", false);
            cfg.Set("Weekly", false);
            // ScheduleText is private and static, so it is called by reflection with the settings
            // and the time to count from.
            Assert.Equal("Выключена", (string)Machine.Call(typeof(MainForm), "ScheduleText", cfg, DateTime.Now));
            cfg.Set("Daily", true);
            cfg.Set("DailyHour", "13");
            // A daily run only 20 minutes overdue still counts as today, but at 55 minutes late it
            // moves to tomorrow.
            Assert.EndsWith("сегодня в 13:00", (string)Machine.Call(typeof(MainForm), "ScheduleText", cfg, new DateTime(2026, 12, 15, 13, 20, 0)));
            Assert.EndsWith("завтра в 13:00", (string)Machine.Call(typeof(MainForm), "ScheduleText", cfg, new DateTime(2026, 12, 15, 13, 55, 0)));
            // Today's scan has already run.
            cfg.Set("LastDaily", "2026-12-15");
            Assert.EndsWith("завтра в 13:00", (string)Machine.Call(typeof(MainForm), "ScheduleText", cfg, new DateTime(2026, 12, 15, 13, 20, 0)));
            cfg.Set("LastDaily", "");
            cfg.Set("Daily", false);
            cfg.Set("Weekly", true);
            // Day 6 stands for Sunday here, unlike DayOfWeek where Sunday is 0. Hour 3 is shown as
            // 03:00.
            cfg.Set("WeeklyDay", "6");
            cfg.Set("WeeklyHour", "3");
            // 15.12.2026 is a Tuesday; the next Sunday is the 20th.
            Assert.Equal("Полная — по воскресеньям в 03:00. Следующая — 20.12 в 03:00", (string)Machine.Call(typeof(MainForm), "ScheduleText", cfg, new DateTime(2026, 12, 15, 10, 0, 0)));
        }
    }
}
