/*
 * Runs a two-step device enrollment against a fixed HTTPS authority using a portal Bearer token.
 * BeginAsync or BeginReplacementAsync posts the device's public key and a step-up password, then
 * returns an IssuedChallenge. CompleteIssuedChallengeAsync reads the customer and license IDs from
 * that challenge's JSON and hands them to CompleteAsync. CompleteAsync has the device sign the
 * challenge, posts the signature, and returns true only when the server reports the same device as
 * ACTIVE. Every request is built by Request, and every response passes ReadResponse's size limit
 * and its "ok": true check.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;

namespace BriteRen.Vmod3
{
    /// <summary>
    /// Enrolls this Windows device for /vm3 access.  The caller supplies the
    /// signed-in Bearer token plus a fresh step-up password, which is only
    /// sent with the challenge request and never stored.
    /// </summary>
    internal sealed class Vm3DeviceV2EnrollmentClient
    {
        /// <summary>
        /// Injectable so another configured client can be supplied. A null client is rejected in
        /// the constructor.
        /// </summary>
        private readonly HttpClient _http;
        private static readonly Uri Authority = new("https://portal.example/");
        /// <summary>
        /// Redirects are not followed, so a 3xx answer reaches ReadResponse as a non-success status
        /// and is refused. Cookies are not kept between requests.
        /// </summary>
        private static readonly HttpClient SecureClient = new(new HttpClientHandler
        {
            AllowAutoRedirect = false, UseCookies = false
        })
        {
            Timeout = TimeSpan.FromSeconds(45),
        };

        internal Vm3DeviceV2EnrollmentClient() : this(SecureClient) { }
        internal Vm3DeviceV2EnrollmentClient(HttpClient http)
            => _http = http ?? throw new ArgumentNullException(nameof(http));

        internal sealed record IssuedChallenge(string ChallengeId,
            string CanonicalJson, string DeviceId, string ExpiresAt);

        /// <summary>
        /// A missing, null or non-string property throws with the property name appended to the
        /// code, for example VMOD3_V2_RESPONSE_MISSING_status.
        /// </summary>
        private static string Field(JsonElement e, string name)
        {
            if (!e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String)
                throw new InvalidOperationException($"VMOD3_V2_RESPONSE_MISSING_{name}");
            return v.GetString()!;
        }

        private static bool ValidBearer(string? bearer)
        {
            // Allows up to 8192 characters, each in the range 0x21 to 0x7E.
            if (string.IsNullOrWhiteSpace(bearer) || bearer.Length > 8192) return false;
            foreach (char ch in bearer)
                if (ch <= ' ' || ch >= 0x7f) return false; // header-safe visible US-ASCII
            return true;
        }

        private static HttpRequestMessage Request(HttpMethod method,
            string endpoint, string? bearer, string? deviceId)
        {
            if (!ValidBearer(bearer)) throw new UnauthorizedAccessException("VMOD3_V2_LOGIN_REQUIRED");
            // The device ID must be exactly 64 hex digits in either case.
            if (deviceId!.Length != 64) throw new InvalidOperationException("VMOD3_V2_BAD_DEVICE_ID");
            foreach (char ch in deviceId) if (!Uri.IsHexDigit(ch))
                throw new InvalidOperationException("VMOD3_V2_BAD_DEVICE_ID");
            // Only the enrollment endpoints may carry the portal Bearer token.
            if (!endpoint.StartsWith("/api/vmod3/device-enrollment/", StringComparison.Ordinal) ||
                endpoint.Contains("..") || endpoint.Contains('?'))
                throw new InvalidOperationException("VMOD3_V2_ENDPOINT_FORBIDDEN");
            // The endpoint is resolved against the fixed authority. The prefix, ".." and '?'
            // checks keep the relative path inside the enrollment API.
            var req = new HttpRequestMessage(method, new Uri(Authority, endpoint));
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            req.Headers.Add("X-VMOD3-Device-Protocol", "2");
            req.Headers.Add("X-VMOD3-Device-ID", deviceId);
            req.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true, NoCache = true };
            return req;
        }

        private async Task<JsonDocument> ReadResponse(HttpResponseMessage response,
            CancellationToken cancellationToken)
        {
            if (!response.IsSuccessStatusCode)
                throw new UnauthorizedAccessException(
                    "VMOD3_V2_SERVER_REFUSED_" + ((int)response.StatusCode).ToString());
            // A declared oversize body is refused before reading. A missing length is still capped
            // by the loop below.
            long? contentLength = response.Content.Headers.ContentLength;
            if (contentLength is > 64 * 1024)
                throw new InvalidOperationException("VMOD3_V2_RESPONSE_TOO_LARGE");
            Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            try
            {
                using var bytes = new MemoryStream();
                byte[] chunk = new byte[4096];
                int read;
                while ((read = await stream.ReadAsync(chunk, cancellationToken)) > 0)
                {
                    // For example, after sixteen full 4096-byte chunks the buffer holds exactly
                    // 65536 bytes, which is allowed, and any further byte throws.
                    if (bytes.Length + read > 64 * 1024)
                        throw new InvalidOperationException("VMOD3_V2_RESPONSE_TOO_LARGE");
                    bytes.Write(chunk, 0, read);
                }
                // The depth is capped at 8 and trailing commas are rejected, which keeps parsing
                // strict and shallow.
                var document = JsonDocument.Parse(bytes.ToArray(), new JsonDocumentOptions
                { AllowTrailingCommas = false, MaxDepth = 8 });
                if (document.RootElement.ValueKind != JsonValueKind.Object ||
                    !document.RootElement.TryGetProperty("ok", out var ok) ||
                    ok.ValueKind != JsonValueKind.True)
                {
                    // The document is disposed here because the caller never receives it on this
                    // path.
                    document.Dispose();
                    throw new UnauthorizedAccessException("VMOD3_V2_SERVER_RESPONSE_DENIED");
                }
                return document;
            }
            finally
            {
                // The network stream is released whether parsing succeeded or threw.
                await stream.DisposeAsync();
            }
        }

        internal Task<IssuedChallenge> BeginAsync(Vm3DeviceV2Proof device,
            string? bearer, string? stepUpPassword, CancellationToken ct = default)
            => BeginInternalAsync(device, bearer, stepUpPassword, false, ct);

        internal Task<IssuedChallenge> BeginReplacementAsync(Vm3DeviceV2Proof device,
            string? bearer, string? stepUpPassword, CancellationToken ct = default)
            => BeginInternalAsync(device, bearer, stepUpPassword, true, ct);

        private async Task<IssuedChallenge> BeginInternalAsync(Vm3DeviceV2Proof device,
            string? bearer, string? stepUpPassword, bool approveDeviceReplacement,
            CancellationToken ct)
        {
            if (device is null) throw new ArgumentNullException(nameof(device));
            // Checked before any request is built, so a blank or overlong password never reaches
            // the network.
            if (string.IsNullOrWhiteSpace(stepUpPassword) || stepUpPassword.Length > 4096)
                throw new UnauthorizedAccessException("VMOD3_V2_FRESH_STEP_UP_REQUIRED");
            using var req = Request(HttpMethod.Post,
                "/api/vmod3/device-enrollment/challenges", bearer, device.DeviceId);
            req.Content = JsonContent.Create(new
            {
                deviceId = device.DeviceId,
                stepUpPassword,
                approveDeviceReplacement,
                publicKeySpkiBase64 = device.PublicKeySpkiBase64,
                provider = "windows-cng",
                protectionType = "software-non-exportable"
            });
            // Reading headers first lets ReadResponse enforce its size cap while streaming,
            // instead of after buffering the whole body.
            using var response = await _http.SendAsync(req,
                HttpCompletionOption.ResponseHeadersRead, ct);
            using var document = await ReadResponse(response, ct);
            var data = document.RootElement;
            // A successful response with any other status is still treated as a refused step-up.
            if (Field(data, "status") != "CHALLENGE_ISSUED")
                throw new UnauthorizedAccessException("VMOD3_V2_STEP_UP_REQUIRED");
            var issued = new IssuedChallenge(
                Field(data, "challenge_id"),
                Field(data, "challenge"),
                Field(data, "device_id"),
                Field(data, "expires_at"));
            // The returned device_id must equal the requesting device ordinally. Oversized
            // challenge IDs or JSON are refused with the same code.
            if (issued.ChallengeId.Length > 200 || issued.CanonicalJson.Length > 4096 ||
                !string.Equals(issued.DeviceId, device.DeviceId, StringComparison.Ordinal))
                throw new UnauthorizedAccessException("VMOD3_V2_CHALLENGE_DEVICE_MISMATCH");
            return issued;
        }

        internal Task<bool> CompleteIssuedChallengeAsync(Vm3DeviceV2Proof device,
            IssuedChallenge? challenge, string? bearer,
            CancellationToken ct = default)
        {
            if (challenge is null || string.IsNullOrWhiteSpace(challenge.CanonicalJson) ||
                challenge.CanonicalJson.Length > 4096)
                throw new InvalidDataException("VMOD3_V2_CHALLENGE_INVALID");
            // The canonical challenge is parsed only to extract customer_id and license_id. Its
            // string itself is what gets signed later.
            using var parsed = JsonDocument.Parse(challenge.CanonicalJson, new
                JsonDocumentOptions { AllowTrailingCommas = false, MaxDepth = 5 });
            var root = parsed.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("VMOD3_V2_CHALLENGE_INVALID");
            string customerId = Field(root, "customer_id");
            string licenseId = Field(root, "license_id");
            if (string.IsNullOrWhiteSpace(customerId) || string.IsNullOrWhiteSpace(licenseId))
                throw new InvalidDataException("VMOD3_V2_CHALLENGE_ACCOUNT_INVALID");
            // The extracted strings outlive the parsed document, which is disposed when this
            // method returns.
            return CompleteAsync(device, challenge, bearer, customerId, licenseId, ct);
        }

        internal async Task<bool> CompleteAsync(Vm3DeviceV2Proof device,
            IssuedChallenge? challenge, string? bearer,
            string customerId, string licenseId,
            CancellationToken ct = default)
        {
            if (challenge is null) throw new InvalidOperationException("VMOD3_V2_CHALLENGE_REQUIRED");
            // Only the device the challenge was issued for may sign it.
            if (!string.Equals(challenge.DeviceId, device.DeviceId, StringComparison.Ordinal))
                throw new UnauthorizedAccessException("VMOD3_V2_DEVICE_CHANGED");
            // The signature input combines the challenge JSON, challenge ID, both account IDs and
            // the current UTC time.
            string signature = device.SignIssuedChallenge(challenge.CanonicalJson,
                challenge.ChallengeId, customerId, licenseId, DateTimeOffset.UtcNow);
            using var req = Request(HttpMethod.Post,
                "/api/vmod3/device-enrollment/complete", bearer, device.DeviceId);
            req.Content = JsonContent.Create(new
            {
                challengeId = challenge.ChallengeId,
                challengeSignatureBase64 = signature,
            });
            using var response = await _http.SendAsync(req,
                HttpCompletionOption.ResponseHeadersRead, ct);
            using var document = await ReadResponse(response, ct);
            var data = document.RootElement;
            // Returns false rather than throwing when the server answers ok but names another
            // device or a status other than ACTIVE. Status is compared ignoring case and the
            // device ordinally.
            return string.Equals(Field(data, "device_id"), device.DeviceId,
                    StringComparison.Ordinal)
                && string.Equals(Field(data, "status"), "ACTIVE", StringComparison.OrdinalIgnoreCase);
        }
    }
}
