/*
 * Declares the Win32 and DWM entry points and the exact-layout structures passed to them. Display
 * work follows the DisplayConfig pattern: GetDisplayConfigBufferSizes sizes the arrays,
 * QueryDisplayConfig fills the active paths, and a path's adapter LUID and source or target id go
 * into a request header for DisplayConfigGetDeviceInfo or DisplayConfigSetDeviceInfo. Each struct
 * must match the native layout byte for byte, and the tests pin their sizes. WindowsBuild is read
 * once, when the class is first used.
 */
using System;
using System.Runtime.InteropServices;

namespace Lumina
{
    // Win32 declarations: DisplayConfig (SDR white level), window chrome, DPI and hotkeys.
    internal static class NativeMethods
    {
        /// <summary>
        /// The DisplayConfig functions return a Win32 error code, and only this value means
        /// success.
        /// </summary>
        public const int ERROR_SUCCESS = 0;
        /// <summary>
        /// Limits GetDisplayConfigBufferSizes and QueryDisplayConfig to the paths currently in use.
        /// </summary>
        public const uint QDC_ONLY_ACTIVE_PATHS = 2;

        /// <summary>
        /// Request types for header.type; each must be paired with its own packet struct and that
        /// struct's size, or the call fails.
        /// </summary>
        public const uint DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME = 1;
        public const uint DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME = 2;
        public const uint DISPLAYCONFIG_DEVICE_INFO_GET_ADVANCED_COLOR_INFO = 9;
        public const uint DISPLAYCONFIG_DEVICE_INFO_GET_SDR_WHITE_LEVEL = 11;
        public const uint DISPLAYCONFIG_DEVICE_INFO_SET_SDR_WHITE_LEVEL = 0xFFFFFFEE;   // -18

        public const int WM_HOTKEY = 0x0312, WM_DISPLAYCHANGE = 0x007E, WM_SETTINGCHANGE = 0x001A;
        /// <summary>
        /// Bits for RegisterHotKey's modifiers argument, combined with |.
        /// </summary>
        public const uint MOD_ALT = 1, MOD_CTRL = 2, MOD_SHIFT = 4, MOD_WIN = 8;

        // Real OS build: Environment.OSVersion reports 9200 to an app without a compatibility manifest.
        public static readonly int WindowsBuild = ReadWindowsBuild();

        /// <summary>
        /// Adapter identifier, 8 bytes; two packets refer to the same adapter only when both halves
        /// match.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LUID { public uint LowPart; public int HighPart; }

