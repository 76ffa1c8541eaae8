/*
 * Tests that V2 device enrollment rejects a missing or incomplete challenge before any device key
 * is used, and that the commercial worker gate stays closed even when a file with the production
 * executable name is present.
 */
using BriteRen.Vmod3;

namespace ZalmeFen.Tests;

public class DeviceV2Tests
{
    /// <summary>
    /// Fixes the challenge id, the 64-character value and an expiry far in the future, so only the
    /// canonical body changes from case to case.
    /// </summary>
    private static Vm3DeviceV2EnrollmentClient.IssuedChallenge Challenge(string canonical) =>
        new("c1", canonical, new string('a', 64), "2999-01-01T00:00:00Z");

    [Fact]
    public async Task EnrollmentRefusesAChallengeWithoutItsAccountBeforeAnyKeyIsUsed()
    {
        var client = new Vm3DeviceV2EnrollmentClient(new HttpClient());
        // The device is never touched on these paths, so none is needed here.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.CompleteIssuedChallengeAsync(null!, Challenge("[1]"), "bearer"));
        // A body that is not JSON fails while it is parsed.
        await Assert.ThrowsAnyAsync<System.Text.Json.JsonException>(() => client.CompleteIssuedChallengeAsync(null!, Challenge("not json"), "bearer"));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.CompleteIssuedChallengeAsync(null!, null, "bearer"));
        // The task is discarded, so this InvalidOperationException is thrown by the call itself;
        // its message names the missing field.
        var noLicense = Assert.Throws<InvalidOperationException>(() => { _ = client.CompleteIssuedChallengeAsync(null!, Challenge("{\"customer_id\":\"7\"}"), "bearer"); });
        Assert.Equal("VMOD3_V2_RESPONSE_MISSING_license_id", noLicense.Message);
        // A blank customer_id is refused even though license_id is present.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.CompleteIssuedChallengeAsync(null!, Challenge("{\"customer_id\":\" \",\"license_id\":\"L\"}"), "bearer"));
    }

    [Fact]
    public void CommercialWorkerGateStaysClosed()
    {
        Assert.False(Vm3CommercialV2WorkerGate.CommercialWorkerConfigured);
        var dir = TestHome.NewDir();
        File.WriteAllText(Path.Combine(dir, Vm3CommercialV2WorkerGate.ProductionExecutableName), "worker");
        // A file with the production name is not enough while the gate is not configured.
        var ex = Assert.Throws<UnauthorizedAccessException>(() => Vm3CommercialV2WorkerGate.RequireCommercialWorker(dir));
        Assert.Equal("VMOD3_COMMERCIAL_V2_WORKER_NOT_HOMOLOGATED", ex.Message);
        Assert.Throws<UnauthorizedAccessException>(() => Vm3OwnerWorkerAttestation.RequireOwnerSignedWorker(dir, new string('1', 64)));
        Assert.False(Vm3CommercialV2WorkerGate.IsValidSha256(new string('0', 64)));
    }
}
