/*
 * Checks that a too-short license key is refused and that a license record written straight into
 * the registry does not count as Pro.
 */
using Lumina;
using Microsoft.Win32;
using Xunit;

public class LicenseTests
{
    [Fact]
    public void ShortKeyIsRefusedAtOnce()
    {
        bool? ok = null;
        string message = null;
        // The assertions run right after the call, so the callback must be invoked before
        // ActivateKey returns.
        LicenseManager.ActivateKey("  ab12  ", (o, m) => { ok = o; message = m; });
        Assert.False(ok);
        Assert.Equal("Please paste your full license key.", message);
    }

    // The only IsProLicensed call in the run: its answer is cached.
    [Fact]
    public void HandEditedRecordDoesNotUnlockPro()
    {
        using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(@"Software\Lumina\License"))
        {
            rk.SetValue("Key", "ABCD-1234-EFGH-5678");
            rk.SetValue("InstanceId", "instance-1");
            // A made-up signature beside plausible key and instance values.
            rk.SetValue("Signature", new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 });
        }
        try
        {
            Assert.False(LicenseManager.IsProLicensed());
        }
        finally
        {
            // Removes the whole License subkey; false avoids an exception if it is already gone.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Lumina\License", false);
        }
    }
}
