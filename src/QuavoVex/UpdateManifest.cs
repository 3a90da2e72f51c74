namespace QuavoVex;

/// <summary>
/// A signed update manifest as it is published beside the update file; <see cref="UpdateManifestSecurity"/>
/// signs, parses and verifies it.
/// </summary>
public sealed class UpdateManifest
{
    public int SchemaVersion { get; set; }

    public string Product { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public string Platform { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;

    public long Size { get; set; }

    public string Sha256 { get; set; } = string.Empty;

    public string Algorithm { get; set; } = string.Empty;

    public string KeyId { get; set; } = string.Empty;

    public string Signature { get; set; } = string.Empty;
}
