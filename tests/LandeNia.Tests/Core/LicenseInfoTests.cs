/*
 * Edition rules of LicenseInfo: which editions are full, unlimited or expired.
 */
using LandeNia.Core.Interfaces;
using Xunit;

namespace LandeNia.Tests.Core;

public class LicenseInfoTests
{
    [Fact]
    public void Editions_map_to_full_and_unlimited_as_documented()
    {
        // The Free edition is neither unlimited nor expired.
        Assert.False(LicenseInfo.Free.IsUnlimited);
        Assert.False(LicenseInfo.Free.IsExpired);
        // An Nfr edition is unlimited but not full.
        var nfr = new LicenseInfo(LicenseEdition.Nfr, "a@b.c", null, null);
        Assert.True(nfr.IsUnlimited);
        Assert.False(nfr.IsFull);
        // A full edition dated one day in the past stays full but counts as expired.
        var lapsed = new LicenseInfo(LicenseEdition.Full, "a@b.c", DateTimeOffset.UtcNow.AddDays(-1), null);
        Assert.True(lapsed.IsFull && lapsed.IsExpired);
    }
}
