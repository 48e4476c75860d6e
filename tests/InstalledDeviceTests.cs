/*
 * Checks how InstalledDevice reads single fields of a PCI device id and matches its vendor.
 */
using DriverUpdater;
using Xunit;

// The fields the AMD graphics SKU and every vendor filter read from a device id.
public class InstalledDeviceTests
{
    static InstalledDevice Device(string id) => new(id, "", "", "", "", null, [], []);

    [Fact]
    public void FieldReadsOneFieldOfThePciId()
    {
        var gpu = Device(@"PCI\VEN_1002&DEV_73BF&SUBSYS_0E3A1002&REV_C1\6&1234&0&0");
        Assert.Equal(("73BF", "C1"), (gpu.Field("DEV"), gpu.Field("REV")));
        // A field missing from the id, and an id with no fields at all, give null.
        Assert.Null(gpu.Field("CC"));
        Assert.Null(Device("HTREE_ROOT_0").Field("DEV"));
    }

    [Fact]
    public void AVendorMatchesOnlyTheWholeVenField()
    {
        Assert.True(Device(@"PCI\VEN_1002&DEV_73BF\0").IsFromVendor("1002"));
        // Neither a longer VEN value nor a shorter requested code may match, so the whole field
        // must be equal.
        Assert.False(Device(@"PCI\VEN_10021&DEV_73BF\0").IsFromVendor("1002"));
        Assert.False(Device(@"PCI\VEN_1002&DEV_73BF\0").IsFromVendor("100"));
    }
}
