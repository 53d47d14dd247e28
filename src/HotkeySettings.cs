/*
 * Holds the two brightness hotkey chords, the step size and the target choice, reads them from
 * HKCU and writes them back as DWORD values, and formats each chord as text. Load starts from the
 * field defaults and replaces only values that are present and of DWORD kind, so a missing key or
 * an unusable value keeps the default. Registry failures in Load or Save are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Lumina
{
    /// <summary>The Pro brightness hotkeys, kept per user as DWORDs under HKCU\Software\Lumina.</summary>
    internal sealed class HotkeySettings
    {
        /// <summary>
        /// Load opens this key read-only and treats its absence as all defaults; Save creates it if
        /// needed.
        /// </summary>
        const string REG_KEY = @"Software\Lumina";

        // MOD_* flags and virtual-key codes as RegisterHotKey takes them; key 0 = unset.
        public uint UpModifiers = NativeMethods.MOD_CTRL | NativeMethods.MOD_ALT, UpKey = 0x21;       // PageUp
        public uint DownModifiers = NativeMethods.MOD_CTRL | NativeMethods.MOD_ALT, DownKey = 0x22;   // PageDown
        /// <summary>
        /// Saved as a whole-number DWORD through Math.Round, which rounds halves to even: 2.5 is
        /// stored as 2 and 7.5 as 8.
        /// </summary>
        public double StepPercent = 5;
        public HotkeyTarget Target = HotkeyTarget.AllDisplays;

        public string UpDisplay { get { return Chord(UpModifiers, UpKey); } }
        public string DownDisplay { get { return Chord(DownModifiers, DownKey); } }

        /// <summary>
        /// Modifiers are named in a fixed Ctrl, Alt, Shift, Win order whatever the bit order, and
        /// the key name always comes last: MOD_WIN | MOD_SHIFT with key 0x26 gives "Shift + Win +
        /// Up".
        /// </summary>
        static string Chord(uint mods, uint key)
        {
            var parts = new List<string>();
            if ((mods & NativeMethods.MOD_CTRL) != 0) parts.Add("Ctrl");
            if ((mods & NativeMethods.MOD_ALT) != 0) parts.Add("Alt");
            if ((mods & NativeMethods.MOD_SHIFT) != 0) parts.Add("Shift");
            if ((mods & NativeMethods.MOD_WIN) != 0) parts.Add("Win");
            parts.Add(KeyNames.Key(key));
            return string.Join(" + ", parts);
        }

        public static HotkeySettings Load()
        {
            HotkeySettings s = new HotkeySettings();
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(REG_KEY))
                {
                    if (rk == null) return s;
                    // Values are copied one by one, so an exception part way through returns the
                    // earlier ones loaded and the later ones at their defaults.
                    s.UpModifiers = Read(rk, "UpModifiers", s.UpModifiers);
                    s.UpKey = Read(rk, "UpKey", s.UpKey);
                    s.DownModifiers = Read(rk, "DownModifiers", s.DownModifiers);
                    s.DownKey = Read(rk, "DownKey", s.DownKey);
                    // The fallback of 0 lets a missing value and a stored 0 both keep the default
                    // of 5 instead of giving a zero step.
                    uint step = Read(rk, "StepPercent", 0);
                    if (step > 0) s.StepPercent = step;
                    uint target = Read(rk, "Target", (uint)s.Target);
                    // A stored number that names no HotkeyTarget member is ignored and the default
                    // target stays.
                    if (Enum.IsDefined(typeof(HotkeyTarget), (int)target)) s.Target = (HotkeyTarget)target;
                }
            }
            catch (Exception ex) { Log.Write("Hotkey settings read: " + ex.Message); }
            return s;
        }

        /// <summary>
        /// Only a value that GetValue returns as int, which is how DWORDs come back, is used;
        /// strings, QWORDs and missing names give the fallback. The int is reinterpreted bit for
        /// bit, so -1 becomes 0xFFFFFFFF.
        /// </summary>
        static uint Read(RegistryKey rk, string name, uint fallback)
        {
            object v = rk.GetValue(name);
            return v is int ? (uint)(int)v : fallback;
        }

        public void Save()
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(REG_KEY))
                {
                    rk.SetValue("UpModifiers", (int)UpModifiers, RegistryValueKind.DWord);
                    rk.SetValue("UpKey", (int)UpKey, RegistryValueKind.DWord);
                    rk.SetValue("DownModifiers", (int)DownModifiers, RegistryValueKind.DWord);
                    rk.SetValue("DownKey", (int)DownKey, RegistryValueKind.DWord);
                    rk.SetValue("StepPercent", (int)Math.Round(StepPercent), RegistryValueKind.DWord);
                    rk.SetValue("Target", (int)Target, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex) { Log.Write("Hotkey settings save: " + ex.Message); }
        }
    }

    internal static class KeyNames
    {
        /// <summary>Readable name of a virtual key. Keys gives one value several names
        /// (Prior/PageUp, Next/PageDown, Return/Enter), so those are named here.</summary>
        public static string Key(uint vk)
        {
            // ASCII digits and capital letters have the same codes as their virtual keys, so the
            // character itself is the name.
            if ((vk >= '0' && vk <= '9') || (vk >= 'A' && vk <= 'Z')) return ((char)vk).ToString();
            switch (vk)
            {
                case 0x21: return "PageUp";
                case 0x22: return "PageDown";
                case 0x0D: return "Enter";
            }
            // F1–F24, Up, Down, Left, Right, Home, End, Insert, Delete, Space and the rest
            return ((System.Windows.Forms.Keys)vk).ToString();
        }
    }
}
