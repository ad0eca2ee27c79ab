/*
 * Holds the strict JSON rules shared by the installer, along with the data shapes it reads and
 * writes. DeserializeStrict rejects empty input, a UTF-8 byte-order mark, comments, trailing
 * commas, nesting deeper than 32, duplicate property names, unknown properties and a bare null,
 * and turns each such failure into an InvalidPackage exception. ReadSmallEntry reads a bounded zip
 * entry fully into memory and checks that the real stream length matches the declared size. The
 * model classes map exact JSON names through attributes and refuse unmapped members.
 * PackageInstallOptions carries the size and count limits that the validators read.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelneNix.PackageInstaller;

internal static class PackageJson
{
    /// <summary>
    /// Property names are matched case-sensitively and unknown names are errors, so a misspelt or
    /// re-cased key fails instead of being silently dropped.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        AllowTrailingCommas = false,
        MaxDepth = 32,
        PropertyNameCaseInsensitive = false,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// With no naming policy the attribute names are written unchanged, and properties appear in
    /// declaration order; indentation keeps the catalog readable.
    /// </summary>
    internal static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null
    };

    public static T DeserializeStrict<T>(byte[] bytes, string label)
    {
        if (bytes.Length == 0) throw Invalid(label + " is empty.");
        // These three bytes are the UTF-8 encoding of the byte-order mark.
        if (bytes.Length >= 3 && bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf)
            throw Invalid(label + " must be UTF-8 without a byte-order mark.");
        try
        {
            // The bytes are parsed once only to look for duplicate names, under the same depth and
            // syntax limits as the serializer, and then deserialized a second time into T.
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = ReadOptions.MaxDepth });
            RejectDuplicateProperties(document.RootElement, label);
            // A payload that is just the literal null deserializes to null and is reported as an
            // error rather than returned.
            return JsonSerializer.Deserialize<T>(bytes, ReadOptions) ?? throw Invalid(label + " is JSON null.");
        }
        catch (PackageInstallException) { throw; }
        catch (JsonException ex) { throw new PackageInstallException(PackageFailureKind.InvalidPackage, label + " is not valid strict JSON.", ex); }
    }

    public static byte[] ReadSmallEntry(System.IO.Compression.ZipArchiveEntry entry, long maximumBytes, string label)
    {
        // entry.Length is the declared uncompressed size; the int.MaxValue cap exists because a
        // byte array cannot be larger, and zero-length entries are refused.
        if (entry.Length is < 1 || entry.Length > maximumBytes || entry.Length > int.MaxValue) throw Invalid(label + " exceeds its size limit.");
        var bytes = new byte[(int)entry.Length];
        try
        {
            using var stream = entry.Open();
            var offset = 0;
            while (offset < bytes.Length)
            {
                var read = stream.Read(bytes, offset, bytes.Length - offset);
                // A zero-length read before the buffer is full means the entry held fewer bytes
                // than declared.
                if (read == 0) throw Invalid(label + " ended before its declared size.");
                offset += read;
            }
            // One extra read after the buffer fills catches an entry whose real data runs past its
            // declared length.
            if (stream.ReadByte() != -1) throw Invalid(label + " exceeds its declared size.");
            return bytes;
        }
        catch { CryptographicOperations.ZeroMemory(bytes); throw; }
    }

    public static string Sha256Hex(ReadOnlySpan<byte> bytes)
    {
        // Produces 64 lowercase hex characters, the same form in which ManifestValidator compares
        // hashes.
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// Recursion depth is bounded because the document was parsed with MaxDepth 32; names are
    /// compared ordinally, so "id" and "Id" count as distinct.
    /// </summary>
    private static void RejectDuplicateProperties(JsonElement element, string label)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (var property in element.EnumerateObject())
                {
                    if (!names.Add(property.Name)) throw Invalid(label + " contains a duplicate JSON property.");
                    RejectDuplicateProperties(property.Value, label);
                }
                break;
            case JsonValueKind.Array:
                foreach (var child in element.EnumerateArray()) RejectDuplicateProperties(child, label);
                break;
        }
    }

    private static PackageInstallException Invalid(string message) => new(PackageFailureKind.InvalidPackage, message);
}

/// <summary>
/// Every property is nullable or a plain number, so a missing key simply stays null or zero, and
/// validation rather than deserialization decides whether it is acceptable.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class EvteNixManifest
{
    [JsonPropertyName("formatVersion")] public int FormatVersion { get; set; }
    [JsonPropertyName("packageId")] public string? PackageId { get; set; }
    [JsonPropertyName("revision")] public long Revision { get; set; }
    [JsonPropertyName("snapshotHash")] public string? SnapshotHash { get; set; }
    [JsonPropertyName("rootProjectSrc")] public string? RootProjectSrc { get; set; }
    [JsonPropertyName("projectName")] public string? ProjectName { get; set; }
    [JsonPropertyName("createdAt")] public string? CreatedAt { get; set; }
    [JsonPropertyName("files")] public List<EvteNixFile>? Files { get; set; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class EvteNixFile
{
    [JsonPropertyName("path")] public string? Path { get; set; }
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class EvteNixSignature
{
    [JsonPropertyName("keyId")] public string? KeyId { get; set; }
    [JsonPropertyName("algorithm")] public string? Algorithm { get; set; }
    [JsonPropertyName("signature")] public string? Signature { get; set; }
}

/// <summary>
/// These defaults describe the empty catalog that Load returns when no file exists yet.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class ActivePackageCatalog
{
    [JsonPropertyName("generation")] public long Generation { get; set; }
    [JsonPropertyName("formatVersion")] public int FormatVersion { get; set; } = 1;
    [JsonPropertyName("packages")] public List<ActivePackage> Packages { get; set; } = [];
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class ActivePackage
{
    [JsonPropertyName("revision")] public long Revision { get; set; }
    [JsonPropertyName("packageId")] public string PackageId { get; set; } = string.Empty;
    [JsonPropertyName("snapshotHash")] public string SnapshotHash { get; set; } = string.Empty;
    [JsonPropertyName("manifestSha256")] public string ManifestSha256 { get; set; } = string.Empty;
    [JsonPropertyName("rootProjectSrc")] public string RootProjectSrc { get; set; } = string.Empty;
    [JsonPropertyName("projectName")] public string ProjectName { get; set; } = string.Empty;
    [JsonPropertyName("contentPath")] public string ContentPath { get; set; } = string.Empty;
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class InstallReceipt
{
    [JsonPropertyName("revision")] public long Revision { get; set; }
    [JsonPropertyName("formatVersion")] public int FormatVersion { get; set; } = 1;
    [JsonPropertyName("packageId")] public string PackageId { get; set; } = string.Empty;
    [JsonPropertyName("snapshotHash")] public string SnapshotHash { get; set; } = string.Empty;
    [JsonPropertyName("manifestSha256")] public string ManifestSha256 { get; set; } = string.Empty;
    [JsonPropertyName("installedAt")] public string InstalledAt { get; set; } = string.Empty;
}

/// <summary>
/// Limits are init-only; the defaults allow 250002 archive entries, 256 GiB per file and 512 GiB of
/// total content or archive size.
/// </summary>
public sealed class PackageInstallOptions
{
    public required string SharedRoot { get; init; }
    public required string TrustStorePath { get; init; }
    /// <summary>
    /// checked makes the constant expression a compile error on overflow; the extra 2 are the
    /// entries that ManifestValidator holds back from the file count.
    /// </summary>
    public int MaximumEntries { get; init; } = checked(10_000 * 25 + 2);
    public long MaximumCentralDirectoryBytes { get; init; } = 128L * 1024 * 1024;
    public long MaximumManifestBytes { get; init; } = 4L * 1024 * 1024;
    public long MaximumSignatureBytes { get; init; } = 64L * 1024;
    public long MaximumFileBytes { get; init; } = 256L * 1024 * 1024 * 1024;
    public long MaximumTotalContentBytes { get; init; } = 512L * 1024 * 1024 * 1024;
    public long MaximumArchiveBytes { get; init; } = 512L * 1024 * 1024 * 1024;
    public double MaximumCompressionRatio { get; init; } = 100;
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class TrustStore
{
    [JsonPropertyName("keys")] public List<TrustedPublicKey>? Keys { get; set; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class TrustedPublicKey
{
    [JsonPropertyName("keyId")] public string? KeyId { get; set; }
    [JsonPropertyName("publicKey")] public string? PublicKey { get; set; }
}
