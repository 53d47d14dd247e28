using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Lumina
{
    internal static class HdrDisplayService
    {
        // Range of SDR-white levels, in nits, that the HDR output is held to.
        public const double MIN_NITS = 80.0;
        public const double MAX_NITS = 480.0;

        public class DisplayInfo
        {
            public NativeMethods.LUID AdapterId;
            public uint TargetId;
            public string FriendlyName;
            public string DevicePath;
            public string GdiDeviceName;
            public uint RawLevel;
            // Peak luminance read from the panel's EDID (CTA-861 HDR static metadata),
            // in whole nits. 0 = not reported (or unreadable).
            public uint PeakNits;

            // Driver units: 1000 = 80 nits, so nits = raw / 12.5.
            public double Nits { get { return RawToNits(RawLevel); } }

            // Cache key
            public string Key { get { return AdapterId.HighPart + ":" + AdapterId.LowPart + ":" + TargetId; } }
        }

        // Linear mapping between nits and the driver's SDR-white value,
        // clamped to MIN_NITS..MAX_NITS.
        public static uint NitsToRaw(double nits)
        {
            nits = Math.Max(MIN_NITS, Math.Min(MAX_NITS, nits));
            return (uint)Math.Round(nits * 12.5);
        }

        public static double RawToNits(uint raw)
        {
            return Math.Max(MIN_NITS, Math.Min(MAX_NITS, raw / 12.5));
        }

        // Enumerate displays + their current SDR-white levels via DisplayConfig API
        public static List<DisplayInfo> GetActiveHdrDisplays()
        {
            var result = new List<DisplayInfo>();

            uint pathCount, modeCount;
            var err = NativeMethods.GetDisplayConfigBufferSizes(NativeMethods.QDC_ONLY_ACTIVE_PATHS, out pathCount, out modeCount);
            if (err != NativeMethods.ERROR_SUCCESS || pathCount == 0) return result;

            var paths = new NativeMethods.DISPLAYCONFIG_PATH_INFO[pathCount];
            var modes = new NativeMethods.DISPLAYCONFIG_MODE_INFO[modeCount];
            err = NativeMethods.QueryDisplayConfig(NativeMethods.QDC_ONLY_ACTIVE_PATHS, ref pathCount, paths, ref modeCount, modes, IntPtr.Zero);
            if (err != NativeMethods.ERROR_SUCCESS) return result;

            for (int i = 0; i < pathCount; ++i)
            {
                var path = paths[i];

                // Filter: only displays with HDR enabled
                if (!IsHdrEnabled(path)) continue;

                // Get current level
                NativeMethods.DISPLAYCONFIG_SDR_WHITE_LEVEL swl = new NativeMethods.DISPLAYCONFIG_SDR_WHITE_LEVEL();
                swl.header.type = NativeMethods.DISPLAYCONFIG_DEVICE_INFO_GET_SDR_WHITE_LEVEL;
                swl.header.size = (uint)Marshal.SizeOf(typeof(NativeMethods.DISPLAYCONFIG_SDR_WHITE_LEVEL));
                swl.header.adapterId = path.targetInfo.adapterId;
                swl.header.id = path.targetInfo.id;

                if (NativeMethods.DisplayConfigGetDeviceInfo(ref swl) != NativeMethods.ERROR_SUCCESS) continue;

                var dInfo = new DisplayInfo
                {
                    AdapterId = path.targetInfo.adapterId,
                    TargetId = path.targetInfo.id,
                    FriendlyName = "HDR display",
                    RawLevel = swl.SDRWhiteLevel
                };

                // Friendly name + device path (for EDID lookup)
                var tdn = new NativeMethods.DISPLAYCONFIG_TARGET_DEVICE_NAME();
                tdn.header.type = NativeMethods.DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME;
                tdn.header.size = (uint)Marshal.SizeOf(typeof(NativeMethods.DISPLAYCONFIG_TARGET_DEVICE_NAME));
                tdn.header.adapterId = path.targetInfo.adapterId;
                tdn.header.id = path.targetInfo.id;
                if (NativeMethods.DisplayConfigGetDeviceInfo(ref tdn) == NativeMethods.ERROR_SUCCESS)
                {
                    if (!string.IsNullOrEmpty(tdn.monitorFriendlyDeviceName)) dInfo.FriendlyName = tdn.monitorFriendlyDeviceName;
                    dInfo.DevicePath = tdn.monitorDevicePath;
                }

                // GDI source name (e.g. \\.\DISPLAY1)
                var sdn = new NativeMethods.DISPLAYCONFIG_SOURCE_DEVICE_NAME();
                sdn.header.type = NativeMethods.DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME;
                sdn.header.size = (uint)Marshal.SizeOf(typeof(NativeMethods.DISPLAYCONFIG_SOURCE_DEVICE_NAME));
                sdn.header.adapterId = path.sourceInfo.adapterId;
                sdn.header.id = path.sourceInfo.id;
                if (NativeMethods.DisplayConfigGetDeviceInfo(ref sdn) == NativeMethods.ERROR_SUCCESS)
                {
                    dInfo.GdiDeviceName = sdn.viewGdiDeviceName;
                }

                // EDID peak luminance
                dInfo.PeakNits = GetPeakNits(dInfo.DevicePath);

                result.Add(dInfo);
            }
            return result;
        }

        // HDR (advanced color) is enabled and the display is not merely in
        // wide-color-enforced mode.
        private static bool IsHdrEnabled(NativeMethods.DISPLAYCONFIG_PATH_INFO path)
        {
            NativeMethods.DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO aci = new NativeMethods.DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO();
            aci.header.type = NativeMethods.DISPLAYCONFIG_DEVICE_INFO_GET_ADVANCED_COLOR_INFO;
            aci.header.size = (uint)Marshal.SizeOf(typeof(NativeMethods.DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO));
            aci.header.adapterId = path.targetInfo.adapterId;
            aci.header.id = path.targetInfo.id;
            if (NativeMethods.DisplayConfigGetDeviceInfo(ref aci) != NativeMethods.ERROR_SUCCESS) return false;

            bool enabled = (aci.value & 2u) != 0;
            bool wideColorEnforced = (aci.value & 4u) != 0;
            return enabled && !wideColorEnforced;
        }

        // Set a display's SDR white level, in nits (clamped to MIN_NITS..MAX_NITS).
        public static void SetNits(DisplayInfo d, double nits)
        {
            if (d == null) return;
            uint raw = NitsToRaw(nits);
            NativeMethods.DISPLAYCONFIG_SET_SDR_WHITE_LEVEL set = new NativeMethods.DISPLAYCONFIG_SET_SDR_WHITE_LEVEL();
            set.header.type    = NativeMethods.DISPLAYCONFIG_DEVICE_INFO_SET_SDR_WHITE_LEVEL;
            set.header.size    = (uint)Marshal.SizeOf(typeof(NativeMethods.DISPLAYCONFIG_SET_SDR_WHITE_LEVEL));
            set.header.adapterId = d.AdapterId;
            set.header.id        = d.TargetId;
            set.SDRWhiteLevel  = raw;
            set.finalValue     = 1;
            int rc = NativeMethods.DisplayConfigSetDeviceInfo(ref set);
            if (rc == NativeMethods.ERROR_SUCCESS)
            {
                d.RawLevel = raw;
                return;
            }

            Log.Write("SetSdrWhiteLevel failed rc=" + rc + " on " + d.FriendlyName);
        }

        // Peak luminance (nits) from the panel's EDID, in whole nits, or 0 when nothing
        // usable is found. Result cached per device path.
        private static readonly Dictionary<string, uint> peakCache = new Dictionary<string, uint>();

        private static uint GetPeakNits(string devicePath)
        {
            if (string.IsNullOrEmpty(devicePath)) return 0;
            lock (peakCache) { uint cached; if (peakCache.TryGetValue(devicePath, out cached)) return cached; }

            // Device path looks like \\?\DISPLAY#LGD067D#5&31F71CF9&0&UID...#{guid}
            // The EDID lives at HKLM\SYSTEM\CurrentControlSet\Enum\DISPLAY\<inst>\<uid>\Device Parameters\EDID
            uint peak = 0;
            try
            {
                string[] seg = devicePath.Split('#');
                if (seg.Length >= 3)
                {
                    string key = @"SYSTEM\CurrentControlSet\Enum\DISPLAY\" + seg[1] + @"\" + seg[2] + @"\Device Parameters";
                    using (RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key))
                    {
                        byte[] edid = rk == null ? null : rk.GetValue("EDID") as byte[];
                        if (edid != null) peak = ParseEdidPeak(edid);
                    }
                }
            }
            catch (Exception ex) { Log.Write("EDID read: " + ex.Message); }
            lock (peakCache) { peakCache[devicePath] = peak; }
            return peak;
        }

        // Walk the EDID CTA-861 extension blocks for the HDR Static Metadata Data Block
        // (extended tag 0x06) and read Desired Content Max Luminance (byte N+4), decoded as
        // per CTA-861-3: nits = 50 * 2^(CV/32).
        private static uint ParseEdidPeak(byte[] edid)
        {
            if (edid.Length < 256) return 0;
            int extCount = edid[126];
            for (int b = 1; b <= extCount && (b + 1) * 128 <= edid.Length; b++)
            {
                int baseOff = b * 128;
                if (edid[baseOff] != 0x02) continue;                   // not a CTA-861 extension
                int dtdStart = baseOff + edid[baseOff + 2];            // byte 2 = 4 + (non-native PT DTDs * 18)
                int i = baseOff + 4;                                   // data block collection
                while (i < dtdStart && i < baseOff + 127)
                {
                    int tag = (edid[i] >> 5) & 0x7;
                    int len = edid[i] & 0x1F;
                    if (tag == 0x07 && len >= 4 && i + 4 < edid.Length && edid[i + 1] == 0x06)
                    {
                        byte cv = edid[i + 4];                         // Desired Content Max Luminance
                        if (cv > 0) return (uint)Math.Round(50.0 * Math.Pow(2.0, cv / 32.0));
                    }
                    i += 1 + len;
                }
            }
            return 0;
        }
    }
}
