/*
 * Checks a launcher update manifest before its launcher file is trusted. Verify first requires at
 * least one valid ECDSA P-256 signature from a trusted key over the raw manifest bytes. Only then
 * does it deserialize those same bytes, store their SHA-256 on the manifest, and run field,
 * time-window and rollback checks against the locally stored update state. ResolveFileUri turns
 * the manifest's file address into an absolute URI that must be HTTPS (or loopback HTTP) and share
 * the manifest's scheme, host and port. ValidateManifest calls it once so a bad address fails
 * verification, and callers can call it again to get the download URI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using RalveRia.Launcher.Models;
using RalveRia.Shared;

namespace RalveRia.Bootstrapper
{
    /// <summary>
    /// Verifies signed launcher update manifests.
    /// </summary>
    public static class ManifestVerifier
    {
        /// <summary>
        /// Both the signature bundle and the manifest itself must declare this schema version.
        /// </summary>
        private const int SupportedSchemaVersion = 1;
        /// <summary>
        /// A bundle carries between one and four signatures, and only one of them needs to verify.
        /// </summary>
        private const int MinimumSignatureCount = 1;
        private const int MaximumSignatureCount = 4;
        /// <summary>
        /// Upper bound for key IDs and release IDs checked by IsSafeIdentifier.
        /// </summary>
        private const int MaximumIdentifierLength = 100;
        private const string SupportedAlgorithm = "ECDSA-P256-SHA256";
        private const string ExpectedLauncherFileName = "RalveRia Launcher.exe";
        /// <summary>
        /// Inclusive upper bound in bytes for the launcher size declared in the manifest; it is
        /// internal so other code in the assembly can apply the same limit.
        /// </summary>
        internal const long MaximumLauncherSize = 268435456L;

        /// <summary>
        /// Clock tolerance: a publish time up to ten minutes in the future is accepted, and expiry
        /// is enforced ten minutes late.
        /// </summary>
        private static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Longest allowed span from publish time to expiry, which limits how long one signed
        /// manifest stays acceptable.
        /// </summary>
        private static readonly TimeSpan MaximumLifetime = TimeSpan.FromDays(45);

        public static LauncherUpdateManifest Verify(
            ReadOnlySpan<byte> manifestBytes,
            ReadOnlySpan<byte> signatureBytes,
            Uri manifestUri,
            IReadOnlyDictionary<string, string> trustedPublicKeys,
            Version installedVersion,
            Version bootstrapperVersion,
            LauncherUpdateState state)
        {
            // Signatures are checked on the raw bytes before the manifest is parsed, so the
            // deserializer only sees content that carries a trusted signature.
            VerifySignatureBundle(manifestBytes, signatureBytes, trustedPublicKeys);

            var manifest = JsonSerializer.Deserialize(manifestBytes, BootstrapperJsonContext.Default.LauncherUpdateManifest);
            if (manifest == null)
            {
                throw new InvalidDataException("Manifest aktualizacji launchera jest pusty.");
            }

            // Hash of exactly the signed bytes as uppercase hex; ValidateManifest compares it with
            // the hash stored for the highest accepted release, which catches a same-version
            // manifest with different content.
            manifest.SignedManifestSha256 = Convert.ToHexString(SHA256.HashData(manifestBytes));
            ValidateManifest(manifest, manifestUri, installedVersion, bootstrapperVersion, state);
            return manifest;
        }

        public static Uri ResolveFileUri(LauncherUpdateManifest manifest, Uri manifestUri)
        {
            if (!Uri.TryCreate(manifest.File.Url, UriKind.RelativeOrAbsolute, out var fileUri))
            {
                throw new InvalidDataException("Adres pliku launchera jest nieprawidłowy.");
            }

            var resolved = fileUri.IsAbsoluteUri ? fileUri : new Uri(manifestUri, fileUri);
            EnsureSecureUri(resolved);
            // Scheme, host and port must all match, so an absolute URL in the manifest that points
            // at another server is rejected.
            if (!IsSameOrigin(manifestUri, resolved))
            {
                throw new InvalidDataException("Plik launchera musi pochodzić z tego samego zaufanego serwera.");
            }

            return resolved;
        }

        private static void VerifySignatureBundle(
            ReadOnlySpan<byte> manifestBytes,
            ReadOnlySpan<byte> signatureBytes,
            IReadOnlyDictionary<string, string> trustedPublicKeys)
        {
            PatchManifestSignatureBundle bundle;
            try
            {
                // A JSON null document yields null, which is turned into the same exception type
                // as malformed JSON.
                bundle = JsonSerializer.Deserialize(signatureBytes, BootstrapperJsonContext.Default.PatchManifestSignatureBundle)
                    ?? throw new InvalidDataException("Podpis manifestu jest pusty.");
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException("Format podpisu manifestu jest nieprawidłowy.", exception);
            }

            // A missing list or a count outside 1 to 4 is rejected before any cryptographic work.
            if (bundle.SchemaVersion != SupportedSchemaVersion
                || bundle.Signatures == null
                || bundle.Signatures.Count < MinimumSignatureCount
                || bundle.Signatures.Count > MaximumSignatureCount)
            {
                throw new InvalidDataException("Pakiet podpisów manifestu nie jest obsługiwany.");
            }

            // The ordinal set rejects a bundle that lists the same key ID twice, even when only
            // one of those entries would verify.
            var seenKeyIds = new HashSet<string>(StringComparer.Ordinal);
            var hasValidSignature = false;

            foreach (var signature in bundle.Signatures)
            {
                if (signature == null || !IsSafeIdentifier(signature.KeyId) || !seenKeyIds.Add(signature.KeyId))
                {
                    throw new InvalidDataException("Identyfikator klucza podpisu jest nieprawidłowy.");
                }

                if (!string.Equals(signature.Algorithm, SupportedAlgorithm, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("Algorytm podpisu manifestu nie jest obsługiwany.");
                }

                // Signatures from keys not in the trusted set are skipped, not rejected, so a
                // bundle may also carry signatures for other keys; their ID format and algorithm
                // are still checked above.
                if (!trustedPublicKeys.TryGetValue(signature.KeyId, out var publicKeyPem))
                {
                    continue;
                }

                byte[] signatureValue;
                try
                {
                    // Malformed Base64 fails the whole bundle, but only for entries with a trusted
                    // key, since the others never reach this point.
                    signatureValue = Convert.FromBase64String(signature.Value);
                }
                catch (FormatException exception)
                {
                    throw new InvalidDataException("Podpis manifestu jest nieprawidłowy.", exception);
                }

                try
                {
                    using var ecdsa = ECDsa.Create();
                    ecdsa.ImportFromPem(publicKeyPem);
                    // A trusted key of any size other than 256 bits is refused, matching the P-256
                    // algorithm name.
                    if (ecdsa.KeySize != 256)
                    {
                        throw new CryptographicException("Unexpected signing key size.");
                    }

                    // The signature must be DER-encoded. A failed check leaves the flag unchanged,
                    // so another trusted signature in the bundle can still succeed.
                    if (ecdsa.VerifyData(manifestBytes, signatureValue, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                    {
                        hasValidSignature = true;
                    }
                }
                catch (CryptographicException exception)
                {
                    // Key import failures and the size check are reported as InvalidDataException,
                    // like every other failure here.
                    throw new InvalidDataException("Nie można zweryfikować klucza podpisującego.", exception);
                }
            }

            // At least one trusted key must have verified; a bundle holding only unknown keys
            // fails here.
            if (!hasValidSignature)
            {
                throw new InvalidDataException("Manifest launchera nie ma prawidłowego zaufanego podpisu.");
            }
        }

        private static void ValidateManifest(
            LauncherUpdateManifest manifest,
            Uri manifestUri,
            Version installedVersion,
            Version bootstrapperVersion,
            LauncherUpdateState state)
        {
            // The manifest URI is checked here too, because it is the base that relative file
            // addresses resolve against.
            EnsureSecureUri(manifestUri);

            if (manifest.SchemaVersion != SupportedSchemaVersion)
            {
                throw new InvalidDataException("Wersja manifestu launchera nie jest obsługiwana.");
            }

            if (manifest.File == null)
            {
                throw new InvalidDataException("Manifest launchera nie zawiera pliku wydania.");
            }

            if (!IsSafeIdentifier(manifest.ReleaseId))
            {
                throw new InvalidDataException("Identyfikator wydania launchera jest nieprawidłowy.");
            }

            if (!ReleaseVersion.TryParse(manifest.Version, out var manifestVersion))
            {
                throw new InvalidDataException("Wersja launchera w manifeście jest nieprawidłowa.");
            }

            // A missing or unparsable minimum bootstrapper version is treated the same as one the
            // running bootstrapper does not meet.
            if (!ReleaseVersion.TryParse(manifest.MinimumBootstrapperVersion, out var minimumBootstrapperVersion)
                || ReleaseVersion.Compare(bootstrapperVersion, minimumBootstrapperVersion) < 0)
            {
                throw new InvalidDataException("To wydanie wymaga nowszego bootstrappera.");
            }

            var now = DateTimeOffset.UtcNow;
            // The default value is rejected, which covers a timestamp left out of the JSON.
            if (manifest.PublishedAtUtc == default || manifest.PublishedAtUtc > now + ClockSkew)
            {
                throw new InvalidDataException("Data publikacji manifestu jest nieprawidłowa.");
            }

            // Example: published on day 0 and expiring on day 46 fails the 45-day lifetime.
            // Expiring on day 30 passes until ten minutes after day 30 UTC.
            if (manifest.ExpiresAtUtc == default
                || manifest.ExpiresAtUtc <= now - ClockSkew
                || manifest.ExpiresAtUtc <= manifest.PublishedAtUtc
                || manifest.ExpiresAtUtc - manifest.PublishedAtUtc > MaximumLifetime)
            {
                throw new InvalidDataException("Manifest launchera wygasł lub ma nieprawidłowy okres ważności.");
            }

            // Null state means no release has been accepted before, so the rollback checks are
            // skipped.
            if (state != null)
            {
                // When state exists, its highest version must parse, otherwise the whole update is
                // refused.
                if (!ReleaseVersion.TryParse(state.HighestVersion, out var highestVersion))
                {
                    throw new InvalidDataException("Lokalny stan wersji launchera jest nieprawidłowy.");
                }

                // An empty stored hash is allowed and simply turns off the content comparison
                // below.
                if (!string.IsNullOrWhiteSpace(state.HighestManifestSha256) && !IsSha256(state.HighestManifestSha256))
                {
                    throw new InvalidDataException("Lokalny stan wydania launchera jest nieprawidłowy.");
                }

                var comparison = ReleaseVersion.Compare(manifestVersion, highestVersion);

                // Same version as the highest accepted one but a different signed hash is refused.
                if (comparison == 0
                    && !string.IsNullOrWhiteSpace(state.HighestManifestSha256)
                    && !string.Equals(manifest.SignedManifestSha256, state.HighestManifestSha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Ta wersja launchera ma inną treść niż wcześniej zaakceptowane wydanie.");
                }

                // A lower version, or the same version with an earlier publish time, counts as a
                // rollback.
                if (comparison < 0 || (comparison == 0 && manifest.PublishedAtUtc < state.HighestPublishedAtUtc))
                {
                    throw new InvalidDataException("Odrzucono starszy manifest launchera.");
                }

                // Same version and same publish time must also carry the same release ID; a later
                // publish time of the same version may change it.
                if (comparison == 0
                    && manifest.PublishedAtUtc == state.HighestPublishedAtUtc
                    && !string.Equals(manifest.ReleaseId, state.ReleaseId, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("Manifest launchera jest niespójny z zaakceptowanym wydaniem.");
                }
            }

            // The file name comparison is ordinal, so it is case-sensitive.
            if (!string.Equals(manifest.File.Name, ExpectedLauncherFileName, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Manifest wskazuje nieprawidłowy plik launchera.");
            }

            // Zero, negative and oversized values are refused; the upper bound is inclusive.
            if (manifest.File.Size <= 0L || manifest.File.Size > MaximumLauncherSize)
            {
                throw new InvalidDataException("Rozmiar launchera w manifeście jest nieprawidłowy.");
            }

            try
            {
                // The digest must decode to exactly 32 bytes. Odd length or non-hex characters
                // throw FormatException, and a wrong length is sent to the same handler.
                if (Convert.FromHexString(manifest.File.Sha256).Length != 32)
                {
                    throw new FormatException();
                }
            }
            catch (FormatException exception)
            {
                throw new InvalidDataException("SHA-256 launchera w manifeście jest nieprawidłowy.", exception);
            }

            // Called only for its checks; the resolved URI is discarded here.
            ResolveFileUri(manifest, manifestUri);
        }

        private static void EnsureSecureUri(Uri uri)
        {
            // Plain HTTP is accepted only when the host is loopback.
            if (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            {
                return;
            }

            throw new InvalidDataException("Aktualizacje launchera wymagają HTTPS.");
        }

        private static bool IsSameOrigin(Uri first, Uri second)
        {
            // IdnHost compares internationalized hosts in their ASCII form, ignoring case. Port is
            // the effective port, so an explicit :443 matches an omitted one for HTTPS.
            return string.Equals(first.Scheme, second.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(first.IdnHost, second.IdnHost, StringComparison.OrdinalIgnoreCase)
                && first.Port == second.Port;
        }

        private static bool IsSafeIdentifier(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > MaximumIdentifierLength)
            {
                return false;
            }

            // Only ASCII letters, digits, '-', '.' and '_' pass; for example "v1.2_rc-3" passes
            // and "a/b" fails.
            return value.All(character =>
                char.IsAsciiLetterOrDigit(character) || character == '-' || character == '.' || character == '_');
        }

        private static bool IsSha256(string value)
        {
            // Accepts upper- or lower-case hex, matching the case-insensitive comparison in
            // ValidateManifest.
            return value.Length == 64 && value.All(char.IsAsciiHexDigit);
        }
    }
}
