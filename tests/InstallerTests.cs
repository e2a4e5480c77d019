/*
 * Tests the installer assembly, taken through the quanolin alias for InstallerCore and
 * UpdateFailure. It checks InstallBootstrap with bytes and their expected hash, and runs the built
 * installer so that it verifies its embedded bootstrap.
 */
extern alias quanolin;
using System.Diagnostics;
using System.IO;
using Xunit;
using InstallerCore = quanolin::QuanoLin.InstallerCore;
using UpdateFailure = quanolin::TalraRix.UpdateFailure;

namespace Tests
{
    public class InstallerTests
    {
        [Fact]
        public void InstallBootstrapWritesTheBytesKeepsThePreviousOneAndRefusesAnotherHash()
        {
            using (Site site = new Site())
            {
                string root = Path.Combine(site.Folder, "Launcher");
                byte[] first = { 1, 2 }, second = { 3, 4, 5 };
                // The Launcher root does not exist yet, so InstallBootstrap creates it and returns
                // the path of TalraRix.exe inside it.
                string installed = InstallerCore.InstallBootstrap(root, first, TalraRix.UpdateEngine.Sha256(first));
                Assert.Equal(Path.Combine(root, "TalraRix.exe"), installed);
                InstallerCore.InstallBootstrap(root, second, TalraRix.UpdateEngine.Sha256(second));
                Assert.Equal(second, File.ReadAllBytes(installed));
                Assert.Equal(first, File.ReadAllBytes(installed + ".previous"));

                // The bytes don't match the given hash, so the call is refused and the installed
                // file keeps the second bytes.
                Assert.Throws<UpdateFailure>(() => InstallerCore.InstallBootstrap(root, first, TalraRix.UpdateEngine.Sha256(second)));
                Assert.Equal(second, File.ReadAllBytes(installed));
            }
        }

        [Fact]
        public void TheBuiltInstallerVerifiesItsEmbeddedBootstrap()
        {
            string installer = typeof(InstallerCore).Assembly.Location;
            // --verify-package runs the installer's self-check; passing means exit code 0 within
            // 60 seconds.
            using (Process process = Process.Start(new ProcessStartInfo(installer, "--verify-package") { UseShellExecute = false }))
            {
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
            }
        }
    }
}
