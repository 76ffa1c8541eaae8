/*
 * Copies a stream of an exact, known length and reports progress through Vm3DownloadProgress,
 * which also formats sizes and speeds for display.
 */
using System.Diagnostics;
using System.IO;

namespace VMGuardLauncher;

internal readonly record struct Vm3DownloadProgress(string Stage, long BytesReceived, long TotalBytes, double BytesPerSecond)
{
    /// <summary>
    /// For example, 3 MiB of 4 MiB gives 75, and a zero total gives 0 instead of dividing by zero.
    /// </summary>
    internal int Percent => TotalBytes > 0 ? (int)Math.Clamp(BytesReceived * 100.0 / TotalBytes, 0, 100) : 0;
    /// <summary>
    /// Formats with the pt-BR culture, so 1572864 bytes becomes "1,5 MB" with a decimal comma.
    /// </summary>
    internal static string SizeText(long bytes) => (bytes / 1048576.0).ToString("F1", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + " MB";
    internal static string SpeedText(double bytesPerSecond) => (Math.Max(0, bytesPerSecond) / 1048576.0).ToString("F2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + " MB/s";
}

internal static class Vm3EncryptedTransfer
{
    internal static async Task<long> CopyAsync(Stream source, Stream destination, long expectedBytes, IProgress<Vm3DownloadProgress>? progress, CancellationToken ct)
    {
        // Non-positive lengths are rejected up front because the loop must reach this exact total.
        if (expectedBytes <= 0) throw new InvalidDataException("VMOD3_INVALID_SIZE");
        var buffer = new byte[256 * 1024];
        long transferred = 0;
        var timer = Stopwatch.StartNew();
        long previousBytes = 0;
        double previousTime = 0, currentSpeed = 0;
        progress?.Report(new Vm3DownloadProgress("downloading", 0, expectedBytes, 0));
        while (true)
        {
            var count = await source.ReadAsync(buffer.AsMemory(), ct);
            if (count == 0) break;
            ct.ThrowIfCancellationRequested();
            // The check runs before the write, so the destination never receives more than the
            // expected number of bytes.
            if (count > expectedBytes - transferred) throw new InvalidDataException("VMOD3_DOWNLOAD_TOO_LARGE");
            await destination.WriteAsync(buffer.AsMemory(0, count), ct);
            transferred += count;
            var now = timer.Elapsed.TotalSeconds;
            // Progress is reported at most every 0.25 seconds, and also on the chunk that
            // completes the transfer.
            if (now - previousTime >= 0.25 || transferred == expectedBytes)
            {
                var elapsed = now - previousTime;
                // Speed is measured over the interval since the last report, so 1 MiB in 0.5 s
                // gives 2 MiB/s, and intervals under 0.05 s keep the previous speed.
                if (elapsed >= 0.05) currentSpeed = (transferred - previousBytes) / elapsed;
                previousTime = now;
                previousBytes = transferred;
                progress?.Report(new Vm3DownloadProgress("downloading", transferred, expectedBytes, currentSpeed));
            }
        }
        // A source that ends early throws, and a successful copy repeats the final report after
        // the loop.
        if (transferred != expectedBytes) throw new InvalidDataException("VMOD3_DOWNLOAD_TRUNCATED");
        progress?.Report(new Vm3DownloadProgress("downloading", transferred, expectedBytes, currentSpeed));
        return transferred;
    }
}
