/*
 * Routes map an absolute path to a canned reply. For each request the listener counts hits and
 * records the auth headers per path, so tests can assert on them. Helpers build packages whose
 * hashes match the bytes served and the catalogue JSON that lists them. The server starts on the
 * first Route call.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using VMGuardLauncher;

namespace ZalmeFen.Tests;

/// <summary>
/// One HTTP listener on 127.0.0.1 for the whole run; VMG_VMOD3_AUTHORITY points the delivery
/// client at it. Each test registers its own paths.
/// </summary>
internal static class Loopback
{
    /// <summary>
    /// Header and HeaderValue add at most one extra response header.
    /// </summary>
    internal sealed record Reply(int Status, byte[] Body, string? Header = null, string? HeaderValue = null);
    private static readonly ConcurrentDictionary<string, Reply> Routes = new();
    internal static readonly ConcurrentDictionary<string, int> Hits = new();
    internal static readonly ConcurrentDictionary<string, string> Seen = new();
    /// <summary>
    /// Lazy starts the listener once, even when tests register routes from several threads.
    /// </summary>
    private static readonly Lazy<string> Started = new(Start);

    /// <summary>
    /// Reading Started first means the authority variable is set before a test's client sends any
    /// request.
    /// </summary>
    internal static void Route(string path, Reply reply) { _ = Started.Value; Routes[path] = reply; }
    internal static void Route(string path, int status, string json) => Route(path, new Reply(status, System.Text.Encoding.UTF8.GetBytes(json)));

    private static string Start()
    {
        // Binding port 0 makes the system pick a free port; the probe is released so that
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        string prefix = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(prefix);
        listener.Start();
        Environment.SetEnvironmentVariable("VMG_VMOD3_AUTHORITY", prefix);
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                string path = context.Request.Url!.AbsolutePath;
                // Hits are counted before routing, so requests to unregistered paths are counted
                // as well.
                Hits.AddOrUpdate(path, 1, (_, n) => n + 1);
                Seen[path] = context.Request.Headers["Authorization"] + "|" + context.Request.Headers["X-VMOD3-Device-ID"];
                // Any path without a route gets an empty 404.
                var reply = Routes.TryGetValue(path, out var r) ? r : new Reply(404, []);
                context.Response.StatusCode = reply.Status;
                context.Response.SendChunked = true;
                if (reply.Header is not null) context.Response.Headers[reply.Header] = reply.HeaderValue;
                // A client that hangs up mid-reply throws HttpListenerException, which is ignored
                // so the loop keeps serving.
                try { await context.Response.OutputStream.WriteAsync(reply.Body); context.Response.Close(); }
                catch (HttpListenerException) { }
            }
        });
        return prefix;
    }

    internal const string Bearer = "test-bearer-0123456789abcdef";
    /// <summary>
    /// Convert.ToHexString gives upper-case hex.
    /// </summary>
    internal static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    /// <summary>An archive that passes the SCS header checks, of the given length.</summary>
    internal static byte[] Scs(int length, byte fill = 7)
    {
        var data = Enumerable.Repeat(fill, length).ToArray();
        // Overwrites the first eight bytes with a fixed header, so length must be at least 8.
        new byte[] { 0x53, 0x43, 0x53, 0x23, 1, 0, 0, 0 }.CopyTo(data, 0);
        return data;
    }

    /// <summary>
    /// A catalogue entry for an ETS2 product whose ciphertext and plaintext the loopback serves.
    /// </summary>
    internal static Vm3OwnedPackage Package(string product, byte[] cipher, byte[] source, string game = "ETS2")
    {
        // For example "vm_loading_ats_" plus ten hex characters from a new Guid, so the cache
        // paths of different tests do not collide.
        string artifact = product + "_" + game.ToLowerInvariant() + "_" + Guid.NewGuid().ToString("N")[..10];
        var package = new Vm3OwnedPackage
        {
            ProductId = product, ArtifactId = artifact, ReleaseId = artifact + "_r1", Game = game, Name = product, Version = "1.0.0",
            FileName = artifact + ".vmod3", DownloadUrl = "/api/vmod3/download/" + artifact,
            PackageHash = Sha(cipher), PackageSize = cipher.Length, SourceHash = Sha(source), SourceSize = source.Length
        };
        Route(package.DownloadUrl, new Reply(200, cipher));
        // The physical route serves the plaintext, so the fallback download can be checked against
        // SourceHash.
        Route("/api/vmod3/physical/" + artifact, new Reply(200, source));
        return package;
    }

    /// <summary>
    /// Built by string interpolation with no escaping, so no field may contain quotes or
    /// backslashes.
    /// </summary>
    internal static string Json(Vm3OwnedPackage p) =>
        $"{{\"product_id\":\"{p.ProductId}\",\"artifact_id\":\"{p.ArtifactId}\",\"release_id\":\"{p.ReleaseId}\",\"game\":\"{p.Game}\",\"name\":\"{p.Name}\",\"version\":\"{p.Version}\"," +
        $"\"file_name\":\"{p.FileName}\",\"download_url\":\"{p.DownloadUrl}\",\"package_sha256\":\"{p.PackageHash}\",\"package_size\":{p.PackageSize},\"source_sha256\":\"{p.SourceHash}\",\"source_size\":{p.SourceSize}}}";
}
