/*
 * Signs a manifest with a fresh RSA key, round-trips it through JSON and checks that it verifies
 * and yields its version. It then checks that changing the version breaks the signature and that a
 * file hash differing from the signed one is refused.
 */
using System.Security.Cryptography;
using System.Text.Json;
using QuavoVex;

namespace ElriTra.Tests;

public sealed class UpdateManifestSecurityTests
{
    [Fact]
    public void ASignedManifestVerifiesAndATamperedOneIsRefused()
    {
        using var key = RSA.Create(3072);
        // The manifest is made for the 4-byte content "file", which is why the size 4 is passed
        // both here and to VerifyArtifact.
        var sha = Convert.ToHexString(SHA256.HashData("file"u8));
        var json = UpdateManifestSecurity.Serialize(UpdateManifestSecurity.CreateSigned(UpdateManifestSecurity.ElriTraProduct,
            new Version(1, 2, 3, 4), PortableDistribution.UpdatePlatform, PortableDistribution.PublishedFileName, 4, sha, key));

        var manifest = JsonSerializer.Deserialize<UpdateManifest>(json)!;
        Assert.True(UpdateManifestSecurity.TryVerify(manifest, key, UpdateManifestSecurity.ElriTraProduct, PortableDistribution.UpdatePlatform,
            PortableDistribution.PublishedFileName, out var version, out _));
        Assert.Equal(new Version(1, 2, 3, 4), version);
        // Verification passes by not throwing, since both the size and the hash match.
        UpdateManifestSecurity.VerifyArtifact(manifest, 4, SHA256.HashData("file"u8));

        var tampered = JsonSerializer.Deserialize<UpdateManifest>(json.Replace("1.2.3.4", "9.2.3.4"))!;
        Assert.False(UpdateManifestSecurity.TryVerify(tampered, key, UpdateManifestSecurity.ElriTraProduct, PortableDistribution.UpdatePlatform,
            PortableDistribution.PublishedFileName, out _, out var error));
        Assert.Equal("The update manifest signature is invalid.", error);
        // "fail" has the same length as "file", so only the hash differs.
        Assert.Throws<InvalidDataException>(() => UpdateManifestSecurity.VerifyArtifact(manifest, 4, SHA256.HashData("fail"u8)));
    }
}
