/*
 * Keeps a game launcher and its bootstrap current, then starts only an executable whose install
 * has just been verified. The window's Prepare first fetches the bootstrap release and compares
 * the bootstrap file's size and SHA-256 with its manifest. If they differ, it installs the
 * bootstrap package and starts a helper with this process's id and start time, and the helper
 * waits for this process to exit. Otherwise it installs or verifies the launcher package, verifies
 * it again and starts it. ReleaseSync also offers a compatibility check against the server, made
 * before and after an install. Named mutexes keep a second updater or an open launcher from
 * running alongside.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace TalraRix
{
    /// <summary>
    /// Field names are lowercase because JavaScriptSerializer matches JSON keys to them by name.
    /// </summary>
    public sealed class CompatibilityReply { public string requiredVersion; public string requiredBuildId; public bool compatible; public string updateUrl; }
    /// <summary>
    /// Pairs a release with the path returned by verifying its install.
    /// </summary>
    public sealed class SyncedGame { public VerifiedRelease Release; public string Executable; }

    public static class ReleaseSync
    {
        /// <summary>
        /// Asks the server whether this release's version and build are accepted. It throws
        /// UpdateFailure on any reply it cannot fully check, so callers only ever see a reply that
        /// passed every rule below.
        /// </summary>
        public static CompatibilityReply Compatibility(string manifestUrl, VerifiedRelease game, bool development, CancellationToken token)
        {
            Uri manifest = new Uri(manifestUrl);
            // The path is absolute, so it replaces the manifest's path and keeps only its scheme,
            // host and port.
            Uri endpoint = new Uri(manifest, "/v1/compatibility");
            // Plain HTTP is accepted only in development and only for 127.0.0.1.
            if (manifest.Scheme != "https" && !(development && manifest.Scheme == "http" && manifest.Host == "127.0.0.1"))
                throw new UpdateFailure("HTTPS est requis.");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint); request.Method = "GET";
            // Redirects are refused, so the reply always comes from the manifest's own host.
            // Decompression is off so that the size limits count the bytes actually received.
            request.AllowAutoRedirect = false; request.AutomaticDecompression = DecompressionMethods.None; request.Timeout = 15000; request.ReadWriteTimeout = 15000;
            // The release's version and build ID are sent as request headers.
            request.Credentials = null; request.UseDefaultCredentials = false; request.Headers["X-Symeria-Client-Version"] = game.Manifest.version; request.Headers["X-Symeria-Client-Build"] = game.Manifest.buildId;
            if (development) request.Proxy = null;
            // Cancelling aborts the request, which makes GetResponse or Read fail instead of
            // waiting out the 15-second timeouts.
            using (CancellationTokenRegistration registration = token.Register(request.Abort))
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // ContentLength is -1 when the server sends no length. That passes this check, so
                // the read loop below enforces the 8192-byte cap as well.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 8192 || !string.IsNullOrEmpty(response.ContentEncoding) && response.ContentEncoding != "identity")
                    throw new UpdateFailure("Réponse de compatibilité refusée.");
                using (MemoryStream ms = new MemoryStream()) using (Stream s = response.GetResponseStream())
                {
                    // Reads in 2048-byte chunks. Four full chunks reach exactly 8192 bytes and are
                    // allowed; any further byte would exceed the cap and throws.
                    byte[] b = new byte[2048]; int n; while ((n = s.Read(b, 0, b.Length)) > 0) { token.ThrowIfCancellationRequested(); if (ms.Length + n > 8192) throw new UpdateFailure("Réponse de compatibilité trop grande."); ms.Write(b, 0, n); }
                    // The strict UTF8Encoding throws on invalid bytes, and that error, like any
                    // JSON error, is turned into UpdateFailure.
                    CompatibilityReply reply; try { reply = (CompatibilityReply)new JavaScriptSerializer { MaxJsonLength = 8192, RecursionLimit = 8 }.Deserialize(new UTF8Encoding(false, true).GetString(ms.ToArray()), typeof(CompatibilityReply)); } catch { throw new UpdateFailure("Réponse de compatibilité illisible."); }
                    // This is the manifest's scheme, host and port followed by a single slash, and
                    // the reply must name exactly that.
                    string expectedUpdateUrl = new Uri(manifest, "/").AbsoluteUri;
                    if (reply == null || string.IsNullOrEmpty(reply.requiredVersion) || string.IsNullOrEmpty(reply.requiredBuildId) || reply.updateUrl != expectedUpdateUrl)
                        throw new UpdateFailure("Le serveur ne confirme pas cette version.");
                    // A "compatible" answer must name this exact version and build, not just any
                    // version.
                    if (reply.compatible && (reply.requiredVersion != game.Manifest.version || reply.requiredBuildId != game.Manifest.buildId)) throw new UpdateFailure("La réponse de compatibilité est incohérente.");
                    return reply;
                }
            }
        }

        /// <summary>
        /// Returns the path of the verified executable. Without repair, an existing install is
        /// verified first. A failed verification throws UpdateFailure, which is swallowed so that
        /// the code falls through to a fresh install. With repair, it always reinstalls.
        /// </summary>
        public static string EnsureInstalled(UpdateEngine engine, VerifiedRelease release, bool repair, Action<UpdateProgress> progress, CancellationToken token)
        {
            if (!repair) try { if (engine.IsInstalled(release)) return engine.VerifyInstalled(release, progress, token); } catch (UpdateFailure) { }
            engine.Install(release, progress, token); return engine.VerifyInstalled(release, progress, token);
        }

        /// <summary>
        /// Makes at most two attempts. Each one fetches the release again, because the server may
        /// require a different build than the one just fetched.
        /// </summary>
        public static SyncedGame SynchronizeGame(UpdateEngine engine, string feed, bool development, bool repair, Action<UpdateProgress> progress, CancellationToken token)
        {
            for (int attempt = 0; attempt < 2; attempt++)
            {
                VerifiedRelease release = engine.FetchRelease(token);
                CompatibilityReply before = Compatibility(feed, release, development, token);
                // An incompatible reply uses up this attempt and refetches, rather than installing
                // a build the server rejects.
                if (!before.compatible) continue;
                string location = EnsureInstalled(engine, release, repair, progress, token);
                // The check is repeated after installing, because the required build can change
                // while the install runs.
                CompatibilityReply after = Compatibility(feed, release, development, token);
                if (after.compatible) return new SyncedGame { Release = release, Executable = location };
            }
            // Reached when neither attempt got compatible answers both before and after
            // installing, so no executable is returned.
            throw new UpdateFailure("Le serveur prépare une autre version. Réessaie dans un instant ; une ancienne version ne sera pas lancée.");
        }

        public static bool IsRunningLauncherCurrent(UpdateEngine engine, VerifiedRelease live, string runningExecutable, CancellationToken token)
        {
            // Compares canonical paths without regard to case, and any verification failure counts
            // as "not current".
            try { return string.Equals(UpdateEngine.CanonicalExistingPath(engine.VerifyInstalled(live, null, token)), UpdateEngine.CanonicalExistingPath(runningExecutable), StringComparison.OrdinalIgnoreCase); }
            catch (UpdateFailure) { return false; }
        }

        /// <summary>
        /// Checks the envelope and the installed files again just before launching. It starts the
        /// program only if verification still returns the same path the caller already has.
        /// </summary>
        public static Process StartVerified(UpdateEngine engine, VerifiedRelease release, string expectedExecutable, CancellationToken token)
        {
            release = engine.VerifyEnvelope(release.Envelope, true);
            string location = engine.VerifyInstalled(release, null, token);
            if (!string.Equals(location, expectedExecutable, StringComparison.OrdinalIgnoreCase)) throw new UpdateFailure("Le chemin vérifié a changé.");
            // UseShellExecute is false, so the verified file path is executed directly.
            return Process.Start(new ProcessStartInfo(location) { WorkingDirectory=Path.GetDirectoryName(location), UseShellExecute=false, CreateNoWindow=true });
        }
    }

    public static class InstallPaths
    {
        /// <summary>
        /// A development build uses a separate folder, so its files never mix with a normal
        /// install.
        /// </summary>
        public static string ProductRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), BuildConfig.Development ? "Symeria-Development" : "Symeria"); } }
        public static string LauncherRoot { get { return Path.Combine(ProductRoot, "Launcher"); } }
        public static string Bootstrap { get { return Path.Combine(LauncherRoot, "TalraRix.exe"); } }
        /// <summary>
        /// Builds the engine for the bootstrap's own package, kept under LauncherRoot in a
        /// Bootstrap folder, with the manifest address and key from BuildConfig.
        /// </summary>
        public static UpdateEngine BootstrapEngine()
        {
            return new UpdateEngine(Path.Combine(LauncherRoot, "Bootstrap"), BuildConfig.BootstrapManifestUrl,
                BuildConfig.PublicKeyXml,
                "preview", "0.2.0", BuildConfig.Development, "bootstrap");
        }

        public static string ParentArguments()
        {
            // Pairs the process id with the start time in UTC ticks, so that WaitParent can detect
            // a different process that has been given the same id.
            using (var p = Process.GetCurrentProcess()) return "--wait-parent " + p.Id + " " + p.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
        }
    }

    public static class BootstrapUpgrade
    {
        /// <summary>
        /// Single throws if the manifest lists the file zero times or more than once. The hash is
        /// compared as a string, so its format must match the manifest's sha256 exactly.
        /// </summary>
        public static bool IsCurrent(VerifiedRelease release)
        {
            UpdateEngine.AssertSingleLinkFile(InstallPaths.Bootstrap);
            ReleaseFile required = release.Manifest.files.Single(f => f.path == "TalraRix.exe");
            return File.Exists(InstallPaths.Bootstrap) && new FileInfo(InstallPaths.Bootstrap).Length == required.size && UpdateEngine.FileHash(InstallPaths.Bootstrap) == required.sha256;
        }

        /// <summary>
        /// Installs the bootstrap package and verifies it again. It then starts the package's
        /// helper only if the helper's SHA-256 matches the manifest.
        /// </summary>
        public static void StartReplacement(UpdateEngine engine, VerifiedRelease live, Action<UpdateProgress> progress, CancellationToken token)
        {
            string installed = ReleaseSync.EnsureInstalled(engine, live, false, progress, token);
            live = engine.VerifyEnvelope(live.Envelope, true); engine.VerifyInstalled(live, null, token);
            string helper = Path.Combine(Path.GetDirectoryName(installed), "SymeriaBootstrapUpdater.exe");
            UpdateEngine.AssertSingleLinkFile(helper);
            ReleaseFile requiredHelper = live.Manifest.files.Single(f => f.path == "SymeriaBootstrapUpdater.exe");
            if (UpdateEngine.FileHash(helper) != requiredHelper.sha256) throw new UpdateFailure("Le programme de remplacement a changé.");
            token.ThrowIfCancellationRequested();
            // The empty using block only releases the handle: this process does not wait for the
            // helper, because the helper waits for it to exit.
            using (Process helperProcess = Process.Start(new ProcessStartInfo(helper, InstallPaths.ParentArguments()) { UseShellExecute=false, WorkingDirectory=Path.GetDirectoryName(helper), CreateNoWindow=true })) { }
        }

        /// <summary>
        /// Expects exactly "--wait-parent", the id and the start ticks. It returns at once when the
        /// process is gone or the id now belongs to another process.
        /// </summary>
        public static void WaitParent(string[] args)
        {
            int id; long start;
            if (args.Length != 3 || args[0] != "--wait-parent" || !int.TryParse(args[1], out id) || id <= 0 || !long.TryParse(args[2], out start)) throw new UpdateFailure("Argument de reprise invalide.");
            try { using (Process p = Process.GetProcessById(id))
            {
                if (p.StartTime.ToUniversalTime().Ticks != start) return;
                string path = UpdateEngine.CanonicalExistingPath(p.MainModule.FileName);
                bool old = File.Exists(InstallPaths.Bootstrap) && path.Equals(UpdateEngine.CanonicalExistingPath(InstallPaths.Bootstrap), StringComparison.OrdinalIgnoreCase);
                // Besides the bootstrap, a parent running TalraRixApp.exe from anywhere under
                // App\versions is also accepted.
                if (!old) { string versions = Path.Combine(InstallPaths.LauncherRoot, "App", "versions"); old = Directory.Exists(versions) && path.StartsWith(UpdateEngine.CanonicalExistingPath(versions) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && Path.GetFileName(path) == "TalraRixApp.exe"; }
                if (!old) throw new UpdateFailure("Processus de reprise refusé.");
                // Waits at most 30 seconds for the old process to exit.
                if (!p.WaitForExit(30000)) throw new UpdateFailure("L’ancien launcher n’a pas encore quitté.");
            } } catch (ArgumentException) { }
        }

        /// <summary>
        /// Copies the bootstrap out of the installed, verified bootstrap package onto the bootstrap
        /// path and returns that path. Before copying it requires three things: the caller runs as
        /// that package's helper, the installed package is verified, and its digest equals the
        /// release now published.
        /// </summary>
        public static string ReplaceFromOwnVerifiedPackage(string ownExecutable)
        {
            UpdateEngine bootstrap = InstallPaths.BootstrapEngine();
            VerifiedRelease own = bootstrap.InstalledRelease();
            if (own == null) throw new UpdateFailure("Paquet de remplacement absent.");
            own = bootstrap.VerifyEnvelope(own.Envelope, true); string located = bootstrap.VerifyInstalled(own, null, CancellationToken.None);
            string expected = Path.Combine(Path.GetDirectoryName(located), "SymeriaBootstrapUpdater.exe");
            if (!UpdateEngine.CanonicalExistingPath(ownExecutable).Equals(UpdateEngine.CanonicalExistingPath(expected), StringComparison.OrdinalIgnoreCase)) throw new UpdateFailure("Emplacement du programme de remplacement refusé.");
            VerifiedRelease live = bootstrap.FetchRelease(CancellationToken.None);
            // If a newer bootstrap was published since install, the installed copy is no longer
            // the current one, so replacing stops.
            if (live.Digest != own.Digest) throw new UpdateFailure("Une autre mise à jour est maintenant publiée. Rouvre le launcher.");
            UpdateEngine.AssertSingleLinkFile(InstallPaths.Bootstrap); UpdateEngine.AssertSingleLinkFile(InstallPaths.Bootstrap + ".previous");
            if (!IsCurrent(own))
            {
                // The "N" format gives 32 hex digits with no hyphens. Together with
                // FileMode.CreateNew, a leftover or existing file is never overwritten.
                string staged = Path.Combine(InstallPaths.LauncherRoot, "bootstrap-new-" + Guid.NewGuid().ToString("N") + ".exe");
                try {
                    // Flush(true) pushes the bytes to disk before the hash check and the swap.
                    using (FileStream input = File.OpenRead(located), output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { input.CopyTo(output); output.Flush(true); }
                    if (UpdateEngine.FileHash(staged) != own.Manifest.files.Single(f => f.path == "TalraRix.exe").sha256) throw new UpdateFailure("Copie du bootstrap invalide.");
                    // File.Replace keeps the old bootstrap as ".previous". File.Move is used only
                    // when no bootstrap exists yet.
                    if (File.Exists(InstallPaths.Bootstrap)) File.Replace(staged, InstallPaths.Bootstrap, InstallPaths.Bootstrap + ".previous"); else File.Move(staged, InstallPaths.Bootstrap);
                }
                finally {
                    // After a successful Replace or Move the staged file no longer exists. This
                    // only removes a copy that failed or was left behind.
                    if (File.Exists(staged)) { UpdateEngine.AssertSingleLinkFile(staged); File.Delete(staged); }
                }
            }
            // The file is checked against the manifest once more after the swap, so the caller is
            // only handed a matching file.
            if (!IsCurrent(own)) throw new UpdateFailure("Le nouveau bootstrap ne correspond pas au paquet signé.");
            return InstallPaths.Bootstrap;
        }
    }

    internal static class BootstrapProgram
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            try {
                // Any argument means this run was started as the replacement helper, so it first
                // waits for the old process to exit.
                if (args.Length > 0) BootstrapUpgrade.WaitParent(args);
                // Holding this mutex makes the updater single-instance within the user's session
                // for its whole run.
                bool own; using (var claim = new Mutex(true, "Local\\SymeriaBootstrap-preview", out own)) { if (!own) { MessageBox.Show("La mise à jour du launcher est déjà en cours.", "Astréon"); return; }
                    Mutex launcher; if (Mutex.TryOpenExisting("Local\\TalraRix-preview", out launcher)) using (launcher) {
                        // An abandoned launcher mutex means its owner exited without releasing it.
                        // WaitOne has still acquired it, so it counts as free.
                        bool free; try { free = launcher.WaitOne(0); } catch (AbandonedMutexException) { free = true; }
                        // The mutex is only probed, so it is released at once and the launcher can
                        // take it later.
                        if (!free) { MessageBox.Show("Le launcher Astréon est déjà ouvert.", "Astréon"); return; } launcher.ReleaseMutex(); }
                    if (args.Length > 0) BootstrapUpgrade.ReplaceFromOwnVerifiedPackage(Application.ExecutablePath);
                    Application.Run(new BootstrapWindow()); }
            } catch (Exception ex) { MessageBox.Show(ex is UpdateFailure ? ex.Message : "La vérification du launcher a échoué. Réessaie avec une connexion active.", "Astréon", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }

    internal sealed class BootstrapWindow : Form
    {
        private readonly Label status = new Label(); private readonly ProgressBar progress = new ProgressBar(); private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        /// <summary>
        /// While busy is true, closing is refused and only requests cancellation. Completed tells
        /// the Shown handler to close the window itself.
        /// </summary>
        private bool busy = true; private bool completed;

        /// <summary>
        /// Runs on a worker thread. If the bootstrap needs replacing, it starts the helper and
        /// returns without launching the game launcher.
        /// </summary>
        private async System.Threading.Tasks.Task Prepare()
        {
            string directory = Path.Combine(InstallPaths.LauncherRoot, "App");
            UpdateEngine engine = new UpdateEngine(directory, BuildConfig.LauncherManifestUrl,
                BuildConfig.PublicKeyXml,
                "preview", "0.2.1", BuildConfig.Development, "launcher");
            await System.Threading.Tasks.Task.Run(delegate
            {
                UpdateEngine bootstrap = InstallPaths.BootstrapEngine();
                VerifiedRelease bootstrapRelease = bootstrap.FetchRelease(cancellation.Token);
                if (!BootstrapUpgrade.IsCurrent(bootstrapRelease))
                {
                    BootstrapUpgrade.StartReplacement(bootstrap, bootstrapRelease, Progress, cancellation.Token);
                    return;
                }
                VerifiedRelease release = engine.FetchRelease(cancellation.Token);
                string executable = ReleaseSync.EnsureInstalled(engine, release, false, Progress, cancellation.Token);
                // This is the last point where cancelling still prevents the launcher from being
                // started.
                cancellation.Token.ThrowIfCancellationRequested();
                using (Process process = ReleaseSync.StartVerified(engine, release, executable, cancellation.Token))
                    if (!process.WaitForInputIdle(15000)) throw new UpdateFailure("Le launcher met trop de temps à démarrer.");
            });
        }

        public BootstrapWindow()
        {
            Text = "Astréon · Mise à jour du launcher"; ClientSize = new Size(530,230); FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; StartPosition=FormStartPosition.CenterScreen; BackColor=Color.FromArgb(16,23,36); ForeColor=Color.FromArgb(239,234,222);
            // Failing to read the icon is ignored, and the default icon stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            Controls.Add(new Label{ Text="ASTRÉON", Font=new Font("Georgia",30), AutoSize=true, Location=new Point(30,25)});
            status.SetBounds(34,100,465,75); status.Font=new Font("Segoe UI",10); status.Text="Vérification sécurisée du launcher…"; progress.SetBounds(34,190,462,5); Controls.Add(status); Controls.Add(progress);
            // The first close only cancels. The Shown handler's finally block closes the window
            // once Prepare has ended.
            FormClosing += delegate(object s,FormClosingEventArgs e){ if (busy) { cancellation.Cancel(); status.Text="Annulation en cours…"; e.Cancel=true; } }; FormClosed += delegate(object s,FormClosedEventArgs e){ cancellation.Dispose(); };
            Shown += async delegate(object s,EventArgs e){
                try { await Prepare(); completed=true; }
                catch (Exception ex) { status.Text=cancellation.IsCancellationRequested?"Mise à jour annulée. La version complète précédente est conservée.":(ex is UpdateFailure?ex.Message:"Le serveur ou les fichiers ne sont pas disponibles. Ferme cette fenêtre puis réessaie."); }
                finally { busy=false; if (completed || cancellation.IsCancellationRequested) Close(); } };
        }

        /// <summary>
        /// Called from the worker thread, so the UI update is posted to the UI thread. Percent must
        /// stay within the ProgressBar's default 0–100 range.
        /// </summary>
        private void Progress(UpdateProgress value)
        {
            if (this.IsDisposed) return;
            this.BeginInvoke(new Action(delegate { status.Text=value.Message; progress.Value=value.Percent; }));
        }
    }
}