        /// <summary>
        /// Starts every device-info packet, 20 bytes: size must hold the size of the whole packet,
        /// not of this header, and adapterId with id name the source or target taken from a path.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DISPLAYCONFIG_DEVICE_INFO_HEADER
        {
            public uint type;
            public uint size;
            public LUID adapterId;
            public uint id;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DISPLAYCONFIG_PATH_SOURCE_INFO
        {
            public LUID adapterId;
            public uint id;
            public uint modeInfoIdx;
            public uint statusFlags;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DISPLAYCONFIG_RATIONAL { public uint Numerator, Denominator; }

        /// <summary>
        /// The refresh rate is a fraction, Numerator over Denominator; the struct is 48 bytes with
        /// no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DISPLAYCONFIG_PATH_TARGET_INFO
        {
            public LUID adapterId;
            public uint id;
            public uint modeInfoIdx;
            public uint outputTechnology;
            public uint rotation;
            public uint scaling;
            public DISPLAYCONFIG_RATIONAL refreshRate;
            public uint scanLineOrdering;
            public int targetAvailable;
            public uint statusFlags;
        }

        /// <summary>
        /// One element of the QueryDisplayConfig path array, 72 bytes, so the marshalled array
        /// stride matches the native one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DISPLAYCONFIG_PATH_INFO
        {
            public DISPLAYCONFIG_PATH_SOURCE_INFO sourceInfo;
            public DISPLAYCONFIG_PATH_TARGET_INFO targetInfo;
            public uint flags;
        }

        // The 48-byte target/source/desktop mode union after the header is not read.
        [StructLayout(LayoutKind.Sequential, Size = 64)]
        public struct DISPLAYCONFIG_MODE_INFO
        {
            /// <summary>
            /// Only these 16 bytes are read; Size = 64 keeps each array element as large as the
            /// native one so later elements land at the right offsets.
            /// </summary>
            public uint infoType;
            public uint id;
            public LUID adapterId;
        }

        /// <summary>
        /// Unicode ByValTStr fields become inline WCHAR arrays, so the 64- and 128-character names
        /// add 384 bytes to a 36-byte fixed part, 420 in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DISPLAYCONFIG_TARGET_DEVICE_NAME
        {
            public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
            public uint flags;
            public uint outputTechnology;
            public ushort edidManufactureId;
            public ushort edidProductCodeId;
            public uint connectorInstance;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string monitorFriendlyDeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string monitorDevicePath;
        }

        /// <summary>
        /// viewGdiDeviceName holds the GDI name of the source as 32 inline WCHARs, 84 bytes with
        /// the header.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DISPLAYCONFIG_SOURCE_DEVICE_NAME
        {
            public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string viewGdiDeviceName;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DISPLAYCONFIG_SDR_WHITE_LEVEL
        {
            public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
            public uint SDRWhiteLevel;   // 1000 = 80 nits
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO
        {
            public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
            public uint value;           // bit 0 supported, bit 1 enabled, bit 2 wide color enforced
            public uint colorEncoding;
            public uint bitsPerColorChannel;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DISPLAYCONFIG_SET_SDR_WHITE_LEVEL
        {
            public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
            public uint SDRWhiteLevel;
            /// <summary>
            /// finalValue is a single byte; trailing padding brings the packet to 28 bytes, and
            /// that padded size is what header.size must carry.
            /// </summary>
            public byte finalValue;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// Field order follows the Win32 MARGINS struct, left, right, top, bottom, unlike RECT's
        /// left, top, right, bottom.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MARGINS { public int Left, Right, Top, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X, Y;
            public POINT(int x, int y) { X = x; Y = y; }
        }

        /// <summary>
        /// Gives the element counts to allocate before calling QueryDisplayConfig.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPathArrayElements, out uint numModeInfoArrayElements);

        /// <summary>
        /// The counts go in as array lengths and come back as the number of elements filled; with
        /// QDC_ONLY_ACTIVE_PATHS the topology pointer must be IntPtr.Zero.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int QueryDisplayConfig(uint flags, ref uint numPathArrayElements, [Out] DISPLAYCONFIG_PATH_INFO[] pathArray,
                                                    ref uint numModeInfoArrayElements, [Out] DISPLAYCONFIG_MODE_INFO[] modeInfoArray, IntPtr currentTopologyId);

        /// <summary>
        /// One overload per packet type, so each marshals the full struct whose size its header
        /// announces.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_SDR_WHITE_LEVEL requestPacket);
        [DllImport("user32.dll")]
        public static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_TARGET_DEVICE_NAME requestPacket);
        [DllImport("user32.dll")]
        public static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_SOURCE_DEVICE_NAME requestPacket);
        [DllImport("user32.dll")]
        public static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO requestPacket);

        [DllImport("user32.dll")]
        public static extern int DisplayConfigSetDeviceInfo(ref DISPLAYCONFIG_SET_SDR_WHITE_LEVEL setPacket);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        public static extern int GetWindowLong(IntPtr hWnd, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        public static extern int SetWindowLong(IntPtr hWnd, int index, int newLong);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern IntPtr MonitorFromPoint(POINT pt, uint flags);

        /// <summary>
        /// id comes back as the WM_HOTKEY message's wParam; the call returns false when the chord
        /// is already registered, for instance by another program.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>
        /// Frees handles made by Bitmap.GetHicon, which Icon.FromHandle does not own.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        [DllImport("dwmapi.dll")]
        public static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref MARGINS margins);

        [DllImport("shcore.dll")]
        public static extern int GetDpiForMonitor(IntPtr monitor, int dpiType, out uint dpiX, out uint dpiY);

        /// <summary>
        /// dwOSVersionInfoSize must be set to this struct's marshalled size before the call; the
        /// 128-character Unicode string makes it 276 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct RTL_OSVERSIONINFOW
        {
            public uint dwOSVersionInfoSize, dwMajorVersion, dwMinorVersion, dwBuildNumber, dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szCSDVersion;
        }

        /// <summary>
        /// Returns an NTSTATUS, 0 on success, and reports the real build even without a
        /// compatibility manifest.
        /// </summary>
        [DllImport("ntdll.dll")]
        static extern int RtlGetVersion(ref RTL_OSVERSIONINFOW info);

        static int ReadWindowsBuild()
        {
            try
            {
                RTL_OSVERSIONINFOW v = new RTL_OSVERSIONINFOW();
                v.dwOSVersionInfoSize = (uint)Marshal.SizeOf(typeof(RTL_OSVERSIONINFOW));
                // Any nonzero status falls through to the fallback below.
                if (RtlGetVersion(ref v) == 0) return (int)v.dwBuildNumber;
            }
            catch { }
            // Reached when the call fails or throws; this value may be the 9200 described at
            // WindowsBuild.
            return Environment.OSVersion.Version.Build;
        }
    }
}
