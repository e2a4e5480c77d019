/*
 * Runs the bootstrap's update path against a server that Site starts on
 * StandIn.Server.DevelopmentPort. Each test publishes a bootstrap release, then fetches it through
 * InstallPaths.BootstrapEngine, installs it and checks it with BootstrapUpgrade. The first test
 * also installs, checks and starts the launcher release. The other two show that only the
 * installed SymeriaBootstrapUpdater.exe replaces the bootstrap, whether it is called in process or
 * started as a separate process with --wait-parent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using TalraRix;
using Xunit;

namespace Tests
{
    /// <summary>The bootstrap's own settings (DEV edition), against the stand-in server on the DEV port.</summary>
    public class BootstrapTests
    {
        /// <summary>
        /// Resolves a file next to the test assembly; Site.Publish copies TalraRix.exe and
        /// TalraRixApp.exe from there, so each must be present beside it.
        /// </summary>
        private static string Output(string file) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file); }

        private static Site PublishBootstrap()
        {
            // A fixed port rather than a free one, because InstallPaths.BootstrapEngine takes no
            // URL and must find the server where its built-in settings point.
            Site site = new Site(StandIn.Server.DevelopmentPort);
            string bootstrap = Output("TalraRix.exe");
            // One executable is published under both names, so the installed package carries the
            // helper that the later tests run.
            site.Publish("bootstrap", "0.2.1", 1, "TalraRix.exe", bootstrap, "SymeriaBootstrapUpdater.exe", bootstrap);
            return site;
        }

        [Fact]
        public void TheBootstrapFindsItselfOutdatedThenInstallsAndStartsTheVerifiedLauncher()
        {
            using (Site site = PublishBootstrap())
            {
                site.Publish("launcher", "0.2.1", 1, "TalraRixApp.exe", Output("TalraRixApp.exe"));
                VerifiedRelease bootstrap = InstallPaths.BootstrapEngine().FetchRelease(CancellationToken.None);
                Assert.Equal("bootstrap", bootstrap.Manifest.product);
                // IsCurrent is false because the file at InstallPaths.Bootstrap does not yet match
                // this release.
                Assert.False(BootstrapUpgrade.IsCurrent(bootstrap));

                // The launcher engine installs into an App folder under LauncherRoot, with channel
                // preview, version 0.2.1, the DEV flag and product launcher.
                UpdateEngine engine = new UpdateEngine(Path.Combine(InstallPaths.LauncherRoot, "App"), BuildConfig.LauncherManifestUrl, BuildConfig.PublicKeyXml, "preview", "0.2.1", BuildConfig.Development, "launcher");
                VerifiedRelease launcher = engine.FetchRelease(CancellationToken.None);
                // false means no forced reinstall; ReleaseSyncTests shows that true installs
                // again.
                string executable = ReleaseSync.EnsureInstalled(engine, launcher, false, null, CancellationToken.None);
                Assert.True(ReleaseSync.IsRunningLauncherCurrent(engine, launcher, executable, CancellationToken.None));
                // The test only needs a started process, and then ends it so that no window stays
                // open.
                using (Process process = ReleaseSync.StartVerified(engine, launcher, executable, CancellationToken.None))
                {
                    Assert.NotNull(process);
                    // Kill throws InvalidOperationException once the process has already exited,
                    // and that case is ignored.
                    try { process.Kill(); } catch (InvalidOperationException) { }
                }
            }
        }

        [Fact]
        public void OnlyTheInstalledHelperReplacesTheBootstrapAndKeepsThePreviousOne()
        {
            using (Site site = PublishBootstrap())
            {
                UpdateEngine engine = InstallPaths.BootstrapEngine();
                VerifiedRelease release = engine.FetchRelease(CancellationToken.None);
                string installed = ReleaseSync.EnsureInstalled(engine, release, false, null, CancellationToken.None);
                Directory.CreateDirectory(InstallPaths.LauncherRoot);
                // A one-byte placeholder gives the replacement an older bootstrap to overwrite and
                // to keep as .previous.
                File.WriteAllBytes(InstallPaths.Bootstrap, new byte[] { 0 });

                // Called with the installed TalraRix.exe path, the replacement is refused with
                // UpdateFailure and the bootstrap stays outdated.
                Assert.Throws<UpdateFailure>(() => BootstrapUpgrade.ReplaceFromOwnVerifiedPackage(installed));
                Assert.False(BootstrapUpgrade.IsCurrent(release));

                string helper = Path.Combine(Path.GetDirectoryName(installed), "SymeriaBootstrapUpdater.exe");
                // Called with the helper's path, the replacement succeeds and returns the
                // bootstrap path it wrote.
                Assert.Equal(InstallPaths.Bootstrap, BootstrapUpgrade.ReplaceFromOwnVerifiedPackage(helper));
                Assert.True(BootstrapUpgrade.IsCurrent(release));
                Assert.Equal(new byte[] { 0 }, File.ReadAllBytes(InstallPaths.Bootstrap + ".previous"));
            }
        }

        [Fact]
        public void TheHelperStartedWithWaitParentReplacesTheBootstrap()
        {
            using (Site site = PublishBootstrap())
            {
                UpdateEngine engine = InstallPaths.BootstrapEngine();
                VerifiedRelease release = engine.FetchRelease(CancellationToken.None);
                string installed = ReleaseSync.EnsureInstalled(engine, release, false, null, CancellationToken.None);
                int parent;
                // The id of a process that has already exited, so --wait-parent finds no live
                // parent to wait for.
                using (Process gone = Process.Start("true")) { gone.WaitForExit(); parent = gone.Id; }
                using (Process helper = Process.Start(new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(installed), "SymeriaBootstrapUpdater.exe"), "--wait-parent " + parent + " 0") { UseShellExecute = false }))
                {
                    // After the replacement the helper's window stays open, so only the replacement is awaited.
                    Stopwatch clock = Stopwatch.StartNew();
                    while (!BootstrapUpgrade.IsCurrent(release) && !helper.HasExited && clock.Elapsed < TimeSpan.FromSeconds(60)) Thread.Sleep(200);
                    // Ends the helper whether the loop stopped on success, on the helper's exit or
                    // at the 60-second limit.
                    try { helper.Kill(); } catch (InvalidOperationException) { }
                }
                // Fails if time ran out or if the helper exited without replacing the bootstrap.
                Assert.True(BootstrapUpgrade.IsCurrent(release));
            }
        }
    }
}
