/*
 * Checks ReleaseSync.SynchronizeGame with two servers. The engine's feed publishes game 1.0.0, and
 * the URL in the second argument names the server whose answer must agree. A sync against the same
 * server installs, while one against a server holding 2.0.0 fails and leaves nothing active.
 */
using System.IO;
using System.Threading;
using TalraRix;
using Xunit;

namespace Tests
{
    public class ReleaseSyncTests
    {
        [Fact]
        public void SynchronizeGameInstallsOnlyTheBuildTheServerConfirms()
        {
            using (Site site = new Site())
            using (Site other = new Site())
            {
                site.Publish("game", "1.0.0", 1, "Symeria.exe", new byte[] { 1, 2, 3 });
                other.Publish("game", "2.0.0", 5, "Symeria.exe", new byte[] { 9 });
                UpdateEngine engine = site.GameEngine();

                // The confirming URL is the engine's own feed, so the fetched 1.0.0 build is
                // installed with the published bytes.
                SyncedGame synced = ReleaseSync.SynchronizeGame(engine, site.Url("manifest.json"), true, false, null, CancellationToken.None);
                Assert.Equal("1.0.0", synced.Release.Manifest.version);
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(synced.Executable));
                // A repair installs again even when the install verifies.
                Assert.Equal(synced.Executable, ReleaseSync.EnsureInstalled(engine, synced.Release, false, null, CancellationToken.None));
                // The forced reinstall returns a different executable path than the verified
                // install.
                Assert.NotEqual(synced.Executable, ReleaseSync.EnsureInstalled(engine, synced.Release, true, null, CancellationToken.None));

                // The server behind the feed requires another build on both attempts.
                UpdateEngine fresh = site.GameEngine("fresh");
                Assert.Throws<UpdateFailure>(() => ReleaseSync.SynchronizeGame(fresh, other.Url("manifest.json"), true, false, null, CancellationToken.None));
                // The refused sync left the fresh folder with no active release.
                Assert.Null(fresh.ReadActive());

                // With false, Compatibility throws UpdateFailure for this release even against the
                // server that published it.
                Assert.Throws<UpdateFailure>(() => ReleaseSync.Compatibility(site.Url("manifest.json"), synced.Release, false, CancellationToken.None));
            }
        }
    }
}
