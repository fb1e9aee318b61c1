/*
 * Runs the program end to end for the tests. Each Service gets a fresh HOME under the system temp
 * folder and starts the repository's start.sh through bash, with HOME, TMPDIR and the stub log
 * path overridden. The constructor then polls /ping until the server answers. Tests drive the
 * program through Http, Run for the command line, or Shell for helper scripts, and they read calls
 * logged by the stub programs back with StubCalled. One instance is shared by the service
 * collection, and test parallelization is disabled for the assembly. Dispose kills the processes
 * and deletes the HOME.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaveNia.MathConverter.Tests
{
    /// <summary>
    /// The program started the way a user starts it (start.sh, with the stand-ins of stubs/), in a
    /// HOME and temp folder of its own; serving on 127.0.0.1:43888 unless made with serve false.
    /// </summary>
    public sealed class Service : IDisposable
    {
        /// <summary>
        /// Static, so it is resolved once per test run from the test binaries' folder.
        /// </summary>
        public static readonly string Repo = FindRepo(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// Unique per instance, which keeps test runs apart and lets Dispose pkill by matching this
        /// path in command lines.
        /// </summary>
        public readonly string Home = Path.Combine(Path.GetTempPath(), "mercy_test_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Null for instances made by CommandLine; Dispose checks this before killing.
        /// </summary>
        private readonly Process _server;

        public Service() : this(true) { }

        /// <summary>A HOME of its own for the command line, with no service started.</summary>
        public static Service CommandLine() { return new Service(false); }

        /// <summary>
        /// Temp must exist before any process starts, because it is handed over as TMPDIR. The ping
        /// loop tries 150 times, 200 ms apart, which is about 30 seconds. It swallows only
        /// WebException; Http turns error statuses with a body into text, so the exceptions left
        /// are failures without a response, such as a refused connection.
        /// </summary>
        private Service(bool serve)
        {
            Directory.CreateDirectory(Temp);
            if (!serve) return;
            _server = Start();
            for (int k = 0; k < 150; k++)
            {
                try { if (Get("/ping").Contains("\"ok\"")) return; } catch (WebException) { }
                Thread.Sleep(200);
            }
            throw new Exception("the service did not start");
        }

        /// <summary>
        /// All three paths lie under Home, so deleting Home in Dispose removes whatever the program
        /// wrote there.
        /// </summary>
        public string Temp { get { return Path.Combine(Home, "tmp"); } }
        public string StubLog { get { return Path.Combine(Home, "stubs.log"); } }
        public string Downloads { get { return Path.Combine(Home, "Downloads"); } }

        /// <summary>
        /// BaseDirectory ends with a slash, and GetDirectoryName on a path ending in '/' returns
        /// that same directory, so the slash is trimmed before each step up. If no ancestor holds
        /// start.sh, GetDirectoryName eventually returns null and Path.Combine throws.
        /// </summary>
        private static string FindRepo(string dir)
        {
            while (!File.Exists(Path.Combine(dir, "start.sh"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        /// <summary>
        /// Each argument is wrapped in double quotes, so a path with spaces reaches start.sh as one
        /// argument. UseShellExecute must be false for both the redirection and the
        /// EnvironmentVariables overrides.
        /// </summary>
        private Process Start(params string[] args)
        {
            var psi = new ProcessStartInfo("bash", string.Join(" ", new[] { Path.Combine(Repo, "start.sh") }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // HOME isolates per-user state such as the registry folder ServiceTests reads. TMPDIR
            // puts the program's log into Temp, and MERCY_STUB_LOG names the file where the stub
            // calls are logged.
            psi.EnvironmentVariables["HOME"] = Home;
            psi.EnvironmentVariables["TMPDIR"] = Temp;
            psi.EnvironmentVariables["MERCY_STUB_LOG"] = StubLog;
            return Process.Start(psi);
        }

        /// <summary>Runs the program's command line and waits for it to end.</summary>
        public void Run(params string[] args)
        {
            // Standard output is drained before waiting, so a full pipe cannot stall the child.
            // The two-minute limit fails the test instead of hanging it.
            using (var p = Start(args))
            {
                p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(120000), "command line did not end");
            }
        }

        /// <summary>Runs a shell command with this HOME and returns what it printed.</summary>
        public string Shell(string command)
        {
            // The double quotes keep the whole command as the single argument to -c, with embedded
            // double quotes backslash-escaped. Only HOME is overridden here.
            var psi = new ProcessStartInfo("bash", "-c \"" + command.Replace("\"", "\\\"") + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["HOME"] = Home;
            using (var p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // A non-zero exit fails the test. The output is trimmed, which drops the trailing
                // newline of a printed value such as a thumbprint.
                Assert.Equal(0, p.ExitCode);
                return output.Trim();
            }
        }

        /// <summary>Makes a certificate in this HOME's store (tests/make_cert.sh) and returns its thumbprint.</summary>
        public string Certificate(string subject, DateTime from, DateTime to, bool withKey = true)
        {
            // Both times are converted to UTC and formatted as yyyyMMddHHmmss followed by Z. The
            // subject is single-quoted for the shell, and the last argument is empty unless
            // withKey is false, in which case it is nokey.
            return Shell(string.Format("'{0}/tests/make_cert.sh' '{1}' {2:yyyyMMddHHmmss}Z {3:yyyyMMddHHmmss}Z {4}",
                Repo, subject, from.ToUniversalTime(), to.ToUniversalTime(), withKey ? "" : "nokey"));
        }

        /// <summary>Sends a request with the headers given as name, value pairs.</summary>
        public string Http(string method, string path, byte[] body, out int status, params string[] headers)
        {
            var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:43888" + path);
            req.Method = method;
            // Headers come as name, value pairs. The k + 1 bound ignores a trailing name that has
            // no value.
            for (int k = 0; k + 1 < headers.Length; k += 2) req.Headers[headers[k]] = headers[k + 1];
            req.Timeout = 120000;
            if (body != null)
            {
                req.ContentLength = body.Length;
                using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            }
            HttpWebResponse res;
            // Error statuses raise a WebException that carries the response. Unwrapping it lets
            // tests assert on 403 or 404 bodies, while failures with no response still throw.
            try { res = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { res = (HttpWebResponse)ex.Response; }
            using (res)
            using (var r = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
            {
                status = (int)res.StatusCode;
                return r.ReadToEnd();
            }
        }

        /// <summary>
        /// Get and Post discard the status and return only the body.
        /// </summary>
        public string Get(string path)
        {
            int status;
            return Http("GET", path, null, out status);
        }

        public string Post(string path, byte[] body)
        {
            int status;
            return Http("POST", path, body, out status);
        }

        /// <summary>Waits until a stand-in has recorded the line, and says whether it did.</summary>
        public bool StubCalled(string line)
        {
            // Polls up to 100 times, 100 ms apart, about 10 seconds, so a line written after the
            // reply arrives is still found. The whole log line must equal the text. It returns
            // false instead of failing, so callers assert on the result.
            for (int k = 0; k < 100; k++)
            {
                if (File.Exists(StubLog) && File.ReadAllLines(StubLog).Contains(line)) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        public void Dispose()
        {
            // Each step swallows its errors, so the folder delete is still attempted. pkill -f
            // matches any process whose command line contains the Home path.
            if (_server != null) try { _server.Kill(); } catch { }
            try { Process.Start("pkill", "-f " + Home).WaitForExit(); } catch { }
            try { Directory.Delete(Home, true); } catch { }
        }

        /// <summary>Writes a .docx with one paragraph a run text, and the extra parts given.</summary>
        public static void Docx(string path, string[] runs, params Tuple<string, byte[]>[] parts)
        {
            // A run starting with < is placed inside w:p as written, so a test can pass its own
            // run markup. Any other text becomes a single w:t run with xml:space preserve.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string body = string.Concat(runs.Select(r => r.StartsWith("<") ? "<w:p>" + r + "</w:p>" : "<w:p><w:r><w:t xml:space=\"preserve\">" + r + "</w:t></w:r></w:p>"));
            // The package holds the content types, the package relationship pointing at
            // word/document.xml, and the document, followed by the extra parts in the order given.
            // The content types include a Default for .bin parts.
            using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                Action<string, byte[]> add = (name, data) => { using (var s = zip.CreateEntry(name).Open()) s.Write(data, 0, data.Length); };
                add("[Content_Types].xml", Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Default Extension=\"bin\" ContentType=\"application/vnd.openxmlformats-officedocument.oleObject\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>"));
                add("_rels/.rels", Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>"));
                add("word/document.xml", Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xmlns:v=\"urn:schemas-microsoft-com:vml\" xmlns:o=\"urn:schemas-microsoft-com:office:office\"><w:body>" + body + "</w:body></w:document>"));
                foreach (var part in parts) add(part.Item1, part.Item2);
            }
        }

        /// <summary>
        /// Returns the main document part as text, for substring checks such as the presence of
        /// &lt;m:oMath&gt;.
        /// </summary>
        public static string DocumentXml(string docx)
        {
            using (var zip = new ZipArchive(File.OpenRead(docx)))
            using (var r = new StreamReader(zip.GetEntry("word/document.xml").Open()))
                return r.ReadToEnd();
        }
    }

    /// <summary>
    /// Classes marked with this collection share one Service built by the public constructor, so
    /// the server starts once and its HOME persists across all their tests.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<Service> { }
}
