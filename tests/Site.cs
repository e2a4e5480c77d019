/*
 * Gives each test its own temporary folder, points XDG_DATA_HOME into it and serves its www
 * subfolder with StandIn.Server on a loopback port. Publish copies or writes files into a new
 * content folder and hands that folder to StandIn.Server.Publish. Dispose closes the listener and
 * deletes the folder. XDG_DATA_HOME is shared by the whole process, so the assembly attribute
 * turns off parallel test runs.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TalraRix;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A temporary folder that is also LocalApplicationData, and the stand-in server on a port of
    /// this machine serving its www folder.
    /// </summary>
    public sealed class Site : IDisposable
    {
        /// <summary>
        /// An eight-character random suffix keeps the folders of different Sites apart.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "talrarix-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public readonly int Port;
        private readonly HttpListener listener;

        public Site(int port = 0)
        {
            // Port 0 lets the system choose a free port, which is read back and released before
            // the server binds it.
            if (port == 0) { TcpListener probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
            Port = port;
            Directory.CreateDirectory(Www);
            // On Mono, LocalApplicationData follows XDG_DATA_HOME, so install paths land inside
            // this folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "data"));
            listener = StandIn.Server.Serve(Www, Port);
        }

        public string Www { get { return Path.Combine(Folder, "www"); } }
        public string Url(string manifest) { return "http://127.0.0.1:" + Port + "/releases/" + manifest; }

        /// <summary>Publishes the given files (name, then bytes or a file to copy) as a release.</summary>
        public string Publish(string product, string version, long sequence, params object[] files)
        {
            string content = Path.Combine(Folder, "content-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(content);
            // The arguments alternate between a name and its content, so i steps by two; string
            // content is a file to copy, and any other content must be byte[].
            for (int i = 0; i < files.Length; i += 2)
            {
                string target = Path.Combine(content, (string)files[i]);
                if (files[i + 1] is string) File.Copy((string)files[i + 1], target); else File.WriteAllBytes(target, (byte[])files[i + 1]);
            }
            // Returns the path that StandIn.Server.Publish gives back; UpdateEngineTests edits
            // that file as the signed envelope.
            return StandIn.Server.Publish(Www, product, version, sequence, content, "0.2.0", Port);
        }

        public UpdateEngine GameEngine(string folder = "game")
        {
            return new UpdateEngine(Path.Combine(Folder, folder), Url("manifest.json"), BuildConfig.PublicKeyXml, "preview", "0.2.1", true);
        }

        public void Dispose()
        {
            listener.Close();
            // A delete that throws IOException is ignored and leaves the folder behind.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
