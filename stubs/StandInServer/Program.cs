/*
 * Stand-in for the update and compatibility server (the real one is not in this repository).
 *   publish <www> <product> <version> <sequence> <folder> [minimumLauncherVersion]
 *     zips the folder's files under <www>/releases/ and writes the envelope signed with the
 *     development key; the archive's address uses the port in STANDIN_PORT (default: the DEV port).
 *   serve <www> <port>
 *     serves the files under <www> and /v1/compatibility on 127.0.0.1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace StandIn
{
    public static class Server
    {
        public const int DevelopmentPort = 47810;
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public static int Main(string[] args)
        {
            if (args.Length >= 6 && args.Length <= 7 && args[0] == "publish")
            {
                string port = Environment.GetEnvironmentVariable("STANDIN_PORT");
                Console.WriteLine(Publish(args[1], args[2], args[3], long.Parse(args[4]), args[5], args.Length == 7 ? args[6] : "0.2.0", string.IsNullOrEmpty(port) ? DevelopmentPort : int.Parse(port)));
                return 0;
            }
            if (args.Length == 3 && args[0] == "serve")
            {
                using (HttpListener listener = Serve(args[1], int.Parse(args[2])))
                {
                    Console.WriteLine("Serving " + Path.GetFullPath(args[1]) + " on http://127.0.0.1:" + args[2] + "/");
                    System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
                }
                return 0;
            }
            Console.Error.WriteLine("usage: StandInServer.exe publish <www> <product> <version> <sequence> <folder> [minimumLauncherVersion]\n       StandInServer.exe serve <www> <port>");
            return 2;
        }

        private static string Sha256(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }

        /// <summary>Publishes the folder's files as a signed release and returns the envelope's path.</summary>
        public static string Publish(string www, string product, string version, long sequence, string folder, string minimumLauncherVersion, int port)
        {
            string prefix = product == "game" ? "" : product + "-";
            string releases = Path.Combine(www, "releases");
            Directory.CreateDirectory(releases);
            string archiveName = "symeria-" + prefix + version + "-" + sequence + "-win-x64.zip";
            string archivePath = Path.Combine(releases, archiveName);
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var files = new List<Dictionary<string, object>>();
            File.Delete(archivePath);
            using (ZipArchive zip = ZipFile.Open(archivePath, ZipArchiveMode.Create))
                foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    string relative = file.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
                    byte[] bytes = File.ReadAllBytes(file);
                    using (Stream entry = zip.CreateEntry(relative).Open()) entry.Write(bytes, 0, bytes.Length);
                    files.Add(new Dictionary<string, object> { { "path", relative }, { "size", bytes.LongLength }, { "sha256", Sha256(bytes) } });
                }
            byte[] archive = File.ReadAllBytes(archivePath);
            DateTime now = DateTime.UtcNow;
            var manifest = new Dictionary<string, object> {
                { "schema", 1 }, { "product", product },
                { "buildId", "symeria-" + prefix + "win-x64-" + version + "-" + sequence },
                { "channel", "preview" }, { "version", version }, { "sequence", sequence },
                { "createdAt", now.ToString("o", CultureInfo.InvariantCulture) }, { "expiresAt", now.AddDays(30).ToString("o", CultureInfo.InvariantCulture) },
                { "minimumLauncherVersion", minimumLauncherVersion }, { "platform", "win-x64" },
                { "entrypoint", product == "launcher" ? "TalraRixApp.exe" : product == "bootstrap" ? "TalraRix.exe" : "Symeria.exe" },
                { "archive", new Dictionary<string, object> { { "url", "http://127.0.0.1:" + port + "/releases/" + archiveName }, { "size", archive.LongLength }, { "sha256", Sha256(archive) } } },
                { "files", files } };
            byte[] payload = Encoding.UTF8.GetBytes(Json.Serialize(manifest));
            string envelopePath = Path.Combine(releases, prefix + "manifest.json");
            File.WriteAllText(envelopePath, Json.Serialize(new Dictionary<string, object> { { "schema", 1 }, { "payload", Convert.ToBase64String(payload) }, { "signature", Convert.ToBase64String(Sign(payload)) } }));
            return envelopePath;
        }

        private static byte[] Sign(byte[] payload)
        {
            using (Stream key = Assembly.GetExecutingAssembly().GetManifestResourceStream("development-key.xml"))
            using (StreamReader reader = new StreamReader(key))
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(reader.ReadToEnd());
                return rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256"));
            }
        }

        /// <summary>Starts serving <paramref name="www"/> on 127.0.0.1; dispose the listener to stop.</summary>
        public static HttpListener Serve(string www, int port)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            listener.BeginGetContext(Accept, new object[] { listener, Path.GetFullPath(www), port });
            return listener;
        }

        private static void Accept(IAsyncResult result)
        {
            object[] state = (object[])result.AsyncState;
            HttpListener listener = (HttpListener)state[0];
            HttpListenerContext context;
            try { context = listener.EndGetContext(result); listener.BeginGetContext(Accept, state); }
            catch (Exception) { return; }
            using (HttpListenerResponse response = context.Response)
            {
                try { Answer(context.Request, response, (string)state[1], (int)state[2]); }
                catch (Exception) { response.StatusCode = 500; }
            }
        }

        private static void Answer(HttpListenerRequest request, HttpListenerResponse response, string www, int port)
        {
            byte[] body = null;
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            if (request.HttpMethod != "GET") response.StatusCode = 405;
            else if (path == "/v1/compatibility")
            {
                // The required build is the game release published in www.
                var envelope = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(www, "releases", "manifest.json")));
                var game = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Convert.FromBase64String((string)envelope["payload"])));
                bool compatible = request.Headers["X-Symeria-Client-Version"] == (string)game["version"] && request.Headers["X-Symeria-Client-Build"] == (string)game["buildId"];
                body = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object> {
                    { "requiredVersion", game["version"] }, { "requiredBuildId", game["buildId"] }, { "compatible", compatible }, { "updateUrl", "http://127.0.0.1:" + port + "/" } }));
                response.ContentType = "application/json";
            }
            else
            {
                string file = Path.GetFullPath(Path.Combine(www, path.TrimStart('/')));
                if (file.StartsWith(www + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(file)) body = File.ReadAllBytes(file);
                else response.StatusCode = 404;
            }
            if (body == null) return;
            response.ContentLength64 = body.LongLength;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
