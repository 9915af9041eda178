using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using IxleVel.Agent.Core.Licensing;

namespace IxleVel.Tests.Licensing;

// No genuine key exists in this project, so these tests stay behind the check: they cover the
// states without a key and the keys that must be refused.
public sealed class LicenceServiceTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
    private readonly string _root = Directory.CreateTempSubdirectory("licence-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    // A well-formed key for both packs, signed by a key pair made here rather than the server's.
    private static string Forged()
    {
        using ECDsa ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        byte[] content = Encoding.UTF8.GetBytes("""{"packs":["legal","msp"],"expiresAt":"2099-01-01T00:00:00Z"}""");
        return Base64Url.EncodeToString(content) + "." + Base64Url.EncodeToString(ecdsa.SignData(content, HashAlgorithmName.SHA256));
    }

    [Theory]
    [InlineData("")]
    [InlineData("not a key")]
    [InlineData("e30.AAAA")]
    [InlineData("forged")]
    [InlineData("truncated")]
    public void InstallKey_refuses_anything_not_signed_by_the_server(string key)
    {
        var forged = Forged();
        key = key switch { "forged" => forged, "truncated" => forged[..^10], _ => key };
        var licence = new LicenceService(_root);

        Assert.False(licence.InstallKey(key));
        Assert.Empty(Directory.GetFiles(_root));
        Assert.False(licence.Evaluate(Now, Now).HasPack("legal"));
    }

    [Theory]
    [InlineData(null, LicenceStatus.Evaluation, true)]
    [InlineData(1, LicenceStatus.Evaluation, true)]
    [InlineData(LicenceService.EvaluationDays + 1, LicenceStatus.Expired, false)]
    public void Without_a_key_the_evaluation_runs_from_first_use_then_blocks_with_no_pack(int? daysSinceFirstUse, LicenceStatus due, bool collecting)
    {
        DateTimeOffset? firstEventAt = daysSinceFirstUse is int days ? Now.AddDays(-days) : null;
        var state = new LicenceService(_root).Evaluate(Now, firstEventAt);

        Assert.Equal(due, state.Status);
        Assert.Equal(collecting, LicenceService.IsCollectionAllowed(state));
        Assert.False(state.HasPack("legal") || state.HasPack("MSP"));
    }
}
