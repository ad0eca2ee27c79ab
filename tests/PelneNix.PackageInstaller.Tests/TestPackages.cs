/*
 * Test fixture that produces package archives on demand. Build assembles a manifest from a content
 * map, lets the caller edit it, signs its serialized bytes and writes manifest, signature and
 * content entries into a zip in the temp folder. Hooks for manifest edits, extra zip entries, a
 * foreign signing key and tampering after signing let tests reach each rejection path. Dispose
 * frees the key and deletes the folder, which also holds the shared root and every built package.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelneNix.PackageInstaller;

// Builds signed .paneopkg files and a trust store holding the test's own key in a temp folder.
internal sealed class TestPackages : IDisposable
{
    public const string PackageId = "3f2b8c1e-5d4a-4e6f-9a7b-1c2d3e4f5a6b";
    /// <summary>
    /// A fresh 2048-bit key per fixture, so tests never share signing material.
    /// </summary>
    private readonly RSA _trustedKey = RSA.Create(2048);
    private readonly string _folder = Directory.CreateTempSubdirectory("pelnenix-").FullName;

    public TestPackages()
    {
        var trustStorePath = Path.Combine(_folder, "trust.json");
        // One key whose id "publisher-1" matches the KeyId that Build writes, stored as base64
        // SubjectPublicKeyInfo to match the installer's import.
        File.WriteAllText(trustStorePath, JsonSerializer.Serialize(new { keys = new[] { new { keyId = "publisher-1", publicKey = Convert.ToBase64String(_trustedKey.ExportSubjectPublicKeyInfo()) } } }));
        Options = new PackageInstallOptions { SharedRoot = Path.Combine(_folder, "shared"), TrustStorePath = trustStorePath };
    }

    public PackageInstallOptions Options { get; }

    public string SharedRoot => Options.SharedRoot;

    /// <summary>
    /// Ordinal ordering fixes the manifest's file order, and the seven entries are what
    /// ValidPackageOpensWithItsManifest counts.
    /// </summary>
    public static SortedDictionary<string, string> Content(string root = "Demo", string quality = "high") => new(StringComparer.Ordinal)
    {
        ["content/Imagepool/img_001/cover.png"] = "image bytes",
        ["content/Projects/" + root + "/.project.keyinfo.json"] = "{}",
        ["content/Projects/" + root + "/current_video_quality.txt"] = quality,
        ["content/Projects/" + root + "/media_refs.json"] = "[]",
        ["content/Projects/" + root + "/project_config.json"] = "{\"name\":\"Demo\"}",
        ["content/Projects/" + root + "/sce_001.json"] = "{\"scene\":1}",
        ["content/Projects/" + root + "/scene_list.json"] = "[\"sce_001\"]",
    };

    public string Build(
        long revision = 1,
        string packageId = PackageId,
        string root = "Demo",
        SortedDictionary<string, string>? content = null,
        Action<EvteNixManifest>? editManifest = null,
        Action<ZipArchive>? editZip = null,
        RSA? signingKey = null,
        bool tamperAfterSigning = false)
    {
        // The default content is built from root, so the project folder matches RootProjectSrc.
        content ??= Content(root);
        var manifest = new EvteNixManifest
        {
            FormatVersion = 1,
            PackageId = packageId,
            Revision = revision,
            SnapshotHash = PackageJson.Sha256Hex(Encoding.UTF8.GetBytes("snapshot " + revision)),
            RootProjectSrc = root,
            ProjectName = "Demo project",
            CreatedAt = "2026-12-01T10:00:00Z",
            Files = content.Select(file => new EvteNixFile { Path = file.Key, Size = Encoding.UTF8.GetByteCount(file.Value), Sha256 = PackageJson.Sha256Hex(Encoding.UTF8.GetBytes(file.Value)) }).ToList(),
        };
        // Edits run before serializing and signing, so the signature stays valid and the test
        // reaches the manifest rules instead.
        editManifest?.Invoke(manifest);
        var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest);
        var signature = new EvteNixSignature
        {
            KeyId = "publisher-1",
            Algorithm = PackageConstants.SignatureAlgorithm,
            Signature = Convert.ToBase64String((signingKey ?? _trustedKey).SignData(manifestBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
        };
        // The appended space keeps the JSON parseable but changes the bytes that were signed.
        if (tamperAfterSigning) manifestBytes = [.. manifestBytes, (byte)' '];

        var path = Path.Combine(_folder, Guid.NewGuid().ToString("N") + PackageConstants.PackageExtension);
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            // Manifest and signature go first, then content in ordinal order; entries added by
            // editZip come last.
            Add(zip, PackageConstants.ManifestEntryName, manifestBytes);
            Add(zip, PackageConstants.SignatureEntryName, JsonSerializer.SerializeToUtf8Bytes(signature));
            foreach (var file in content) Add(zip, file.Key, Encoding.UTF8.GetBytes(file.Value));
            editZip?.Invoke(zip);
        }
        return path;
    }

    /// <summary>
    /// Entries are stored uncompressed by default; passing another level produces the compressed
    /// entry that the deflate test expects to be refused.
    /// </summary>
    public static void Add(ZipArchive zip, string name, byte[] bytes, CompressionLevel level = CompressionLevel.NoCompression)
    {
        using var stream = zip.CreateEntry(name, level).Open();
        stream.Write(bytes);
    }

    public void Dispose()
    {
        _trustedKey.Dispose();
        // Deletes the shared root and every built package along with the trust store.
        Directory.Delete(_folder, recursive: true);
    }
}
