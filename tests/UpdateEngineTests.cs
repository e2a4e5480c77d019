/*
 * Tests UpdateEngine against a Site. FetchRelease must accept the published release and refuse a
 * payload altered after signing as well as a lower sequence. VerifyInstalled must return the
 * installed entrypoint until any listed file changes. ExtractVerified must refuse a zip entry that
 * escapes the target folder or is missing from the manifest, writing nothing.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using TalraRix;
using Xunit;

namespace Tests
{
    public class UpdateEngineTests
    {
        [Fact]
        public void FetchReleaseTakesThePublishedReleaseAndRefusesForgeriesAndRollbacks()
        {
            using (Site site = new Site())
            {
                string envelope = site.Publish("game", "1.0.0", 2, "Symeria.exe", new byte[] { 1, 2, 3 });
                UpdateEngine engine = site.GameEngine();
                VerifiedRelease release = engine.FetchRelease(CancellationToken.None);
                // Version 1.0.0 and sequence 2 both appear in the buildId that the publish step
                // produced.
                Assert.Equal("symeria-win-x64-1.0.0-2", release.Manifest.buildId);

                // A payload changed after signing.
                JavaScriptSerializer json = new JavaScriptSerializer();
                // The base64 payload is decoded and its sequence changed from 2 to 3. It is then
                // re-encoded and saved with the old signature.
                ReleaseEnvelope signed = json.Deserialize<ReleaseEnvelope>(File.ReadAllText(envelope));
                signed.payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Convert.FromBase64String(signed.payload)).Replace("\"sequence\":2", "\"sequence\":3")));
                File.WriteAllText(envelope, json.Serialize(signed));
                // The message must mention signature, which shows that the signature check refused
                // the release.
                Assert.Contains("signature", Assert.Throws<UpdateFailure>(() => engine.FetchRelease(CancellationToken.None)).Message);

                site.Publish("game", "0.9.0", 1, "Symeria.exe", new byte[] { 1 });
                // After sequence 2 was accepted, a validly signed release with sequence 1 is
                // refused as older; the check matches the French word in the message.
                Assert.Contains("ancienne", Assert.Throws<UpdateFailure>(() => engine.FetchRelease(CancellationToken.None)).Message);
            }
        }

        [Fact]
        public void InstallThenVerifyInstalledReturnsTheEntrypointUntilAFileChanges()
        {
            using (Site site = new Site())
            {
                site.Publish("game", "1.0.0", 1, "Symeria.exe", new byte[] { 1, 2, 3 }, "data.bin", new byte[] { 4 });
                UpdateEngine engine = site.GameEngine();
                VerifiedRelease release = engine.FetchRelease(CancellationToken.None);
                string installed = engine.Install(release, null, CancellationToken.None);
                Assert.Equal(installed, engine.VerifyInstalled(release, null, CancellationToken.None));
                Assert.Equal("Symeria.exe", Path.GetFileName(installed));
                // InstalledRelease reads back the release that Install recorded, with the same
                // digest.
                Assert.Equal(release.Digest, engine.InstalledRelease().Digest);

                // Changing data.bin rather than the entrypoint also fails verification, so the
                // other listed files are checked too.
                File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(installed), "data.bin"), new byte[] { 5 });
                Assert.Throws<UpdateFailure>(() => engine.VerifyInstalled(release, null, CancellationToken.None));
            }
        }

        [Theory]
        [InlineData("../outside.txt")]
        [InlineData("unlisted.txt")]
        public void ExtractVerifiedRefusesAnEntryOutsideTheFolderOrTheManifest(string entryName)
        {
            using (Site site = new Site())
            {
                // Each case writes a one-entry zip; ../outside.txt escapes content, and
                // unlisted.txt stays inside it but is not in the manifest.
                string archive = Path.Combine(site.Folder, "release.zip"), content = Path.Combine(site.Folder, "content");
                Directory.CreateDirectory(content);
                using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Create))
                using (Stream entry = zip.CreateEntry(entryName).Open()) entry.WriteByte(7);
                // The manifest lists only listed.txt, with the size and hash of the byte 7, so
                // only the entry's name differs.
                ReleaseManifest manifest = new ReleaseManifest { files = new[] { new ReleaseFile { path = "listed.txt", size = 1, sha256 = UpdateEngine.Sha256(new byte[] { 7 }) } } };
                Assert.Throws<UpdateFailure>(() => site.GameEngine().ExtractVerified(archive, content, manifest, null, CancellationToken.None));
                Assert.False(File.Exists(Path.Combine(site.Folder, "outside.txt")));
                // Neither the parent folder nor content may receive a file when the entry is
                // refused.
                Assert.Empty(Directory.GetFiles(content));
            }
        }
    }
}
