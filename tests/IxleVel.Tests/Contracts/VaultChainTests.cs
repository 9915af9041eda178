using IxleVel.SharedContracts;

namespace IxleVel.Tests.Contracts;

public class VaultChainTests
{
    private static readonly Guid Tenant = Guid.NewGuid();

    [Fact]
    public void Chain_with_a_rewritten_or_reordered_link_does_not_verify()
    {
        using var founderKeys = VaultDeviceKeys.Create();
        using var recoveryKeys = VaultDeviceKeys.Create();
        var founder = founderKeys.PublicKeys(Guid.NewGuid(), "Desk");
        var now = DateTimeOffset.UnixEpoch;

        var genesis = VaultChain.Genesis(Guid.NewGuid(), Tenant, founder, founderKeys, recoveryKeys.PublicKeys(Guid.Empty, "Recovery"), now);
        // Each Add is built on the state the chain verifies to so far, so the state is read back
        // after every link.
        var afterGenesis = VaultChain.Verify([genesis], Tenant).State!;
        var addLaptop = VaultChain.Add(afterGenesis, Member("Laptop"), founder.DeviceId, founderKeys, now);
        var state = VaultChain.Verify([genesis, addLaptop], Tenant).State!;
        var addTablet = VaultChain.Add(state, Member("Tablet"), founder.DeviceId, founderKeys, now);
        Assert.True(VaultChain.Verify([genesis, addLaptop, addTablet], Tenant).IsValid);

        // Another link 1, validly signed (the next link no longer follows it), and one edited under the old signature.
        var resigned = VaultChain.Add(afterGenesis, Member("Intruder"), founder.DeviceId, founderKeys, now);
        // The edited link keeps addLaptop's signature over the old body, so only its body differs.
        var body = addLaptop.TryReadBody()! with { Member = Member("Intruder") };
        var edited = addLaptop with { Body = Convert.ToBase64String(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(body, VaultSchema.Json)) };

        Assert.False(VaultChain.Verify([genesis, resigned, addTablet], Tenant).IsValid);
        Assert.False(VaultChain.Verify([genesis, edited], Tenant).IsValid);
        // Both links are validly signed here, but addTablet was built on the state after
        // addLaptop, so swapping them must fail.
        Assert.False(VaultChain.Verify([genesis, addTablet, addLaptop], Tenant).IsValid);
    }

    private static VaultMemberKeys Member(string name)
    {
        using var keys = VaultDeviceKeys.Create();
        return keys.PublicKeys(Guid.NewGuid(), name);
    }
}
