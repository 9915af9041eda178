using System.Text.Json;
using IxleVel.SharedContracts;

namespace IxleVel.Tests.Contracts;

public class CompanionCryptoTests
{
    [Fact]
    public void Sealed_payload_opens_only_with_its_key_and_associated_data()
    {
        Guid tenant = Guid.NewGuid(), desktop = Guid.NewGuid(), phone = Guid.NewGuid();
        byte[] key = CompanionCrypto.GenerateKey();
        // A fixed SentAt makes the comparison after the round trip exact.
        var hello = new PairingHello { PhoneName = "Pixel", SentAt = DateTimeOffset.UnixEpoch };
        byte[] sealedBytes = CompanionCrypto.SealJson(
            key, hello, CompanionCrypto.AssociatedData(tenant, desktop, phone, CompanionMessageKinds.PairingHello));

        Assert.True(CompanionCrypto.TryOpen(key, sealedBytes,
            CompanionCrypto.AssociatedData(tenant, desktop, phone, CompanionMessageKinds.PairingHello), out var opened));
        Assert.Equal(hello, JsonSerializer.Deserialize<PairingHello>(opened, CompanionSchema.Json));

        Assert.False(CompanionCrypto.TryOpen(CompanionCrypto.GenerateKey(), sealedBytes,
            CompanionCrypto.AssociatedData(tenant, desktop, phone, CompanionMessageKinds.PairingHello), out _));
        // Swapping desktop and phone must fail, so the associated data depends on order and a
        // message cannot pass as the other direction.
        Assert.False(CompanionCrypto.TryOpen(key, sealedBytes,
            CompanionCrypto.AssociatedData(tenant, phone, desktop, CompanionMessageKinds.PairingHello), out _));
        // Changing nothing but the message kind fails as well.
        Assert.False(CompanionCrypto.TryOpen(key, sealedBytes,
            CompanionCrypto.AssociatedData(tenant, desktop, phone, CompanionMessageKinds.ManualEntries), out _));
    }
}
