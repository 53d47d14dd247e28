/*
 * Moves an autostart entry left in the current user's Run key under the old name to a Lumina entry
 * that launches this executable with --tray, then removes the old one; registry errors are logged,
 * not thrown.
 */
using System;
using Microsoft.Win32;

namespace Lumina
{
    internal static class Startup
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string LegacyName = "ModernHDRBrightness";

        // Carries the autostart entry of Modern HDR Brightness over to Lumina, started in the tray.
        public static void MigrateLegacy()
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(RunKey, true))
                {
                    if (rk == null || rk.GetValue(LegacyName) == null) return;
                    // Written before the old value is deleted, so a failure here leaves the legacy
                    // entry in place; the path is quoted so spaces in it survive.
                    rk.SetValue("Lumina", "\"" + typeof(Startup).Assembly.Location + "\" --tray");
                    rk.DeleteValue(LegacyName, false);
                    Log.Write("Autostart migrated from " + LegacyName);
                }
            }
            catch (Exception ex) { Log.Write("Autostart migration: " + ex.Message); }
        }
    }
}
