namespace BriteRen.Vmod3
{
    /// <summary>
    /// Owner attestation of the commercial V2 worker. No owner anchor is shipped in this build, so
    /// it is not configured and every worker is refused (fail-closed, like the empty pins of
    /// Vm3CommercialV2WorkerGate).
    /// </summary>
    internal static class Vm3OwnerWorkerAttestation
    {
        internal static bool OwnerAnchorConfigured => false;

        internal static void RequireOwnerSignedWorker(string directory, string workerSha256) =>
            throw new UnauthorizedAccessException("VMOD3_OWNER_ANCHOR_NOT_CONFIGURED");
    }
}
