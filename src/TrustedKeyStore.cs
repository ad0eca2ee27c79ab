/*
 * Checks a package signature against public keys read from a JSON trust store, reporting read,
 * parse and verification failures as UntrustedPackage. Verify rereads the store on each call,
 * requires the expected algorithm, finds the key by exact key id and checks an RSA PKCS#1 SHA-256
 * signature over the raw manifest bytes.
 */
using System.Security.Cryptography;

namespace PelneNix.PackageInstaller;

internal sealed class TrustedKeyStore
{
    private readonly string _path;

    public TrustedKeyStore(string path)
    {
        _path = path;
    }

    public void Verify(EvteNixSignature signature, byte[] manifestBytes)
    {
        TrustStore store;
        // Parse failures from the strict reader keep their message but are recast as
        // UntrustedPackage.
        try { store = PackageJson.DeserializeStrict<TrustStore>(File.ReadAllBytes(_path), "Trust store"); }
        catch (PackageInstallException ex) { throw new PackageInstallException(PackageFailureKind.UntrustedPackage, ex.Message, ex); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { throw new PackageInstallException(PackageFailureKind.UntrustedPackage, "Trust store could not be read.", ex); }
        if (signature.Algorithm != PackageConstants.SignatureAlgorithm) throw Untrusted("Package signature algorithm is not supported.");
        // A null KeyId or a null key list yields no key; if ids repeat, the first match is used.
        var key = signature.KeyId is null ? null : store.Keys?.FirstOrDefault(candidate => string.Equals(candidate.KeyId, signature.KeyId, StringComparison.Ordinal));
        if (key?.PublicKey is null || signature.Signature is null) throw Untrusted("Package is not signed by a trusted key.");
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key.PublicKey), out _);
            // Verification covers the exact manifest bytes, so even one appended space fails.
            if (rsa.VerifyData(manifestBytes, Convert.FromBase64String(signature.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { throw new PackageInstallException(PackageFailureKind.UntrustedPackage, "Package signature or trusted key is malformed.", ex); }
        // This is reached only when VerifyData returns false, as opposed to throwing.
        throw Untrusted("Package signature does not match its manifest.");
    }

    private static PackageInstallException Untrusted(string message) => new(PackageFailureKind.UntrustedPackage, message);
}
