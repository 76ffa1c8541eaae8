/*
 * Holds one mod file's catalogue record as public mutable fields: its sizes and hashes, where it
 * downloads from and is stored locally, its release and commercial state, and how the store
 * presents it. Strings start as empty text, not null, except a few with set defaults, such as the
 * Mods category, the ETS2 game and the checkout path.
 */
namespace BriteRen
{
    internal sealed class ModFile
    {
        public long Size;
        public bool Protected;
        public long PackageSize;
        public bool EditorEnabled;
        public bool Purchasable;
        public bool FreeClaimable;
        public bool IsCurrentRelease;
        public bool ShowOnHome;
        public int FeaturedOrder;
        public string FileName = "";
        public string Url = "";
        public string RelativePath = "";
        public string Sha256 = "";
        public string Category = "Mods";
        public string ContentCategory = "";
        public string GroupName = "";
        public string ArtifactId = "";
        public string ProductId = "";
        public string GameVariant = "ETS2";
        public string DownloadIdentifier = "";
        public string DeliveryType = "";
        public string ManifestUrl = "";
        public string ReleaseId = "";
        public string Version = "";
        public string LocalPackagePath = "";
        public string Subtitle = "";
        public string Compatibility = "ETS2 1.60.x";
        public string CoverImage = "";
        public string HoverPreviewMedia = "";
        public string HoverPreviewType = "image";
        /// <summary>
        /// Both lists start empty rather than null, so callers can add or enumerate them without a
        /// null check.
        /// </summary>
        public List<string> GalleryImages = new();
        public string PackageSha256 = "";
        /// <summary>
        /// The entry starts out owned and with an active release; code that loads it must set these
        /// to false to say otherwise.
        /// </summary>
        public bool Owned = true;
        public bool HasActiveRelease = true;
        public string CurrentReleaseId = "";
        public string CurrentArtifactId = "";
        public string CommercialStatus = "available";
        public string PriceLabel = "";
        public string CheckoutApiUrl = "/api/store/checkout";
        public List<string> EditorCapabilities = new();
    }
}
