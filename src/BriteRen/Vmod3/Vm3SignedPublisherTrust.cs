namespace BriteRen.Vmod3
{
    /// <summary>
    /// Publisher certificate pins for the commercial V2 worker. No commercial publisher pin is
    /// shipped in this build, so no pin is recognised and every image is refused (fail-closed).
    /// </summary>
    internal static class Vm3SignedPublisherTrust
    {
        internal static bool IsCommercialPublisherPin(string pin) => false;

        internal static void RequireTrustedCodeSigningImage(string path, string pin) =>
            throw new UnauthorizedAccessException("VMOD3_PUBLISHER_PIN_NOT_TRUSTED");
    }
}
