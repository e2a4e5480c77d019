/*
 * Downloads, authenticates and installs signed releases of one of three products (game, launcher,
 * bootstrap) into an install root, and rechecks installed files afterward. A release arrives as a
 * JSON envelope holding a base64 payload and an RSA signature. VerifyEnvelopeCore checks the
 * signature with the configured public key and then every manifest field, and yields a
 * VerifiedRelease whose Digest is the SHA-256 of the payload. FetchRelease and Install compare
 * that release with the stored files latest-trusted.json and active-trusted.json so sequence
 * numbers never go back. Install then downloads the zip into a staging folder, extracts only
 * listed files, rehashes them, moves them under versions and rewrites the manifest copy and
 * active.json. FetchRelease, VerifyInstalled and Install hold update.lock for their whole run, and
 * paths built from manifest, archive or active.json data go through Inside and the reparse-point
 * walk.
 */
namespace TalraRix {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Web.Script.Serialization;

    using Microsoft.Win32.SafeHandles;

    public sealed class UpdateEngine {
        /// <summary>
        /// Fills FileIdentity, the Win32 BY_HANDLE_FILE_INFORMATION layout, for an open handle;
        /// AssertSingleLinkFile reads only its Links count.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileIdentity info);

        /// <summary>
        /// Returns the long form of an existing path, the required buffer size when the buffer is
        /// too small, or 0 on failure; CanonicalExistingPath treats both of the last two as errors.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = global::System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern uint GetLongPathName(string path, System.Text.StringBuilder output, uint capacity);

