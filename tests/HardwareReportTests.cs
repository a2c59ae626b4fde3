using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

public sealed class HardwareReportTests
{
    [Fact]
    public void TopologyComesFromTheHelpersSnapshotWithoutWmi()
    {
        // Read as TuneWindow reads the helper's answer. Mono has no WMI, so a fall-through to the
        // query would throw here.
        var snapshot = new JavaScriptSerializer().Deserialize<TuneWindow.Snapshot>(
            "{\"logical\":20,\"model\":\"CPU\",\"p\":{\"count\":6},\"e\":{\"count\":8},\"power\":null}");
        int? cores, threads;
        HardwareReport.ReadTopology(snapshot, out cores, out threads);
        Assert.Equal(14, cores);
        Assert.Equal(20, threads);
    }

    [Fact]
    public void SharingNeedsTheDwordOne()
    {
        const string preferences = @"HKEY_CURRENT_USER\Software\Velbetec\CcXTU";
        // The user's own choice is put back afterwards.
        var saved = Registry.GetValue(preferences, "ShareHardwareOnUpdate", null);
        try
        {
            Registry.SetValue(preferences, "ShareHardwareOnUpdate", "1");
            Assert.False(HardwareReport.SharingEnabled);
            Registry.SetValue(preferences, "ShareHardwareOnUpdate", 2);
            Assert.False(HardwareReport.SharingEnabled);
            Registry.SetValue(preferences, "ShareHardwareOnUpdate", 1);
            Assert.True(HardwareReport.SharingEnabled);
            RemoveChoice();
            Assert.False(HardwareReport.SharingEnabled);
        }
        finally
        {
            if (saved == null) RemoveChoice();
            else Registry.SetValue(preferences, "ShareHardwareOnUpdate", saved);
        }
    }

    private static void RemoveChoice()
    {
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Velbetec\CcXTU"))
            key.DeleteValue("ShareHardwareOnUpdate", false);
    }
}
