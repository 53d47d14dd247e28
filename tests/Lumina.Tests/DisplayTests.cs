/*
 * Pins the nits-to-driver-unit conversion and the marshalled sizes of the DisplayConfig packets.
 * The assembly attribute turns off parallel runs for every test class, so the tests that share
 * HKCU\Software\Lumina and the Run key do not race.
 */
using System.Runtime.InteropServices;
using Lumina;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DisplayTests
{
    [Fact]
    public void NitsMapToDriverUnitsWithinRange()
    {
        Assert.Equal(1000u, HdrDisplayService.NitsToRaw(80));
        // 200.05 × 12.5 = 2500.625, rounded to 2501; 20 and 1000 nits fall outside the range and
        // clamp to 1000 and 6000.
        Assert.Equal(2501u, HdrDisplayService.NitsToRaw(200.05));
        Assert.Equal(1000u, HdrDisplayService.NitsToRaw(20));
        Assert.Equal(6000u, HdrDisplayService.NitsToRaw(1000));
        Assert.Equal(200.0, HdrDisplayService.RawToNits(2500));
        // Raw values clamp the same way: 0 reads as 1000, or 80 nits, and 9000 as 6000, or 480
        // nits.
        Assert.Equal(80.0, HdrDisplayService.RawToNits(0));
        Assert.Equal(480.0, HdrDisplayService.RawToNits(9000));
    }

    [Fact]
    public void DisplayConfigStructsMatchWindowsLayout()
    {
        Assert.Equal(20, Marshal.SizeOf(typeof(NativeMethods.DISPLAYCONFIG_DEVICE_INFO_HEADER)));
        Assert.Equal(72, Marshal.SizeOf(typeof(NativeMethods.DISPLAYCONFIG_PATH_INFO)));
        Assert.Equal(64, Marshal.SizeOf(typeof(NativeMethods.DISPLAYCONFIG_MODE_INFO)));
        Assert.Equal(420, Marshal.SizeOf(typeof(NativeMethods.DISPLAYCONFIG_TARGET_DEVICE_NAME)));
        Assert.Equal(84, Marshal.SizeOf(typeof(NativeMethods.DISPLAYCONFIG_SOURCE_DEVICE_NAME)));
        Assert.Equal(24, Marshal.SizeOf(typeof(NativeMethods.DISPLAYCONFIG_SDR_WHITE_LEVEL)));
        Assert.Equal(32, Marshal.SizeOf(typeof(NativeMethods.DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO)));
        // 20-byte header, 4-byte level and 1-byte flag, padded to 28.
        Assert.Equal(28, Marshal.SizeOf(typeof(NativeMethods.DISPLAYCONFIG_SET_SDR_WHITE_LEVEL)));
    }
}
