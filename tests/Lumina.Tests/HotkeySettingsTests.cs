/*
 * Round-trips hotkey settings through the current user's real registry key and checks how chords
 * and keys are named. Each registry test removes the six values in a finally block but leaves the
 * key itself.
 */
using Lumina;
using Microsoft.Win32;
using Xunit;

public class HotkeySettingsTests
{
    /// <summary>
    /// The value names that Save writes.
    /// </summary>
    static readonly string[] Names = { "UpModifiers", "UpKey", "DownModifiers", "DownKey", "StepPercent", "Target" };

    static void Clear()
    {
        using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(@"Software\Lumina"))
            foreach (string n in Names) rk.DeleteValue(n, false);
    }

    [Fact]
    public void SavedChordsStepAndTargetLoadBack()
    {
        try
        {
            // Every field differs from its default, so a value silently falling back would fail
            // the check.
            var s = new HotkeySettings
            {
                UpModifiers = NativeMethods.MOD_WIN | NativeMethods.MOD_SHIFT, UpKey = 0x26,
                DownModifiers = NativeMethods.MOD_ALT, DownKey = 0x7C,
                StepPercent = 10, Target = HotkeyTarget.ActiveDisplay
            };
            s.Save();
            var l = HotkeySettings.Load();
            // Expected numbers are typed as uint and double because the boxed values are compared
            // with Equals, where 0x26 as an int would not equal 0x26u.
            Assert.Equal(new object[] { s.UpModifiers, 0x26u, NativeMethods.MOD_ALT, 0x7Cu, 10.0, HotkeyTarget.ActiveDisplay },
                         new object[] { l.UpModifiers, l.UpKey, l.DownModifiers, l.DownKey, l.StepPercent, l.Target });
        }
        finally { Clear(); }
    }

    [Fact]
    public void MissingOrUnreadableValuesGiveDefaults()
    {
        try
        {
            Clear();
            using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(@"Software\Lumina"))
            {
                // A string value is not an int to Read, so UpKey falls back to PageUp.
                rk.SetValue("UpKey", "PageUp");
                // A DWORD that names no HotkeyTarget member, which Load must drop for the default.
                rk.SetValue("Target", 7, RegistryValueKind.DWord);
            }
            var l = HotkeySettings.Load();
            Assert.Equal("Ctrl + Alt + PageUp", l.UpDisplay);
            Assert.Equal("Ctrl + Alt + PageDown", l.DownDisplay);
            Assert.Equal(5.0, l.StepPercent);
            Assert.Equal(HotkeyTarget.AllDisplays, l.Target);
        }
        finally { Clear(); }
    }

    [Fact]
    public void ChordNamesModifiersInFixedOrder()
    {
        // Flags are set in reverse order, yet the text must list Ctrl first.
        var s = new HotkeySettings { UpModifiers = NativeMethods.MOD_WIN | NativeMethods.MOD_SHIFT | NativeMethods.MOD_ALT | NativeMethods.MOD_CTRL, UpKey = 'B' };
        Assert.Equal("Ctrl + Alt + Shift + Win + B", s.UpDisplay);
    }

    [Fact]
    public void KeysAreNamedReadably()
    {
        Assert.Equal("K", KeyNames.Key('K'));
        Assert.Equal("7", KeyNames.Key('7'));
        // 0x7C has no special case and takes its name from the Keys enum.
        Assert.Equal("F13", KeyNames.Key(0x7C));
        Assert.Equal("PageUp", KeyNames.Key(0x21));
    }
}
