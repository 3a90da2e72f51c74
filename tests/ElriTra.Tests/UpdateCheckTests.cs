namespace ElriTra.Tests;

public sealed class UpdateCheckTests(StandInUpdateServer server) : IClassFixture<StandInUpdateServer>
{
    private static readonly Version Older = new(1, 2, 3, 3);
    private static CancellationToken Cancel => TestContext.Current.CancellationToken;

    [Fact]
    public async Task ANewerSignedManifestIsFoundAndItsFileVerifies()
    {
        var manifest = await UpdateCheck.FindNewerAsync(Older, Cancel);

        Assert.NotNull(manifest);
        Assert.Equal(StandInUpdateServer.Version.ToString(), manifest.Version);
        using var temp = new TempFolder();
        await UpdateCheck.DownloadAsync(manifest, temp.File("update.exe"), Cancel);
        // The downloaded bytes must equal the published file byte for byte.
        Assert.Equal(File.ReadAllBytes(server.PublishedFile(PortableDistribution.PublishedFileName)), File.ReadAllBytes(temp.File("update.exe")));
    }

    [Fact]
    public async Task TheSameOrAnOlderVersionOffersNothing()
    {
        Assert.Null(await UpdateCheck.FindNewerAsync(StandInUpdateServer.Version, Cancel));
        Assert.Null(await UpdateCheck.FindNewerAsync(new Version(2, 0, 0, 0), Cancel));
    }

    [Fact]
    public async Task ATamperedManifestAndAFileThatDiffersAreRefused()
    {
        var manifestPath = server.PublishedFile(PortableDistribution.PublishedFileName + UpdateCheck.ManifestSuffix);
        var filePath = server.PublishedFile(PortableDistribution.PublishedFileName);
        var signed = File.ReadAllText(manifestPath);
        var file = File.ReadAllBytes(filePath);
        using var temp = new TempFolder();
        var target = temp.File("update.exe");
        try
        {
            // Only the version string in the signed manifest changes, so the signature no longer
            // matches.
            File.WriteAllText(manifestPath, signed.Replace($"\"{StandInUpdateServer.Version}\"", "\"9.2.3.4\""));
            var refused = await Assert.ThrowsAsync<InvalidDataException>(() => UpdateCheck.FindNewerAsync(Older, Cancel));
            Assert.Equal("The update manifest signature is invalid.", refused.Message);

            File.WriteAllText(manifestPath, signed);
            var manifest = (await UpdateCheck.FindNewerAsync(Older, Cancel))!;
            // Same length, one bit changed: only the checksum tells the files apart.
            var changed = (byte[])file.Clone();
            // Flipping the lowest bit of the first byte keeps the size the same, so only the
            // checksum check can catch it.
            changed[0] ^= 1;
            File.WriteAllBytes(filePath, changed);
            refused = await Assert.ThrowsAsync<InvalidDataException>(() => UpdateCheck.DownloadAsync(manifest, target, Cancel));
            Assert.Equal("The downloaded update checksum does not match the signed manifest.", refused.Message);
            // A download that fails verification must leave no file at the target.
            Assert.False(File.Exists(target));

            // One extra byte makes the size differ from the manifest.
            File.WriteAllBytes(filePath, [.. file, 0]);
            refused = await Assert.ThrowsAsync<InvalidDataException>(() => UpdateCheck.DownloadAsync(manifest, target, Cancel));
            Assert.Equal("The downloaded update size does not match the signed manifest.", refused.Message);
        }
        finally
        {
            File.WriteAllText(manifestPath, signed);
            File.WriteAllBytes(filePath, file);
        }
    }
}
