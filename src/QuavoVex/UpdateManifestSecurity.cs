/*
 * Creates, signs, parses and verifies update manifests, each describing one downloadable package
 * for a product and platform, and checks downloaded bytes against them. CreateSigned fills a
 * manifest, validates its shape and signs a newline-joined canonical payload with RSA-PSS over
 * SHA-256. TryVerify repeats the shape check, matches product, platform, file name and key ID
 * against expected values, then verifies the same payload. ParseAndVerifyPinned bounds and
 * strictly deserializes the JSON before verifying it with the public key embedded as an assembly
 * resource. VerifyArtifact then compares the download's length and SHA-256 with the verified
 * manifest.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuavoVex;

public static class UpdateManifestSecurity
{
    /// <summary>
    /// Manifests carrying any other schema number fail the shape check.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    public const string FsRdpClientProduct = "FsRdpClient";
    public const string FsSipProduct = "FSSip";
    public const string ElriTraProduct = "ElriTra";
    public const string SignatureAlgorithm = "RSASSA-PSS-SHA256";
    /// <summary>
    /// 16 KiB, measured in UTF-8 bytes by ParseAndVerifyPinned.
    /// </summary>
    public const int MaximumManifestBytes = 16 * 1024;
    /// <summary>
    /// 200 MiB, 209,715,200 bytes; a manifest's Size must lie between 1 and this value.
    /// </summary>
    public const long MaximumArtifactBytes = 200L * 1024 * 1024;

    /// <summary>
    /// Matched by suffix, so the resource's namespace prefix does not matter.
    /// </summary>
    private const string PublicKeyResourceSuffix = ".UpdateSigningPublicKey.pem";

    /// <summary>
    /// Ordinal comparison, so a product name differing only in case is rejected.
    /// </summary>
    private static readonly HashSet<string> SupportedProducts = new(
        StringComparer.Ordinal)
    {
        FsRdpClientProduct,
        FsSipProduct
        ,ElriTraProduct
    };

    private static readonly HashSet<string> SupportedPlatforms = new(
        StringComparer.Ordinal)
    {
        "windows-x64",
        "windows-x64-portable",
        "linux-x64",
        "linux-arm64"
    };

    /// <summary>
    /// Strict reading: property names must match exactly, and comments, trailing commas and unknown
    /// properties all fail deserialization. Serialize uses the same options, so its output is
    /// accepted again.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        AllowTrailingCommas = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        WriteIndented = true
    };

    /// <summary>
    /// Creates and signs a manifest.
    /// </summary>
    public static UpdateManifest CreateSigned(
        string product,
        Version version,
        string platform,
        string fileName,
        long size,
        string sha256,
        RSA privateKey)
    {
        ArgumentNullException.ThrowIfNull(version);
        ArgumentNullException.ThrowIfNull(privateKey);

        // Signing refuses RSA keys shorter than 3072 bits.
        if (privateKey.KeySize < 3072)
        {
            throw new CryptographicException(
                "The update signing key must contain at least 3072 RSA bits.");
        }

        // Sha256 is upper-cased so the upper-hex check accepts lowercase input. KeyId comes from
        // the key pair's public part and matches what GetKeyId computes for the public key.
        var manifest = new UpdateManifest
        {
            SchemaVersion = CurrentSchemaVersion,
            Product = product,
            Version = version.ToString(),
            Platform = platform,
            FileName = fileName,
            Size = size,
            Sha256 = sha256.ToUpperInvariant(),
            Algorithm = SignatureAlgorithm,
            KeyId = GetKeyId(privateKey)
        };

        // Validating before signing turns bad values into an ArgumentException instead of a signed
        // manifest that verification would reject.
        if (!TryValidateShape(manifest, out _, out var error))
        {
            throw new ArgumentException(error);
        }

        // The signature is set last; the payload leaves out the Signature field, so adding it does
        // not change what was signed.
        manifest.Signature = Convert.ToBase64String(
            privateKey.SignData(
                CreateSigningPayload(manifest),
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pss));
        return manifest;
    }

    public static string Serialize(UpdateManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        return JsonSerializer.Serialize(manifest, JsonOptions);
    }

    /// <summary>
    /// Parses untrusted manifest JSON and verifies it with the application's
    /// embedded public key. A successful result is the only object whose
    /// version and file metadata may be shown or used.
    /// </summary>
    public static UpdateManifest ParseAndVerifyPinned(
        string json,
        string expectedProduct,
        string expectedPlatform,
        string expectedFileName,
        out Version version)
    {
        ArgumentNullException.ThrowIfNull(json);

        // Measure actual UTF-8 bytes because malicious manifests can contain
        // multibyte characters that exceed the limit while character length
        // itself remains small.
        var actualBytes = Encoding.UTF8.GetByteCount(json);
        // A count of zero covers the empty string.
        if (actualBytes <= 0 || actualBytes > MaximumManifestBytes)
        {
            throw new InvalidDataException(
                "The update manifest is empty or too large.");
        }

        UpdateManifest manifest;
        try
        {
            // The JSON literal null deserializes to null and is rejected here as empty.
            manifest = JsonSerializer.Deserialize<UpdateManifest>(
                json,
                JsonOptions) ?? throw new InvalidDataException(
                    "The update manifest is empty.");
        }
        catch (JsonException ex)
        {
            // Malformed JSON is reported as InvalidDataException, like every other rejection in
            // this method.
            throw new InvalidDataException(
                "The update manifest is malformed.",
                ex);
        }

        // The key object is disposed when the method returns.
        using var publicKey = OpenPinnedPublicKey();
        if (!TryVerify(
            manifest,
            publicKey,
            expectedProduct,
            expectedPlatform,
            expectedFileName,
            out var verifiedVersion,
            out var error))
        {
            throw new InvalidDataException(error);
        }

        // TryVerify sets the version whenever it returns true, because TryValidateShape sets it on
        // success.
        version = verifiedVersion!;
        return manifest;
    }

    public static bool TryVerify(
        UpdateManifest manifest,
        RSA publicKey,
        string expectedProduct,
        string expectedPlatform,
        string expectedFileName,
        out Version? version,
        out string error)
    {
        ArgumentNullException.ThrowIfNull(publicKey);

        version = null;
        error = string.Empty;
        // The shape check runs first and also yields the parsed version.
        if (!TryValidateShape(manifest, out version, out error))
        {
            return false;
        }

        if (!string.Equals(manifest.Product, expectedProduct, StringComparison.Ordinal))
        {
            error = "The update manifest belongs to a different product.";
            return false;
        }

        if (!string.Equals(manifest.Platform, expectedPlatform, StringComparison.Ordinal))
        {
            error = "The update manifest targets a different platform.";
            return false;
        }

        if (!string.Equals(manifest.FileName, expectedFileName, StringComparison.Ordinal))
        {
            error = "The update manifest names an unexpected package.";
            return false;
        }

        // A manifest naming a different key fails here with its own message, before any signature
        // check.
        if (!string.Equals(manifest.KeyId, GetKeyId(publicKey), StringComparison.Ordinal))
        {
            error = "The update manifest was issued by an untrusted signing key.";
            return false;
        }

        try
        {
            // Signatures that are not valid Base64 end up in the FormatException handler below.
            var signature = Convert.FromBase64String(manifest.Signature);
            if (!publicKey.VerifyData(
                CreateSigningPayload(manifest),
                signature,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pss))
            {
                error = "The update manifest signature is invalid.";
                return false;
            }
        }
        catch (FormatException)
        {
            error = "The update manifest contains an invalid signature encoding.";
            return false;
        }
        catch (CryptographicException ex)
        {
            error = "The update manifest signature could not be verified: " +
                ex.Message;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Verifies downloaded bytes against the signed checksum and length.
    /// </summary>
    public static void VerifyArtifact(
        UpdateManifest manifest,
        long actualSize,
        ReadOnlySpan<byte> actualSha256)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // The size is compared before the checksum.
        if (actualSize != manifest.Size)
        {
            throw new InvalidDataException(
                "The downloaded update size does not match the signed manifest.");
        }

        byte[] expectedSha256;
        try
        {
            // A manifest that passed verification holds 64 upper-case hex digits, which decode to
            // 32 bytes.
            expectedSha256 = Convert.FromHexString(manifest.Sha256);
        }
        catch (FormatException ex)
        {
            throw new InvalidDataException(
                "The signed update checksum is malformed.",
                ex);
        }

        // FixedTimeEquals takes the same time no matter where the bytes first differ.
        if (actualSha256.Length != expectedSha256.Length ||
            !CryptographicOperations.FixedTimeEquals(
                actualSha256,
                expectedSha256))
        {
            throw new InvalidDataException(
                "The downloaded update checksum does not match the signed manifest.");
        }
    }

    public static RSA OpenPinnedPublicKey()
    {
        var assembly = typeof(UpdateManifestSecurity).Assembly;
        // SingleOrDefault also throws InvalidOperationException when more than one resource name
        // ends with the suffix.
        var resourceName = assembly.GetManifestResourceNames().SingleOrDefault(
            name => name.EndsWith(PublicKeyResourceSuffix, StringComparison.Ordinal))
            ?? throw new InvalidOperationException(
                "The embedded update signing public key is missing.");

        using var resource = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException(
                "The embedded update signing public key cannot be read.");
        using var reader = new StreamReader(resource, Encoding.ASCII);
        var pem = reader.ReadToEnd();

        // If the PEM import fails, the key is disposed before rethrowing. On success the caller
        // owns the key and must dispose it.
        var key = RSA.Create();
        try
        {
            key.ImportFromPem(pem);
            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Hashes the DER SubjectPublicKeyInfo with SHA-256, giving 64 upper-case hex digits. A private
    /// key and its public key yield the same ID, so signer and verifier agree.
    /// </summary>
    public static string GetKeyId(RSA key)
    {
        ArgumentNullException.ThrowIfNull(key);
        var publicKey = key.ExportSubjectPublicKeyInfo();
        return Convert.ToHexString(SHA256.HashData(publicKey));
    }

    private static bool TryValidateShape(
        UpdateManifest manifest,
        out Version? version,
        out string error)
    {
        version = null;
        error = string.Empty;

        if (manifest is null)
        {
            error = "The update manifest is empty.";
            return false;
        }

        // Schema, product and algorithm are checked together and share one error message.
        if (manifest.SchemaVersion != CurrentSchemaVersion ||
            !SupportedProducts.Contains(manifest.Product) ||
            !string.Equals(
                manifest.Algorithm,
                SignatureAlgorithm,
                StringComparison.Ordinal))
        {
            error = "The update manifest schema, product or signature algorithm is unsupported.";
            return false;
        }

        // The comparison against the canonical representation rejects
        // ambiguous spellings such as 1.06.
        if (manifest.Version.Length is <= 0 or > 64 ||
            !Version.TryParse(manifest.Version, out version) ||
            version.Build < 0 ||
            version.Revision < 0 ||
            !string.Equals(
                manifest.Version,
                version.ToString(),
                StringComparison.Ordinal))
        {
            // Reached for lengths outside 1 to 64 and for text that does not parse. Two-part
            // versions such as 1.2 also land here, because Build is then -1. So do non-canonical
            // spellings such as 1.06, which parses to 1.6 and prints differently.
            error = "The update manifest version is invalid.";
            return false;
        }

        if (!SupportedPlatforms.Contains(manifest.Platform))
        {
            error = "The update manifest platform is unsupported.";
            return false;
        }

        // The name must be 1 to 128 characters with no control characters. Path.GetFileName must
        // return it unchanged, so a value with directory parts such as ../x.zip becomes x.zip and
        // is rejected.
        if (manifest.FileName.Length is <= 0 or > 128 ||
            manifest.FileName.Any(char.IsControl) ||
            !string.Equals(
                Path.GetFileName(manifest.FileName),
                manifest.FileName,
                StringComparison.Ordinal))
        {
            error = "The update manifest file name is invalid.";
            return false;
        }

        // The signed size must be between 1 byte and MaximumArtifactBytes.
        if (manifest.Size <= 0 || manifest.Size > MaximumArtifactBytes)
        {
            error = "The update manifest file size is invalid.";
            return false;
        }

        // Both values must be exactly 64 upper-case hex digits; lowercase is rejected.
        if (!IsUpperHexSha256(manifest.Sha256) || !IsUpperHexSha256(manifest.KeyId))
        {
            error = "The update manifest checksum or key ID is invalid.";
            return false;
        }

        // The Base64 text is bounded before any decoding.
        if (manifest.Signature.Length > 2048)
        {
            error = "The update manifest signature is too large.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Accepts only digits 0-9 and letters A-F, at exactly 64 characters.
    /// </summary>
    private static bool IsUpperHexSha256(string value) =>
        value.Length == 64 && value.All(character =>
            character is >= '0' and <= '9' ||
            character is >= 'A' and <= 'F');

    private static byte[] CreateSigningPayload(UpdateManifest manifest)
    {
        // Every field except Signature is listed in a fixed order behind a constant header, one
        // per line, with a trailing newline. Numbers use the invariant culture so the bytes never
        // depend on the current culture. Changing the order, header or separators invalidates
        // every existing signature.
        var canonical = string.Join('\n',
        [
            "FSRDP-UPDATE-MANIFEST",
            manifest.SchemaVersion.ToString(CultureInfo.InvariantCulture),
            manifest.Product,
            manifest.Version,
            manifest.Platform,
            manifest.FileName,
            manifest.Size.ToString(CultureInfo.InvariantCulture),
            manifest.Sha256,
            manifest.Algorithm,
            manifest.KeyId
        ]) + "\n";
        return Encoding.UTF8.GetBytes(canonical);
    }
}
