/*
 * Builds and reads line-based text frames exchanged with VM Guard. Build serializes a fixed set of
 * fields in a fixed order under a version header and an END line. CanonicalSession produces a
 * separate byte form of a subset of those fields. ParseResponse accepts a reply only if it reports
 * OK for the expected session.
 */
using System.Linq;
using System.Text;

namespace VMGuardLauncher;

internal static class VmLoadingPipeFrame
{
    /// <summary>
    /// Key order used by Build. The first entry must be present in the input but is never written;
    /// the header line comes first instead.
    /// </summary>
    private static readonly string[] Ordered =
    {
        "protocol", "session_id", "product_id", "release_id", "license_id",
        "expires_at", "device_id", "content_key_b64", "device_public_key_b64",
        "device_signature_b64", "receipt_signature_b64", "policy_path",
        "source_path", "shell_path", "expected_regions"
    };

    public static byte[] Build(IReadOnlyDictionary<string, string> fields)
    {
        // The dictionary must hold exactly these keys, no more and no fewer.
        if (fields.Count != Ordered.Length || Ordered.Any(k => !fields.ContainsKey(k)))
            throw new InvalidDataException("Contrato IPC VM Loading incompleto.");
        var text = new StringBuilder("VMG-PIPE-1\n");
        foreach (var key in Ordered.Skip(1))
        {
            var value = fields[key];
            // Values are line-delimited, so blank values and any CR or LF are rejected.
            if (string.IsNullOrWhiteSpace(value) || value.Contains('\r') || value.Contains('\n'))
                throw new InvalidDataException("Campo IPC VM Loading inválido.");
            text.Append(key).Append('=').Append(value).Append('\n');
        }
        text.Append("END\n");
        var bytes = Encoding.UTF8.GetBytes(text.ToString());
        // The limit applies to the encoded UTF-8 bytes: 512 * 1024 = 524288.
        if (bytes.Length > 512 * 1024)
            throw new InvalidDataException("Quadro IPC VM Loading excede o limite.");
        return bytes;
    }

    public static byte[] CanonicalSession(IReadOnlyDictionary<string, string> fields)
    {
        // This key list leaves out content_key_b64 and device_signature_b64 but keeps protocol.
        // Values are written as given, without the checks that Build applies, and a missing key
        // throws KeyNotFoundException.
        var keys = new[]
        {
            "protocol", "session_id", "product_id", "release_id", "license_id",
            "expires_at", "device_id", "device_public_key_b64",
            "receipt_signature_b64", "policy_path", "source_path", "shell_path",
            "expected_regions"
        };
        return Encoding.UTF8.GetBytes(
            string.Join("\n", keys.Select(k => k + "=" + fields[k])) + "\n");
    }

    public static string ParseResponse(byte[] response, string expectedSession)
    {
        // Only LF separates lines and empty lines are dropped, so a trailing CR stays inside the
        // value.
        var lines = Encoding.UTF8.GetString(response)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length < 2 || lines[0] != "VMG-PIPE-1")
            throw new InvalidDataException("Resposta IPC VM Loading inválida.");
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in lines.Skip(1))
        {
            var split = line.IndexOf('=');
            // Each line is split at its first '='. Lines without a key are ignored, and a repeated
            // key keeps its last value.
            if (split > 0) fields[line[..split]] = line[(split + 1)..];
        }
        // A rejection uses the reply's error field as the message when one is present. When the
        // method returns normally, the result is always "OK".
        if (!fields.TryGetValue("status", out var status) || status != "OK" ||
            !fields.TryGetValue("session_id", out var session) || session != expectedSession)
            throw new UnauthorizedAccessException(fields.TryGetValue("error", out var error)
                ? error : "VM Guard recusou a sessão.");
        return status;
    }
}
