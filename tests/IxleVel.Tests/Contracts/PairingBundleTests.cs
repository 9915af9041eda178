using IxleVel.SharedContracts;

namespace IxleVel.Tests.Contracts;

public class PairingBundleTests
{
    [Fact]
    public void Pairing_bundle_round_trips_through_its_text()
    {
        var bundle = new PairingBundle
        {
            RelayUrl = "https://relay.example",
            IdentityUrl = "https://id.example",
            TenantId = Guid.NewGuid(),
            DesktopDeviceId = Guid.NewGuid(),
            DesktopName = "Desk",
            KeyBase64 = Convert.ToBase64String(CompanionCrypto.GenerateKey()),
            EnrolmentCode = "123456",
        };

        Assert.True(PairingBundle.TryDecode(bundle.Encode(), out var decoded));
        Assert.Equal(bundle, decoded);
        // Only the "ixlevel-pair:" prefix decodes; the same payload under another scheme must be
        // refused.
        Assert.False(PairingBundle.TryDecode(bundle.Encode().Replace("ixlevel-pair:", "ixlevel-link:"), out _));
    }
}
