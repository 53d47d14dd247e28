/*
 * Exercises the autostart migration against the current user's real Run key, seeding and removing
 * its values around each test.
 */
using Lumina;
using Microsoft.Win32;
using Xunit;

public class StartupTests
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// CreateSubKey opens the key, creating it if needed; GetValue gives null for a missing name.
    /// </summary>
    static object Read(string name)
    {
        using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(RunKey)) return rk.GetValue(name);
    }

    [Fact]
    public void LegacyAutostartBecomesLuminaInTray()
    {
        using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(RunKey))
            rk.SetValue("ModernHDRBrightness", @"C:\Old\ModernHDRBrightness.exe");
        try
        {
            Startup.MigrateLegacy();
            // The migrated entry points at the assembly that holds Startup and adds --tray.
            Assert.Equal("\"" + typeof(Startup).Assembly.Location + "\" --tray", Read("Lumina"));
            Assert.Null(Read("ModernHDRBrightness"));
        }
        finally
        {
            using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                rk.DeleteValue("ModernHDRBrightness", false);
                rk.DeleteValue("Lumina", false);
            }
        }
    }

    [Fact]
    public void WithoutLegacyAutostartNothingIsWritten()
    {
        // Whatever Lumina entry already exists, or null, must be left exactly as it was.
        object before = Read("Lumina");
        Startup.MigrateLegacy();
        Assert.Equal(before, Read("Lumina"));
    }
}