        /// <summary>
        /// Caps: 2 MiB for the envelope, the decoded payload and the serializer's JSON length; 2
        /// GiB for one archive or one file; 4 GiB for the sum of listed file sizes.
        /// </summary>
        public const int MaximumManifestBytes = 2 * 1024 * 1024;
        public const long MaximumArchiveBytes = 2L * 1024 * 1024 * 1024;
        public const long MaximumExpandedBytes = 4L * 1024 * 1024 * 1024;
        /// <summary>
        /// Upper bound on manifest file entries; ExtractVerified separately allows up to 24000 zip
        /// entries, directory entries included.
        /// </summary>
        private const int MaximumFiles = 12000;
        /// <summary>
        /// Matches the 64 lowercase hex characters that Sha256 and FileHash produce, so manifest
        /// digests compare with plain string equality.
        /// </summary>
        private static readonly Regex Hex = new Regex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches folder names built in Install, release-&lt;sequence&gt;-&lt;first 12 digest
        /// chars&gt;-&lt;8-char install id&gt;; 16 digits fit the sequence ceiling of
        /// 9999999999999999 checked in VerifyEnvelopeCore.
        /// </summary>
        private static readonly Regex FolderName = new Regex("^release-[0-9]{1,16}-[0-9a-f]{12}-[0-9a-f]{8}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Windows device names; ValidateRelativePath tests this against the part of each name
        /// before its first dot, so CON.txt and com1.dll are refused as well.
        /// </summary>
        private static readonly Regex Reserved = new Regex("^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private readonly string root;
        private readonly string publicKeyXml;
        private readonly string channel;
        private readonly string launcherVersion;
        private readonly string product;
        private readonly string entrypoint;
        private readonly Uri feed;
        private readonly bool development;
        /// <summary>
        /// Its limits bound every Deserialize call on the envelope, the payload and active.json.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = MaximumManifestBytes, RecursionLimit = 24 };

        public string Root { get { return root; } }
        /// <summary>
        /// Fixes the product, its expected entrypoint and the feed address for the instance's
        /// lifetime. An unknown product, or a feed that is not absolute, not HTTPS outside the
        /// development loopback case, or not at /releases/manifest.json for the game and
        /// /releases/&lt;product&gt;-manifest.json otherwise, throws UpdateFailure before anything
        /// is created on disk.
        /// </summary>
        public UpdateEngine(string installRoot, string manifestUrl, string keyXml, string releaseChannel, string version, bool dev, string releaseProduct = "game") {
            root = Path.GetFullPath(installRoot);
            publicKeyXml = keyXml;
            channel = releaseChannel;
            launcherVersion = version;
            development = dev;
            Require(releaseProduct == "game" || releaseProduct == "launcher" || releaseProduct == "bootstrap", "Produit de mise à jour invalide.");
            product = releaseProduct;
            entrypoint = product == "launcher" ? "TalraRixApp.exe" : product == "bootstrap" ? "TalraRix.exe" : "Symeria.exe";
            if (!Uri.TryCreate(manifestUrl, UriKind.Absolute, out feed)) { throw new UpdateFailure("Adresse de mise à jour invalide."); }
            ValidateUri(feed, false);
            Require(feed.AbsolutePath == (product == "game" ? "/releases/manifest.json" : "/releases/" + product + "-manifest.json"), "Adresse de catalogue refusée.");
            // Root is capped at 145 characters while Inside rejects full paths of 245 or more, so
            // the remaining margin must hold the versions folder, the release folder name and each
            // relative path.
            if (root.Length > 145) { throw new UpdateFailure("Le dossier d’installation est trop long."); }
            // The walk runs before any directory is created, so nothing is created through a
            // linked ancestor; it is repeated afterwards because versions and manifests may
            // already exist as links.
            AssertNoReparseAncestors(root);
            Directory.CreateDirectory(root);
            Directory.CreateDirectory(Path.Combine(root, "versions"));
            Directory.CreateDirectory(Path.Combine(root, "manifests"));
            AssertNoReparseAncestors(Path.Combine(root, "versions"));
            AssertNoReparseAncestors(Path.Combine(root, "manifests"));
            // These ServicePointManager settings apply to the whole process and affect every
            // HttpWebRequest in it, not only this engine's downloads.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.CheckCertificateRevocationList = true;
        }

        /// <summary>
        /// Both hash helpers return 64 lowercase hex characters, the form the Hex pattern and the
        /// manifest comparisons expect.
        /// </summary>
        public static string Sha256(byte[] bytes) { using (SHA256 sha = SHA256.Create()) { return ToHex(sha.ComputeHash(bytes)); } }
        public static string FileHash(string file) { using (SHA256 sha = SHA256.Create()) using (FileStream input = File.OpenRead(file)) { return ToHex(sha.ComputeHash(input)); } }
        private static string ToHex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant(); }
        /// <summary>
        /// Every validation failure in this class surfaces as UpdateFailure carrying the
        /// user-facing message.
        /// </summary>
        private static void Require(bool value, string message) { if (!value) { throw new UpdateFailure(message); } }

        /// <summary>
        /// Accepts only slash-separated relative paths of at most 160 characters whose segments are
        /// 1 to 120 printable ASCII characters, are not . or .., do not end in a dot or space,
        /// contain no Windows-forbidden character and are not a device name; for example
        /// data/maps/a.pak passes, while data\a.pak, /a, a/../b and aux.dll throw.
        /// </summary>
        public static void ValidateRelativePath(string path) {
            Require(!string.IsNullOrEmpty(path) && path.Length <= 160 && !path.StartsWith("/") && !path.Contains("\\"), "Chemin de fichier refusé.");
            foreach (string item in path.Split('/')) {
                Require(item.Length > 0 && item.Length <= 120 && item != "." && item != ".." && !item.EndsWith(".") && !item.EndsWith(" "), "Chemin de fichier refusé.");
                Require(!item.Any(c => c < 32 || c > 126 || "<>:\"|?*".IndexOf(c) >= 0), "Nom de fichier refusé.");
                Require(!Reserved.IsMatch(item.Split('.')[0]), "Nom de fichier réservé.");
            }
        }

        /// <summary>
        /// Walks from the full path up to the drive root and throws if any existing component
        /// carries the reparse-point attribute. Components that do not exist yet are skipped, so it
        /// can be called before a path is created; the loop ends when GetDirectoryName returns null
        /// at the root or stops changing the path.
        /// </summary>
        public static void AssertNoReparseAncestors(string path) {
            string current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current)) {
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) { throw new UpdateFailure("Un lien de dossier empêche l’installation sécurisée."); }
                string parent = Path.GetDirectoryName(current);
                if (parent == current) { return; }
                current = parent;
            }
        }

        /// <summary>
        /// Refuses linked ancestors, then asks Windows for the long-name form of the existing path,
        /// expanding 8.3 short names, and normalizes it, so two spellings of the same folder
        /// compare equal.
        /// </summary>
        public static string CanonicalExistingPath(string path) {
            AssertNoReparseAncestors(path);
            StringBuilder output = new StringBuilder(32768);
            uint length = GetLongPathName(Path.GetFullPath(path), output, (uint)output.Capacity);
            Require(length > 0 && length < output.Capacity, "Le chemin installé ne peut pas être vérifié.");
            return Path.GetFullPath(output.ToString());
        }

        /// <summary>
        /// Returns without checking when the file is absent, which lets AtomicWrite and
        /// AcquireOperation call it before the file exists; an existing file with more than one
        /// hard link throws. The ReadWrite and Delete sharing flags let the check open files that
        /// other handles hold open.
        /// </summary>
        public static void AssertSingleLinkFile(string path) {
            AssertNoReparseAncestors(path);
            if (!File.Exists(path)) { return; }
            using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                FileIdentity identity;
                Require(GetFileInformationByHandle(stream.SafeFileHandle, out identity) && identity.Links == 1, "Un lien de fichier empêche cette opération sécurisée.");
            }
        }

        /// <summary>
        /// Resolves relative under parent and returns the full path only if it lies strictly inside
        /// parent; for example parent C:\Games\T and relative data/a.pak give
        /// C:\Games\T\data\a.pak. The trailing separator in the prefix test keeps a sibling such as
        /// C:\Games\T2 from passing.
        /// </summary>
        private string Inside(string parent, string relative) {
            ValidateRelativePath(relative);
            string full = Path.GetFullPath(Path.Combine(parent, relative.Replace('/', Path.DirectorySeparatorChar)));
            Require(full.Length < 245, "Un chemin de cette version est trop long pour l’installation Windows.");
            Require(full.StartsWith(Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase), "Chemin hors installation refusé.");
            AssertNoReparseAncestors(full);
            return full;
        }

        /// <summary>
        /// With archive false only the general URI rules apply. With archive true the URI must also
        /// share the feed's scheme, host and port, lie under the feed's folder (/releases/ for
        /// /releases/manifest.json) and end in .zip. Plain http is accepted only in development
        /// mode for host 127.0.0.1.
        /// </summary>
        private void ValidateUri(Uri uri, bool archive) {
            Require(uri.IsAbsoluteUri && string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Fragment) && string.IsNullOrEmpty(uri.Query), "Adresse de téléchargement refusée.");
            bool localDev = development && uri.Scheme == "http" && uri.Host == "127.0.0.1";
            Require(uri.Scheme == "https" || localDev, "Une connexion HTTPS est obligatoire.");
            if (archive) {
                Require(uri.Scheme == feed.Scheme && uri.Host == feed.Host && uri.Port == feed.Port, "Le téléchargement provient d’un autre serveur.");
                string expectedPrefix = feed.AbsolutePath.Substring(0, feed.AbsolutePath.LastIndexOf('/') + 1);
                Require(uri.AbsolutePath.StartsWith(expectedPrefix, StringComparison.Ordinal) && uri.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase), "Adresse d’archive refusée.");
            }
        }

        /// <summary>
        /// Public entry point; it never accepts the legacy receipt form, which only
        /// EnforceMonotonic allows, and only for stored game files.
        /// </summary>
        public VerifiedRelease VerifyEnvelope(byte[] envelopeBytes, bool requireFresh) {
            return VerifyEnvelopeCore(envelopeBytes, requireFresh, false);
        }

        /// <summary>
        /// Checks the size, decodes the envelope and verifies the RSA signature over the raw
        /// payload bytes before parsing the payload, so no manifest field is used before the
        /// signature holds. The returned Digest is the SHA-256 of the payload, not of the envelope,
        /// so re-encoding the envelope does not change a release's identity.
        /// </summary>
        private VerifiedRelease VerifyEnvelopeCore(byte[] envelopeBytes, bool requireFresh, bool allowLegacyGameReceipt) {
            Require(envelopeBytes != null && envelopeBytes.Length > 0 && envelopeBytes.Length <= MaximumManifestBytes, "Catalogue de mise à jour trop volumineux.");
            try {
                // UTF8Encoding with throwOnInvalidBytes set makes malformed UTF-8 throw
                // DecoderFallbackException, which the catch below turns into UpdateFailure.
                ReleaseEnvelope envelope = json.Deserialize<ReleaseEnvelope>(new UTF8Encoding(false, true).GetString(envelopeBytes));
                Require(envelope != null && envelope.schema == 1 && envelope.payload != null && envelope.signature != null, "Catalogue de mise à jour invalide.");
                byte[] payload = Convert.FromBase64String(envelope.payload);
                byte[] signature = Convert.FromBase64String(envelope.signature);
                // Signatures of 256 to 1024 bytes correspond to RSA keys of 2048 to 8192 bits; the
                // key itself must also be at least 3072 bits below.
                Require(payload.Length <= MaximumManifestBytes && signature.Length >= 256 && signature.Length <= 1024, "Signature de mise à jour invalide.");
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
                    // PersistKeyInCsp false keeps the imported public key out of the machine's key
                    // container.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(publicKeyXml);
                    // VerifyData with the SHA-256 OID checks a PKCS#1 v1.5 signature over the
                    // payload bytes exactly as received.
                    Require(rsa.KeySize >= 3072 && rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature), "La signature de la mise à jour n’est pas valide. Aucun fichier ne sera exécuté.");
                }
                string payloadText = new UTF8Encoding(false, true).GetString(payload);
                ReleaseManifest manifest = json.Deserialize<ReleaseManifest>(payloadText);
                bool legacyGameReceipt = false;
                // A legacy receipt is a game preview payload without product and buildId. It is
                // recognized only when the caller allows it, its top-level keys are exactly the
                // eleven listed, and version, sequence and minimum launcher version equal the
                // single values checked below; when it is recognized, the product and buildId
                // checks are skipped.
                if (allowLegacyGameReceipt && product == "game" && channel == "preview" && manifest != null && manifest.product == null && manifest.buildId == null) {
                    Dictionary<string, object> fields = json.Deserialize<Dictionary<string, object>>(payloadText);
                    HashSet<string> allowedLegacyFields = new HashSet<string> {
                        "schema", "channel", "version", "sequence", "createdAt", "expiresAt",
                        "minimumLauncherVersion", "platform", "entrypoint", "archive", "files"
                    };
                    legacyGameReceipt = fields != null && allowedLegacyFields.SetEquals(fields.Keys)
                        && manifest.version == "0.1.0-preview" && manifest.sequence == 1
                        && manifest.minimumLauncherVersion == "0.1.0";
                }
                // Product, channel, platform and entrypoint must all match this engine, so a
                // signed launcher manifest cannot pass as a game release, nor a release of one
                // channel as another's.
                Require(manifest != null && manifest.schema == 1 && (manifest.product == product || legacyGameReceipt) && manifest.channel == channel && manifest.platform == "win-x64" && manifest.entrypoint == entrypoint, "Cette mise à jour ne correspond pas à ce produit.");
                // The version must be major.minor.patch with an optional lowercase suffix, such as
                // 1.4.0 or 0.3.1-preview.2.
                Require(manifest.sequence > 0 && manifest.sequence <= 9999999999999999L && manifest.version != null
                    && manifest.version.Length <= 64 && Regex.IsMatch(manifest.version, "^[0-9]+\\.[0-9]+\\.[0-9]+(?:-[a-z0-9]+(?:[.-][a-z0-9]+)*)?$"), "Version de jeu invalide.");
                // The buildId must derive from product, version and sequence: launcher 1.2.0 with
                // sequence 5 requires symeria-launcher-win-x64-1.2.0-5, and game 1.2.0 with
                // sequence 5 requires symeria-win-x64-1.2.0-5.
                Require(legacyGameReceipt || manifest.buildId == (product == "game" ? "symeria-win-x64-" : "symeria-" + product + "-win-x64-") + manifest.version + "-" + manifest.sequence, "Identité de compilation invalide.");
                Version minimum, installed;
                // System.Version compares component by component, so 0.10.0 is newer than 0.9.3; a
                // launcher version that does not parse is refused.
                Require(Version.TryParse(manifest.minimumLauncherVersion, out minimum) && Version.TryParse(launcherVersion, out installed) && installed >= minimum, "Une nouvelle version du launcher est nécessaire. Installe le nouvel installeur officiel.");
                DateTimeOffset createdAt, expiresAt = default(DateTimeOffset);
                // Timestamps without an offset are read as UTC.
                Require(DateTimeOffset.TryParse(manifest.createdAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out createdAt) && DateTimeOffset.TryParse(manifest.expiresAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out expiresAt), "Dates de publication invalides.");
                Require(expiresAt > createdAt && expiresAt - createdAt <= TimeSpan.FromDays(90), "Durée de publication invalide.");
                // createdAt may be up to ten minutes in the future to allow for clock skew.
                // Callers pass false when rechecking stored releases, so an installed release
                // keeps verifying after it expires.
                if (requireFresh) { Require(createdAt <= DateTimeOffset.UtcNow.AddMinutes(10) && expiresAt > DateTimeOffset.UtcNow, "Le catalogue de mise à jour a expiré. Réessaie plus tard ou vérifie l’heure du PC."); }
                Require(manifest.archive != null && manifest.archive.size > 0 && manifest.archive.size <= MaximumArchiveBytes && Hex.IsMatch(manifest.archive.sha256 ?? ""), "Archive de mise à jour invalide.");
                Uri archive;
                Require(Uri.TryCreate(manifest.archive.url, UriKind.Absolute, out archive), "Adresse d’archive invalide.");
                ValidateUri(archive, true);
                string expectedArchiveName = (product == "game" ? "symeria-" : "symeria-" + product + "-") + manifest.version + "-" + manifest.sequence + "-win-x64.zip";
                Require(archive.AbsoluteUri == new Uri(feed, expectedArchiveName).AbsoluteUri, "Nom d’archive hors publication refusé.");
                Require(manifest.files != null && manifest.files.Length > 0 && manifest.files.Length <= MaximumFiles, "Liste de fichiers invalide.");
                // Paths are deduplicated case-insensitively, so a.dll and A.DLL cannot both be
                // listed.
                long total = 0; HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ReleaseFile file in manifest.files) {
                    Require(file != null, "Fichier manquant du catalogue.");
                    ValidateRelativePath(file.path);
                    Require(paths.Add(file.path) && file.size >= 0 && file.size <= MaximumArchiveBytes && Hex.IsMatch(file.sha256 ?? ""), "Liste de fichiers incohérente.");
                    // checked makes an overflowing sum throw OverflowException, which the catch
                    // below maps to UpdateFailure; the 4 GiB cap normally stops the loop first.
                    total = checked(total + file.size);
                    Require(total <= MaximumExpandedBytes, "La mise à jour dépasse la taille autorisée.");
                }
                Require(paths.Contains(manifest.entrypoint), "L’exécutable du jeu manque au catalogue.");
                // Launcher and bootstrap packages are further limited to their exact file sets and
                // to 32 MiB for both the archive and the expanded files.
                if (product == "launcher") {
                    Require(manifest.files.Length == 1 && manifest.files[0].path == entrypoint && manifest.archive.size <= 32L * 1024 * 1024 && total <= 32L * 1024 * 1024, "Paquet de launcher invalide.");
                }
                if (product == "bootstrap") {
                    Require(manifest.files.Length == 2 && paths.SetEquals(new[] { "TalraRix.exe", "SymeriaBootstrapUpdater.exe" }) && manifest.archive.size <= 32L * 1024 * 1024 && total <= 32L * 1024 * 1024, "Paquet de bootstrap invalide.");
                }
                // Envelope keeps the original bytes so Install and the anchor files can re-verify
                // exactly what was signed.
                return new VerifiedRelease { Manifest = manifest, Envelope = envelopeBytes, Digest = Sha256(payload) };
            } catch (UpdateFailure) { throw; }
            catch (Exception exception) {
                // Only parsing, decoding, crypto and overflow failures become the generic
                // unreadable-catalog error; any other exception propagates unchanged.
                if (exception is FormatException || exception is ArgumentException || exception is InvalidOperationException || exception is CryptographicException || exception is OverflowException || exception is DecoderFallbackException) { throw new UpdateFailure("Catalogue de mise à jour illisible ou non authentifié."); }
                throw;
            }
        }

        /// <summary>
        /// Order matters: the anchor file is written only after the signature, freshness and
        /// ordering checks pass, so latest-trusted.json never holds a refused release, and later
        /// fetches are compared with it.
        /// </summary>
        public VerifiedRelease FetchRelease(CancellationToken token) {
            using (IDisposable operation = AcquireOperation()) {
                byte[] bytes;
                // The manifest download has a 2 MiB cap and no expected size (-1).
                using (MemoryStream output = new MemoryStream()) { Download(feed, output, MaximumManifestBytes, -1, null, token); bytes = output.ToArray(); }
                VerifiedRelease release = VerifyEnvelope(bytes, true);
                EnforceMonotonic(release);
                AtomicWrite(Inside(root, "latest-trusted.json"), bytes);
                return release;
            }
        }

        /// <summary>
        /// Compares with both the last fetched and the last installed envelopes. With a stored
        /// sequence of 7, an incoming 6 is refused, and an incoming 7 passes only if its payload
        /// digest is identical. Stored game files are verified with the legacy receipt allowed and
        /// without freshness.
        /// </summary>
        private void EnforceMonotonic(VerifiedRelease release) {
            foreach (string name in new[] { "latest-trusted.json", "active-trusted.json" }) {
                string anchor = Inside(root, name);
                if (!File.Exists(anchor)) { continue; }
                VerifiedRelease previous = VerifyEnvelopeCore(ReadBounded(anchor, MaximumManifestBytes), false, product == "game");
                Require(release.Manifest.sequence >= previous.Manifest.sequence, "Une version plus ancienne a été refusée.");
                if (release.Manifest.sequence == previous.Manifest.sequence) { Require(release.Digest == previous.Digest, "Cette version a changé depuis sa publication. Mise à jour refusée."); }
            }
        }

        /// <summary>
        /// Refuses multi-linked files and checks the length before reading, so an oversized local
        /// file is never loaded into memory.
        /// </summary>
        private static byte[] ReadBounded(string path, int maximum) { AssertSingleLinkFile(path); Require(new FileInfo(path).Length <= maximum, "Métadonnées locales trop volumineuses."); return File.ReadAllBytes(path); }

        /// <summary>
        /// Streams one GET into output. maximum caps the body, and expected is the exact size or -1
        /// when unknown. A response without Content-Length reports -1 and passes the header check,
        /// so the running count enforces both limits while copying.
        /// </summary>
        private void Download(Uri uri, Stream output, long maximum, long expected, Action<UpdateProgress> progress, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            // Redirects are not followed, so the validated URI is the one fetched; decompression
            // is off, so byte counts and hashes apply to the bytes as sent.
            request.Method = "GET"; request.AllowAutoRedirect = false; request.AutomaticDecompression = DecompressionMethods.None;
            request.Timeout = 30000; request.ReadWriteTimeout = 30000; request.UserAgent = "TalraRix/" + launcherVersion;
            request.Credentials = null; request.UseDefaultCredentials = false;
            // Loopback requests bypass any configured proxy.
            if (uri.Host == "127.0.0.1") { request.Proxy = null; }
            // Cancelling the token aborts the request, which unblocks a pending GetResponse or
            // Read.
            using (token.Register(request.Abort)) {
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                Require(response.StatusCode == HttpStatusCode.OK, "Le serveur de téléchargement n’est pas disponible.");
                Require(response.ContentLength <= maximum && (expected < 0 || response.ContentLength < 0 || response.ContentLength == expected), "Taille de téléchargement incorrecte.");
                Require(string.IsNullOrEmpty(response.ContentEncoding) || response.ContentEncoding == "identity", "Encodage de téléchargement refusé.");
                using (Stream input = response.GetResponseStream()) {
                    byte[] buffer = new byte[128 * 1024]; long copied = 0; int count;
                    while ((count = input.Read(buffer, 0, buffer.Length)) > 0) {
                        token.ThrowIfCancellationRequested();
                        copied += count; Require(copied <= maximum && (expected < 0 || copied <= expected), "Le téléchargement dépasse la taille autorisée.");
                        output.Write(buffer, 0, count);
                        // The download fills progress from 0 to 70; for example 100 MiB of 200 MiB
                        // reports 35. Extraction then covers 70 to 85 and verification 85 to 100.
                        if (progress != null && expected > 0) { progress(new UpdateProgress("Téléchargement du jeu · " + (copied / 1048576.0).ToString("0.0") + " / " + (expected / 1048576.0).ToString("0.0") + " Mo", (int)(copied * 70 / expected))); }
                    }
                    // A body that ends early fails here even if no size check was tripped.
                    Require(expected < 0 || copied == expected, "Le téléchargement est incomplet.");
                }
            } }
        }

        /// <summary>
        /// Returns null only when active.json is absent; a present but unreadable or malformed file
        /// throws, so callers can tell a fresh install from a damaged one. The folder and manifest
        /// names are checked against their patterns before any path is built from them.
        /// </summary>
        public ActiveRelease ReadActive() {
            string file = Inside(root, "active.json");
            if (!File.Exists(file)) { return null; }
            try {
                ActiveRelease active = json.Deserialize<ActiveRelease>(Encoding.UTF8.GetString(ReadBounded(file, 4096)));
                Require(active != null && FolderName.IsMatch(active.folder ?? "") && Regex.IsMatch(active.manifest ?? "", "^[0-9a-f]{64}\\.json$"), "Installation locale invalide.");
                return active;
            } catch (UpdateFailure) { throw; } catch { throw new UpdateFailure("Installation locale invalide. Utilise Réparer."); }
        }

        /// <summary>
        /// Verifies the stored envelope named in active.json without freshness, so it still loads
        /// after expiry; the signature is rechecked on every call.
        /// </summary>
        public VerifiedRelease InstalledRelease() {
            ActiveRelease active = ReadActive();
            if (active == null) { return null; }
            return VerifyEnvelope(ReadBounded(Inside(Path.Combine(root, "manifests"), active.manifest), MaximumManifestBytes), false);
        }

        /// <summary>
        /// Identity is the payload digest, so the same release fetched again compares equal.
        /// </summary>
        public bool IsInstalled(VerifiedRelease release) { VerifiedRelease installed = InstalledRelease(); return installed != null && installed.Digest == release.Digest; }

        /// <summary>
        /// Holds the lock, requires the active release to be the expected one, rehashes every file
        /// of its folder and returns the entrypoint's full path.
        /// </summary>
        public string VerifyInstalled(VerifiedRelease expected, Action<UpdateProgress> progress, CancellationToken token) {
            using (IDisposable operation = AcquireOperation()) {
                ActiveRelease active = ReadActive();
                Require(active != null, "Le jeu doit être installé.");
                VerifiedRelease installed = InstalledRelease();
                Require(installed.Digest == expected.Digest, "Le jeu doit être mis à jour.");
                string folder = Inside(Path.Combine(root, "versions"), active.folder);
                VerifyDirectory(folder, expected.Manifest, progress, token);
                return Inside(folder, expected.Manifest.entrypoint);
            }
        }

        /// <summary>
        /// Requires the folder to hold exactly the manifest's files, compared case-insensitively,
        /// each with the listed size and hash; an extra, missing or changed file throws.
        /// </summary>
        public void VerifyDirectory(string folder, ReleaseManifest manifest, Action<UpdateProgress> progress, CancellationToken token) {
            AssertNoReparseAncestors(folder);
            Require(Directory.Exists(folder), "Le dossier du jeu est absent. Utilise Réparer.");
            // Enumerated full paths are turned into manifest form, so C:\R\versions\v\data\a.pak
            // under C:\R\versions\v becomes data/a.pak.
            string[] actual = EnumerateSafe(folder).Select(file => file.Substring(folder.TrimEnd(Path.DirectorySeparatorChar).Length + 1).Replace('\\', '/')).ToArray();
            HashSet<string> expected = new HashSet<string>(manifest.files.Select(f => f.path), StringComparer.OrdinalIgnoreCase);
            // Equal counts plus containment reject both extra and missing files.
            Require(actual.Length == expected.Count && actual.All(expected.Contains), "Des fichiers du jeu sont absents ou inattendus. Utilise Réparer.");
            int verified = 0;
            foreach (ReleaseFile file in manifest.files) {
                token.ThrowIfCancellationRequested();
                string path = Inside(folder, file.path);
                // Size is compared first, so a file of the wrong length fails before it is hashed.
                Require(File.Exists(path) && new FileInfo(path).Length == file.size && FileHash(path) == file.sha256, "Un fichier du jeu a changé. Utilise Réparer.");
                if (progress != null) { progress(new UpdateProgress("Vérification des fichiers · " + (++verified) + " / " + manifest.files.Length, 85 + verified * 15 / manifest.files.Length)); }
            }
        }

        /// <summary>
        /// Lazily yields every file below folder, depth first, and throws on the first file or
        /// directory that is a reparse point, before descending into it.
        /// </summary>
        private static IEnumerable<string> EnumerateSafe(string folder) {
            AssertNoReparseAncestors(folder);
            foreach (string file in Directory.GetFiles(folder)) { AssertNoReparseAncestors(file); yield return file; }
            foreach (string directory in Directory.GetDirectories(folder)) { AssertNoReparseAncestors(directory); foreach (string file in EnumerateSafe(directory)) { yield return file; } }
        }

        /// <summary>
        /// Re-verifies the stored envelope with freshness and ordering rather than relying on the
        /// passed VerifiedRelease's fields. It then works in a staging folder, so nothing under
        /// versions changes until all files have been checked.
        /// </summary>
        public string Install(VerifiedRelease release, Action<UpdateProgress> progress, CancellationToken token) {
          using (IDisposable operation = AcquireOperation()) {
            release = VerifyEnvelope(release.Envelope, true); EnforceMonotonic(release);
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(root));
            // Space estimate is the archive size plus the sum of file sizes plus 200 MiB; a 1 GiB
            // archive expanding to 3 GiB needs about 4.2 GiB free.
            long needed = release.Manifest.archive.size + release.Manifest.files.Sum(f => f.size) + 200L * 1024 * 1024;
            Require(drive.AvailableFreeSpace >= needed, "Espace disque insuffisant pour installer cette version.");
            // Eight hex characters of a new GUID name both the staging folder and the final
            // release folder, so repeated installs of one sequence use distinct folders.
            string installId = Guid.NewGuid().ToString("N").Substring(0, 8);
            string staging = Inside(root, "staging-" + installId);
            Directory.CreateDirectory(staging);
            string archive = Inside(staging, "release.zip");
            string content = Inside(staging, "content");
            Directory.CreateDirectory(content);
            // The finally block removes the staging folder on success and on failure; after the
            // move it holds only release.zip.
            try {
                // CreateNew fails if the file already exists; the archive size serves as both the
                // cap and the exact expected length.
                using (FileStream output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { Download(new Uri(release.Manifest.archive.url), output, release.Manifest.archive.size, release.Manifest.archive.size, progress, token); }
                Require(FileHash(archive) == release.Manifest.archive.sha256, "L’archive téléchargée ne correspond pas à sa signature.");
                ExtractVerified(archive, content, release.Manifest, progress, token);
                VerifyDirectory(content, release.Manifest, progress, token);
                token.ThrowIfCancellationRequested();
                // The name matches FolderName, which ReadActive checks when it reads it back.
                string releaseFolder = "release-" + release.Manifest.sequence + "-" + release.Digest.Substring(0, 12) + "-" + installId;
                string destination = Inside(Path.Combine(root, "versions"), releaseFolder);
                // Staging and versions are both under root, so the move renames the verified tree
                // and the final folder only appears fully populated.
                Directory.Move(content, destination);
                string manifestName = release.Digest + ".json";
                // Write order is the manifest copy, then active.json pointing at it, then the
                // active anchor; a failure before active.json leaves the previous active release
                // in use.
                AtomicWrite(Inside(Path.Combine(root, "manifests"), manifestName), release.Envelope);
                AtomicWrite(Inside(root, "active.json"), Encoding.UTF8.GetBytes(json.Serialize(new ActiveRelease { folder = releaseFolder, manifest = manifestName })));
                AtomicWrite(Inside(root, "active-trusted.json"), release.Envelope);
                if (progress != null) { progress(new UpdateProgress("Installation vérifiée · prête à jouer", 100)); }
                return Inside(destination, release.Manifest.entrypoint);
            } finally { SafeDeleteTree(staging, root); }
        }
        }

        /// <summary>
        /// The lock is an exclusive open of update.lock, and disposing the returned stream releases
        /// it. A second open fails with IOException, which is reported as another update in
        /// progress; the file itself stays in place.
        /// </summary>
        private IDisposable AcquireOperation() {
            string file = Inside(root, "update.lock");
            try { AssertSingleLinkFile(file); return new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { throw new UpdateFailure("Une autre mise à jour utilise cette installation. Réessaie après sa fermeture."); }
        }

        /// <summary>
        /// Extracts only entries that name a listed file, once each, with the listed uncompressed
        /// length. Each copy is bounded by the listed size whatever the archive header claims, and
        /// each file is hashed after it is written.
        /// </summary>
        public void ExtractVerified(string archive, string content, ReleaseManifest manifest, Action<UpdateProgress> progress, CancellationToken token) {
            AssertNoReparseAncestors(content);
            Dictionary<string, ReleaseFile> expected = manifest.files.ToDictionary(f => f.path, StringComparer.OrdinalIgnoreCase);
            HashSet<string> written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (FileStream input = File.OpenRead(archive))
            using (ZipArchive zip = new ZipArchive(input, ZipArchiveMode.Read, false)) {
                Require(zip.Entries.Count <= 24000, "Archive trop complexe.");
                int extracted = 0;
                foreach (ZipArchiveEntry entry in zip.Entries) {
                    token.ThrowIfCancellationRequested();
                    bool isDirectory = entry.FullName.EndsWith("/", StringComparison.Ordinal);
                    string relative = isDirectory ? entry.FullName.TrimEnd('/') : entry.FullName;
                    ValidateRelativePath(relative);
                    // The high 16 bits of ExternalAttributes carry Unix mode bits, where file type
                    // 0xA000 is a symbolic link; bit 0x400 in the low bits is the Windows
                    // reparse-point attribute.
                    int unix = (entry.ExternalAttributes >> 16) & 0xF000;
                    Require(unix != 0xA000 && (entry.ExternalAttributes & 0x400) == 0, "Les liens ne sont pas autorisés dans une mise à jour.");
                    string destination = Inside(content, relative);
                    // Directory entries must be empty and only create folders; they need not
                    // appear in the manifest.
                    if (isDirectory) { Require(entry.Length == 0, "Dossier d’archive invalide."); Directory.CreateDirectory(destination); continue; }
                    ReleaseFile file;
                    // written catches a file that appears twice in the archive, including names
                    // that differ only in case.
                    Require(expected.TryGetValue(relative, out file) && written.Add(relative) && entry.Length == file.size, "L’archive contient un fichier inattendu ou dupliqué.");
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    AssertNoReparseAncestors(destination);
                    using (Stream source = entry.Open()) using (FileStream target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                        byte[] buffer = new byte[128 * 1024]; long copied = 0; int count;
                        while ((count = source.Read(buffer, 0, buffer.Length)) > 0) { token.ThrowIfCancellationRequested(); copied += count; Require(copied <= file.size, "Décompression au-delà de la taille annoncée."); target.Write(buffer, 0, count); }
                        Require(copied == file.size, "Fichier décompressé incomplet.");
                    }
                    Require(FileHash(destination) == file.sha256, "Un fichier décompressé ne correspond pas au catalogue signé.");
                    if (progress != null) { progress(new UpdateProgress("Installation · " + (++extracted) + " / " + manifest.files.Length, 70 + extracted * 15 / manifest.files.Length)); }
                }
            }
            // Every listed file must have been extracted exactly once; directory entries do not
            // count.
            Require(written.Count == expected.Count, "L’archive ne contient pas tous les fichiers du jeu.");
        }

        /// <summary>
        /// Writes to a uniquely named temporary file and flushes it to disk, then swaps it in with
        /// File.Replace, which keeps the former contents in path.previous; when path does not exist
        /// yet, a plain move is used.
        /// </summary>
        private static void AtomicWrite(string path, byte[] bytes) {
            AssertSingleLinkFile(path); AssertSingleLinkFile(path + ".previous");
            string temporary = path + ".new-" + Guid.NewGuid().ToString("N");
            using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(bytes, 0, bytes.Length); output.Flush(true); }
            if (File.Exists(path)) { File.Replace(temporary, path, path + ".previous"); } else { File.Move(temporary, path); }
        }

        /// <summary>
        /// Deletes only a staging-* folder that is a direct child of allowedParent. The tree is
        /// enumerated first, so any reparse point inside throws before Directory.Delete recurses.
        /// </summary>
        public static void SafeDeleteTree(string path, string allowedParent) {
            string full = Path.GetFullPath(path); string parent = Path.GetFullPath(allowedParent).TrimEnd(Path.DirectorySeparatorChar);
            Require(Path.GetDirectoryName(full).Equals(parent, StringComparison.OrdinalIgnoreCase) && Path.GetFileName(full).StartsWith("staging-", StringComparison.Ordinal), "Nettoyage hors dossier temporaire refusé.");
            if (!Directory.Exists(full)) { return; }
            AssertNoReparseAncestors(full);
            foreach (string ignored in EnumerateSafe(full)) { }
            Directory.Delete(full, true);
        }

        /// <summary>
        /// Mirrors BY_HANDLE_FILE_INFORMATION field for field; the order and types must stay as
        /// they are for the interop call to fill Links correctly.
        /// </summary>
        private struct FileIdentity {
            public uint Attributes;
            public global::System.Runtime.InteropServices.ComTypes.FILETIME Creation;
            public global::System.Runtime.InteropServices.ComTypes.FILETIME Access;
            public global::System.Runtime.InteropServices.ComTypes.FILETIME Write;
            public uint Volume;
            public uint SizeHigh;
            public uint SizeLow;
            public uint Links;
            public uint IndexHigh;
            public uint IndexLow;
        }
    }
}
