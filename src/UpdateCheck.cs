using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using QuavoVex;

namespace ElriTra;

/// <summary>
/// Looks for a newer portable build: fetches the signed manifest of <see cref="PortableDistribution.PublishedFileName"/>
/// from the update address, verifies it against the embedded key and downloads the file it names. Replacing the
/// running executable is left to <see cref="PortableDistribution"/>.
/// </summary>
internal static class UpdateCheck
{
    /// <summary>The default update address, on the same host as the share relay. Overridable with the
    /// ELRITRA_UPDATE_URL environment variable – used by the tests and for running your own server.</summary>
    internal const string DefaultEndpoint = "https://relay.example/ElriTra/";

    /// <summary>The manifest is published beside the file it describes.</summary>
    internal const string ManifestSuffix = ".manifest.json";

    private static readonly HttpClient client = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>The update address. ELRITRA_UPDATE_URL takes precedence.</summary>
    internal static Uri Endpoint
    {
        get
        {
            string? configured = Environment.GetEnvironmentVariable("ELRITRA_UPDATE_URL");
            // An empty variable counts as unset.
            return new Uri(configured is { Length: > 0 } ? configured : DefaultEndpoint);
        }
    }

    /// <summary>The version of the running program, compared with the manifest's.</summary>
    internal static Version RunningVersion => typeof(UpdateCheck).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);

    private static Uri Address(string fileName) =>
        new(Endpoint.AbsoluteUri.TrimEnd('/') + "/" + PortableDistribution.DownloadFolder + fileName);

    /// <summary>Returns the verified manifest when it names a version newer than <paramref name="running"/>, else
    /// null. A manifest that does not verify throws <see cref="InvalidDataException"/>.</summary>
    internal static async Task<UpdateManifest?> FindNewerAsync(Version running, CancellationToken cancel = default)
    {
        using var response = await client.GetAsync(Address(PortableDistribution.PublishedFileName + ManifestSuffix),
            HttpCompletionOption.ResponseHeadersRead, cancel);
        response.EnsureSuccessStatusCode();
        // One byte past the limit is enough for the verification to refuse an oversized manifest.
        var bytes = await ReadLimitedAsync(response, UpdateManifestSecurity.MaximumManifestBytes + 1, cancel);
        var manifest = UpdateManifestSecurity.ParseAndVerifyPinned(Encoding.UTF8.GetString(bytes),
            UpdateManifestSecurity.ElriTraProduct, PortableDistribution.UpdatePlatform, PortableDistribution.PublishedFileName,
            out var version);
        return version > running ? manifest : null;
    }

    /// <summary>Downloads the file of a verified manifest to <paramref name="path"/> and checks its size and checksum
    /// against the manifest; a file that does not match is deleted and throws <see cref="InvalidDataException"/>.</summary>
    internal static async Task DownloadAsync(UpdateManifest manifest, string path, CancellationToken cancel = default)
    {
        try
        {
            using var response = await client.GetAsync(Address(manifest.FileName), HttpCompletionOption.ResponseHeadersRead, cancel);
            response.EnsureSuccessStatusCode();
            await using var source = await response.Content.ReadAsStreamAsync(cancel);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long size = 0;
            await using (var target = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                var buffer = new byte[81920];
                int read;
                // Reading stops one byte past the signed size, so a longer file fails the size check without being
                // read to its end.
                while (size <= manifest.Size && (read = await source.ReadAsync(buffer, cancel)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancel);
                    hash.AppendData(buffer, 0, read);
                    size += read;
                }
            }
            UpdateManifestSecurity.VerifyArtifact(manifest, size, hash.GetHashAndReset());
        }
        catch
        {
            try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    private static async Task<byte[]> ReadLimitedAsync(HttpResponseMessage response, int limit, CancellationToken cancel)
    {
        await using var source = await response.Content.ReadAsStreamAsync(cancel);
        using var collected = new MemoryStream();
        var buffer = new byte[4096];
        int read;
        while (collected.Length < limit && (read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, limit - collected.Length)), cancel)) > 0)
            collected.Write(buffer, 0, read);
        return collected.ToArray();
    }
}
