/*
 * Runs a single-instance helper, one per Windows session, that answers HTTP requests on the
 * loopback interface and turns them into local file actions: converting Word documents through
 * DocxMathConverter, opening files in a desktop editor or Explorer, and listing certificates or
 * signing PDFs through MercyDigitalSigner. Main first registers the mercy-math URL protocol. It
 * then handles the one-shot command-line modes and returns, or takes a named mutex and enters the
 * accept loop. HandleClient parses each connection on the thread pool and passes it to
 * ProcessRequest. ProcessRequest shares the last reported file path with FindTargetFile and the
 * PDF signing route. A watchdog thread ends the process once no editor process is running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace QuaveNia.MathConverter
{
    internal static class Program
    {
        /// <summary>
        /// Fixed loopback port that RunHttpServer binds. Clients must use this same number to reach
        /// the service.
        /// </summary>
        private const int PORT = 43888;
        /// <summary>
        /// Held in a static field so the mutex object stays referenced for the whole life of the
        /// process. Main releases it only after RunHttpServer returns.
        /// </summary>
        private static Mutex _singleMutex;

        /// <summary>
        /// Win32 call that TrimMemory uses. Passing -1 for both sizes asks Windows to remove as
        /// many pages as possible from the process working set.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool SetProcessWorkingSetSize(IntPtr proc, IntPtr min, IntPtr max);

        /// <summary>
        /// Forces a full collection and finalizer pass, then trims the working set, so a long-idle
        /// helper keeps a small resident footprint. It is called after server start and after each
        /// conversion route, and swallows every failure so a trim can never break a request.
        /// </summary>
        public static void TrimMemory()
        {
            try
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                // The kernel32 import exists only on NT-family Windows, so the P/Invoke is skipped
                // on any other platform.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, (IntPtr)(-1), (IntPtr)(-1));
                }
            }
            catch { }
        }

        /// <summary>
        /// Appends one timestamped line per call to a log file in the user temp folder. Any I/O
        /// error is swallowed, so callers can log from anywhere, including catch blocks, without
        /// risking a second exception.
        /// </summary>
        private static void LogDebug(string msg)
        {
            try
            {
                string logPath = Path.Combine(Path.GetTempPath(), "mercy_math_service.log");
                File.AppendAllText(logPath, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "] " + msg + "\r\n");
            }
            catch { }
        }

        /// <summary>
        /// STA is set on the main thread, but the file dialog in ProcessRequest runs on a request
        /// thread, so that route starts its own STA thread.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // Logs the raw arguments before anything else, so protocol launches that fail later
            // can still be traced.
            LogDebug("Main started with args: " + (args != null ? string.Join(" ", args) : "null"));

            // Tự động đăng ký giao thức mercy-math:// vào Windows Registry (HKEY_CURRENT_USER)
            EnsureRegistrySetup();

            // Nếu được gọi kích hoạt giao thức mercy-math://
            if (args != null && args.Length > 0)
            {
                // Surrounding quotes and spaces are stripped because shell and protocol launches
                // may pass the argument quoted.
                string arg0 = args[0].Trim(new char[] { '"', ' ' });
                // Direct-file mode applies only to an existing .docx path that is neither a
                // mercy-math: URL nor a switch. For example, "C:\a\b.docx" is converted without
                // overwrite, the output is opened if there is one, and the process exits without
                // starting the server.
                if (!arg0.StartsWith("mercy-math:", StringComparison.OrdinalIgnoreCase) && !arg0.StartsWith("-") && File.Exists(arg0) && arg0.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
                {
                    // The null second argument and the false overwrite flag match the upload and
                    // dialog routes in ProcessRequest.
                    var result = DocxMathConverter.ConvertDocxFile(arg0, null, false);
                    if (result.Success && !string.IsNullOrEmpty(result.OutputFile))
                    {
                        OpenInOnlyOffice(result.OutputFile);
                    }
                    return;
                }

                // Lệnh in danh sách chữ ký số từ Windows CertStore ra file JSON
                if (arg0.Equals("--certs", StringComparison.OrdinalIgnoreCase))
                {
                    // --certs writes the certificate JSON to the path in the second argument, or
                    // to a fixed file in the temp folder. It then exits without taking the mutex.
                    string certJson = MercyDigitalSigner.GetCertificatesJson();
                    string targetOut = args.Length > 1 ? args[1].Trim(new char[] { '"', ' ' }) : Path.Combine(Path.GetTempPath(), "mercy_certs.json");
                    // UTF8Encoding(false) writes no byte-order mark, so a reader that parses the
                    // file as plain JSON sees '{' as the first character.
                    File.WriteAllText(targetOut, certJson, new UTF8Encoding(false));
                    return;
                }

                // Lệnh thực hiện ký số
                if (arg0.Equals("--sign", StringComparison.OrdinalIgnoreCase) && args.Length > 1)
                {
                    // --sign reads its parameters from a JSON file rather than from the command
                    // line. If that file does not exist, none of these branches returns, and
                    // execution falls through to starting the server.
                    string inputJson = args[1].Trim(new char[] { '"', ' ' });
                    if (File.Exists(inputJson))
                    {
                        string jsonText = File.ReadAllText(inputJson, Encoding.UTF8);
                        // Every field goes through ExtractJsonField, so a missing field arrives as
                        // an empty string, never as null.
                        string thumbprint = ExtractJsonField(jsonText, "thumbprint");
                        string company = ExtractJsonField(jsonText, "company");
                        string signer = ExtractJsonField(jsonText, "signer");
                        string title = ExtractJsonField(jsonText, "title");
                        string reason = ExtractJsonField(jsonText, "reason");
                        string stampImage = ExtractJsonField(jsonText, "stampImage");
                        string targetFile = ExtractJsonField(jsonText, "targetFile");

                        string resJson = MercyDigitalSigner.SignPdfDocument(thumbprint, company, signer, title, reason, stampImage, targetFile);

                        // The optional third argument chooses where the signing result is written.
                        // By default it goes next to the certificate list in the temp folder.
                        string targetOut = args.Length > 2 ? args[2].Trim(new char[] { '"', ' ' }) : Path.Combine(Path.GetTempPath(), "mercy_sign_res.json");
                        File.WriteAllText(targetOut, resJson, new UTF8Encoding(false));
                        return;
                    }
                }
            }

            // Single instance check
            bool createdNew;
            // The "Local\" prefix scopes the mutex to the current session. Protocol launches and
            // anything else that reaches this point in a session where the server already runs see
            // createdNew false and exit at once.
            _singleMutex = new Mutex(true, "Local\\MercyMathService_SingleInstance_v25", out createdNew);
            LogDebug("Mutex check createdNew: " + createdNew);
            if (!createdNew)
            {
                LogDebug("Another instance already running, exiting.");
                return;
            }

            // RunHttpServer returns only if the listener fails to start. In normal operation the
            // process ends through the watchdog's Environment.Exit, not through this finally
            // block.
            try
            {
                LogDebug("Calling RunHttpServer()...");
                RunHttpServer();
            }
            catch (Exception ex)
            {
                LogDebug("Exception in Main: " + ex.ToString());
            }
            finally
            {
                LogDebug("Finally block in Main");
                // ReleaseMutex can throw if the calling thread does not own the mutex, so the
                // error is ignored.
                try { _singleMutex.ReleaseMutex(); } catch { }
            }
        }

        /// <summary>
        /// Rewrites the per-user protocol registration on every launch, so the command always
        /// points at the executable's current location even if it was moved. It also removes an
        /// older Run-key autostart entry under a fixed value name. Every registry failure is logged
        /// or ignored rather than thrown, so startup continues.
        /// </summary>
        private static void EnsureRegistrySetup()
        {
            LogDebug("Inside EnsureRegistrySetup");
            try
            {
                string exePath = Process.GetCurrentProcess().MainModule.FileName;
                LogDebug("exePath: " + exePath);

                // HKCU\Software\Classes holds the current user's class registrations and needs no
                // elevation. An empty default value plus a "URL Protocol" value is what marks the
                // key as a URL scheme for Windows.
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\mercy-math"))
                {
                    if (key != null)
                    {
                        key.SetValue("", "URL:Mercy Math Protocol");
                        key.SetValue("URL Protocol", "");
                        using (var cmdKey = key.CreateSubKey(@"shell\open\command"))
                        {
                            if (cmdKey != null)
                            {
                                // "%1" is replaced by the full mercy-math: URL. Main then receives
                                // that URL as args[0] and, having no one-shot mode for it, goes on
                                // to start the server.
                                cmdKey.SetValue("", "\"" + exePath + "\" \"%1\"");
                            }
                        }
                    }
                }
                LogDebug("mercy-math protocol registered");

                try
                {
                    using (var runKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                    {
                        // The value is deleted only when present, and DeleteValue is called with
                        // throwOnMissingValue false, so a concurrent removal cannot raise an
                        // error.
                        if (runKey != null && runKey.GetValue("MercyMathService") != null)
                        {
                            runKey.DeleteValue("MercyMathService", false);
                        }
                    }
                }
                catch { }
                LogDebug("EnsureRegistrySetup completed");
            }
            catch (Exception ex)
            {
                LogDebug("EnsureRegistrySetup error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Path last accepted by /report_doc, kept with the local time it was stored.
        /// FindTargetFile uses it only within 120 seconds of that time. /api/sign_pdf uses it with
        /// no age limit but only when it ends in .pdf.
        /// </summary>
        private static string _lastReportedFile = "";
        private static DateTime _lastReportedTime = DateTime.MinValue;
        private static DateTime _lastActivityTime = DateTime.UtcNow;
        /// <summary>
        /// Process start in UTC. The watchdog measures uptime from it, which gives the 30-second
        /// grace period before any auto-exit.
        /// </summary>
        private static readonly DateTime _startTime = DateTime.UtcNow;

        /// <summary>
        /// Polls every 5 seconds. After the first 30 seconds of uptime, the process exits as soon
        /// as none of the three editor process names is running. For example, a service started
        /// alone is checked at 5, 10, … 30 seconds without exiting and closes at the 35-second
        /// poll. Started together with the editor, it stays until the editor's processes are all
        /// gone.
        /// </summary>
        private static void StartAutoExitWatchdog()
        {
            var thread = new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(5000);
                    try
                    {
                        double totalSeconds = (DateTime.UtcNow - _startTime).TotalSeconds;
                        // Process names are given without the .exe suffix, as GetProcessesByName
                        // expects.
                        bool hasOO = (Process.GetProcessesByName("DesktopEditors").Length > 0) ||
                                     (Process.GetProcessesByName("editors").Length > 0) ||
                                     (Process.GetProcessesByName("editors_helper").Length > 0);
                        if (totalSeconds > 30 && !hasOO)
                        {
                            Environment.Exit(0);
                        }
                    }
                    catch { }
                }
            });
            // A background thread does not keep the process alive on its own, so it never blocks
            // shutdown.
            thread.IsBackground = true;
            thread.Start();
        }

        private static void RunHttpServer()
        {
            TcpListener listener = null;
            try
            {
                listener = new TcpListener(System.Net.IPAddress.Loopback, PORT);
                // ReuseAddress lets the port be bound again right after a previous instance
                // closed, even while its old connections still linger.
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Start();
                LogDebug("TcpListener started successfully on port " + PORT);
                StartAutoExitWatchdog();
                TrimMemory();
            }
            catch (Exception sockEx)
            {
                LogDebug("TcpListener start failed: " + sockEx.ToString());
                return;
            }

            // Each accepted client is handed to the thread pool, so one slow or blocked request,
            // such as an open file dialog, does not stop new connections.
            while (true)
            {
                try
                {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(HandleClient, client);
                }
                catch
                {
                    // A short sleep after a failed accept keeps a persistent socket error from
                    // spinning the CPU.
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Reads and parses one HTTP/1.x request and passes it to ProcessRequest; each connection
        /// carries exactly one request. Any exception is swallowed and the client is disposed, so a
        /// malformed or dropped connection just closes without a response.
        /// </summary>
        private static void HandleClient(object state)
        {
            using (TcpClient tcpClient = (TcpClient)state)
            {
                try
                {
                    // 15-second timeouts make a stalled peer raise an exception, which ends the
                    // handler instead of holding a pool thread forever.
                    tcpClient.ReceiveTimeout = 15000;
                    tcpClient.SendTimeout = 15000;
                    using (NetworkStream stream = tcpClient.GetStream())
                    {
                        // Read request header
                        byte[] buffer = new byte[8192];
                        int totalRead = 0;
                        int headerEnd = -1;

                        using (MemoryStream memStream = new MemoryStream())
                        {
                            // Reads until the blank line ending the headers appears or at least 64
                            // KiB have arrived. Since the check runs after each read, up to one
                            // extra 8 KiB chunk can push the total past that limit.
                            while (headerEnd < 0 && totalRead < 65536)
                            {
                                int read = stream.Read(buffer, 0, buffer.Length);
                                if (read <= 0) break;
                                memStream.Write(buffer, 0, read);
                                totalRead += read;
                                
                                // The whole buffer is rescanned after each chunk, so a CRLFCRLF
                                // split across two reads is still found.
                                headerEnd = FindHeaderEnd(memStream.ToArray());
                            }

                            byte[] req = memStream.ToArray();
                            if (req.Length == 0) return;

                            // headerEnd points at the first CR of the terminator, so the header
                            // text excludes it. Without a terminator, everything read is treated
                            // as header and no body is read.
                            int bodyStart = headerEnd >= 0 ? headerEnd : req.Length;
                            string headerText = Encoding.UTF8.GetString(req, 0, bodyStart);
                            // The request line is lines[0]; each following line is one "Name:
                            // value" header.
                            string[] lines = headerText.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                            if (lines.Length == 0) return;

                            // Example: "GET /ping HTTP/1.1" splits into method "GET" and raw URL
                            // "/ping". The HTTP version is ignored.
                            string[] firstLine = lines[0].Split(' ');
                            if (firstLine.Length < 2) return;

                            string method = firstLine[0].ToUpperInvariant();
                            string rawUrl = firstLine[1];

                            // Preflight requests are answered before the origin check, with the
                            // CORS headers from SendHttpResponse and no body.
                            if (method == "OPTIONS")
                            {
                                SendHttpResponse(stream, 204, "application/json", new byte[0]);
                                return;
                            }

                            int contentLength = 0;
                            string origin = null, fetchSite = null;
                            foreach (var line in lines)
                            {
                                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                                {
                                    // 15 is the length of "Content-Length:", and likewise for
                                    // "Origin:" (7) and "Sec-Fetch-Site:" (15) below. A value that
                                    // does not parse leaves contentLength at 0, so no body is
                                    // read.
                                    int.TryParse(line.Substring(15).Trim(), out contentLength);
                                }
                                else if (line.StartsWith("Origin:", StringComparison.OrdinalIgnoreCase)) origin = line.Substring(7).Trim();
                                else if (line.StartsWith("Sec-Fetch-Site:", StringComparison.OrdinalIgnoreCase)) fetchSite = line.Substring(15).Trim();
                            }

                            // Chỉ phục vụ plug-in (trang file cục bộ, Origin null) và chương trình ngoài trình duyệt; trang web khác bị từ chối
                            if (origin != null ? origin != "null" : fetchSite != null && fetchSite != "none" && fetchSite != "same-origin")
                            {
                                SendJson(stream, "{\"success\":false,\"error\":\"Forbidden\"}", 403);
                                return;
                            }

                            byte[] bodyBytes = new byte[0];
                            if (contentLength > 0 && headerEnd >= 0)
                            {
                                // The body begins four bytes past headerEnd, after CR LF CR LF.
                                int bodyStartIdx = headerEnd + 4;
                                int availableBodyBytes = req.Length - bodyStartIdx;
                                // The buffer is sized by the declared Content-Length. If the peer
                                // closes early, the unread tail stays zero-filled and is still
                                // passed on.
                                bodyBytes = new byte[contentLength];
                                if (availableBodyBytes > 0)
                                {
                                    // Example: headerEnd 100 and 300 bytes read gives 196 body
                                    // bytes already in hand. With Content-Length 500, those 196
                                    // are copied and the loop reads the remaining 304 straight
                                    // into bodyBytes at offset 196.
                                    Array.Copy(req, bodyStartIdx, bodyBytes, 0, Math.Min(availableBodyBytes, contentLength));
                                }

                                // If more bytes arrived than declared, remainingBody is negative
                                // and the loop is skipped. Math.Min has already cut the copy to
                                // contentLength.
                                int remainingBody = contentLength - availableBodyBytes;
                                int currentBodyPos = Math.Max(0, availableBodyBytes);
                                while (remainingBody > 0)
                                {
                                    int read = stream.Read(bodyBytes, currentBodyPos, remainingBody);
                                    if (read <= 0) break;
                                    currentBodyPos += read;
                                    remainingBody -= read;
                                }
                            }

                            ProcessRequest(stream, method, rawUrl, bodyBytes);
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns the index of the first CR of the first CR LF CR LF sequence, or -1 if there is
        /// none. Example: "GET / HTTP/1.1\r\n\r\n" returns 14.
        /// </summary>
        private static int FindHeaderEnd(byte[] data)
        {
            for (int i = 0; i <= data.Length - 4; i++)
            {
                if (data[i] == 13 && data[i + 1] == 10 && data[i + 2] == 13 && data[i + 3] == 10)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Keys are matched case-insensitively. '+' is turned into a space before percent-decoding,
        /// so "a+b%2B" becomes "a b+". A repeated key keeps its last value, and a bare key with no
        /// '=' maps to "" without the '+' replacement.
        /// </summary>
        private static Dictionary<string, string> ParseQuery(string query)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(query)) return dict;

            query = query.TrimStart('?');
            foreach (var pair in query.Split('&'))
            {
                if (string.IsNullOrEmpty(pair)) continue;
                int eq = pair.IndexOf('=');
                if (eq >= 0)
                {
                    string key = Uri.UnescapeDataString(pair.Substring(0, eq).Replace('+', ' '));
                    string val = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                    dict[key] = val;
                }
                else
                {
                    dict[Uri.UnescapeDataString(pair)] = "";
                }
            }
            return dict;
        }

        /// <summary>
        /// Splits path from query at the first '?' and routes by path, case-insensitively. Only
        /// /save_and_open and /convert_upload need POST; every other route answers to any method,
        /// and an unmatched path gets 404. Every route writes exactly one response, either JSON
        /// from a literal, from a result's ToJson, or from MercyDigitalSigner.
        /// </summary>
        private static void ProcessRequest(NetworkStream stream, string method, string rawUrl, byte[] bodyBytes)
        {
            _lastActivityTime = DateTime.UtcNow;
            string path = rawUrl;
            string queryStr = "";
            int qIdx = rawUrl.IndexOf('?');
            if (qIdx >= 0)
            {
                path = rawUrl.Substring(0, qIdx);
                queryStr = rawUrl.Substring(qIdx + 1);
            }

            var query = ParseQuery(queryStr);

            if (path.Equals("/ping", StringComparison.OrdinalIgnoreCase))
            {
                // Lets a client check that the service is up before sending real requests. The
                // reply has fixed contents.
                SendJson(stream, "{\"status\":\"ok\",\"service\":\"MercyMathService-CSharp-Native\",\"version\":\"2.5\"}");
            }
            else if (path.Equals("/report_doc", StringComparison.OrdinalIgnoreCase))
            {
                string f;
                // A path is stored only if the file exists now. The route reports success even
                // when nothing was stored.
                if (query.TryGetValue("file", out f) && !string.IsNullOrEmpty(f) && File.Exists(f))
                {
                    _lastReportedFile = f;
                    _lastReportedTime = DateTime.Now;
                }
                SendJson(stream, "{\"success\":true}");
            }
            else if (path.Equals("/open_file", StringComparison.OrdinalIgnoreCase))
            {
                string fileArg;
                query.TryGetValue("file", out fileArg);
                if (!string.IsNullOrEmpty(fileArg) && File.Exists(fileArg))
                {
                    bool ok = OpenInOnlyOffice(fileArg);
                    // OpenInOnlyOffice returns false only for a missing file or a failed process
                    // start. The response reflects that and nothing about whether the editor
                    // actually loaded the file.
                    SendJson(stream, ok ? "{\"success\":true}" : "{\"success\":false,\"error\":\"Không thể mở file\"}");
                }
                else
                {
                    SendJson(stream, "{\"success\":false,\"error\":\"File không tồn tại\"}");
                }
            }
            else if (path.Equals("/show_in_folder", StringComparison.OrdinalIgnoreCase))
            {
                string fileArg;
                query.TryGetValue("file", out fileArg);
                if (!string.IsNullOrEmpty(fileArg) && File.Exists(fileArg))
                {
                    try
                    {
                        // "/select," makes Explorer open the parent folder with the file
                        // highlighted. The full path is quoted so spaces survive.
                        Process.Start("explorer.exe", "/select,\"" + Path.GetFullPath(fileArg) + "\"");
                        SendJson(stream, "{\"success\":true}");
                    }
                    catch (Exception ex)
                    {
                        SendJson(stream, "{\"success\":false,\"error\":" + JsonEscape(ex.Message) + "}");
                    }
                }
                else
                {
                    SendJson(stream, "{\"success\":false,\"error\":\"File không tồn tại\"}");
                }
            }
            else if (path.Equals("/convert", StringComparison.OrdinalIgnoreCase))
            {
                string fileArg = query.ContainsKey("file") ? query["file"] : "";
                string titleArg = query.ContainsKey("title") ? query["title"] : "";
                // Opening defaults to on, and only open=false turns it off. Overwrite, below,
                // defaults to off, and only overwrite=true turns it on.
                bool doOpen = !query.ContainsKey("open") || !query["open"].Equals("false", StringComparison.OrdinalIgnoreCase);
                // The file argument comes first. The tab title and the last reported path are
                // fallbacks, tried in the order set by FindTargetFile.
                string targetFile = FindTargetFile(fileArg, titleArg);

                if (string.IsNullOrEmpty(targetFile) || !File.Exists(targetFile))
                {
                    SendJson(stream, "{\"success\":false,\"error\":\"Không tự động tìm thấy đường dẫn file của Tab này. Vui lòng bấm nút Chọn File bên dưới.\"}");
                    return;
                }

                bool overwrite = query.ContainsKey("overwrite") && query["overwrite"].Equals("true", StringComparison.OrdinalIgnoreCase);
                var result = DocxMathConverter.ConvertDocxFile(targetFile, null, overwrite);
                if (result.Success)
                {
                    // The output is opened only when the conversion reports at least one converted
                    // item, so a document with nothing changed is not reopened.
                    if (doOpen && !string.IsNullOrEmpty(result.OutputFile) && result.TotalCount > 0)
                    {
                        OpenInOnlyOffice(result.OutputFile);
                    }
                }
                SendJson(stream, result.ToJson());
                TrimMemory();
            }
            else if (path.Equals("/pick_and_convert", StringComparison.OrdinalIgnoreCase))
            {
                string selectedFile = null;
                // WinForms dialogs need a single-threaded apartment, and pool threads are not STA,
                // so the dialog runs on a dedicated STA thread. Join blocks this request until the
                // user closes it.
                var thread = new Thread(() =>
                {
                    try
                    {
                        // The minimized, topmost owner form makes the dialog appear in front of
                        // other windows, even though a background service with no window of its
                        // own is showing it.
                        using (var f = new System.Windows.Forms.Form { TopMost = true, ShowInTaskbar = false, WindowState = System.Windows.Forms.FormWindowState.Minimized })
                        {
                            using (var dlg = new System.Windows.Forms.OpenFileDialog())
                            {
                                dlg.Title = "Chọn file Word (.docx / .doc) cần chuyển đổi công thức MathType / LaTeX";
                                dlg.Filter = "Word Documents (*.docx;*.doc)|*.docx;*.doc|All Files (*.*)|*.*";
                                if (dlg.ShowDialog(f) == System.Windows.Forms.DialogResult.OK)
                                {
                                    selectedFile = dlg.FileName;
                                }
                            }
                        }
                    }
                    catch { }
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                thread.Join();

                // An empty selection covers both a cancelled dialog and an exception inside the
                // thread, since both leave selectedFile null.
                if (string.IsNullOrEmpty(selectedFile))
                {
                    SendJson(stream, "{\"success\":false,\"cancelled\":true,\"error\":\"Đã hủy chọn file\"}");
                    return;
                }

                var result = DocxMathConverter.ConvertDocxFile(selectedFile, null, false);
                SendJson(stream, result.ToJson());
                TrimMemory();
            }
            else if (method == "POST" && path.Equals("/save_and_open", StringComparison.OrdinalIgnoreCase))
            {
                // Invalid filename characters become '_' and ".docx" is appended if missing.
                // Example: name "a/b" gives "a_b.docx". Path separators are among the invalid
                // characters, so the file cannot leave the chosen folder.
                string name = query.ContainsKey("name") ? query["name"] : "TaiLieu_DaSuaToan.docx";
                foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
                if (!name.EndsWith(".docx", StringComparison.OrdinalIgnoreCase)) name += ".docx";

                string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                // Falls back to the Desktop when the profile has no Downloads folder.
                if (!Directory.Exists(downloads)) downloads = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string dest = Path.Combine(downloads, name);

                try
                {
                    // WriteAllBytes replaces an existing file with the same name, so re-saving a
                    // document overwrites the previous copy.
                    File.WriteAllBytes(dest, bodyBytes);
                    OpenInOnlyOffice(dest);
                    SendJson(stream, "{\"success\":true,\"output_file\":" + JsonEscape(dest) + ",\"filename\":" + JsonEscape(name) + "}");
                }
                catch (Exception ex)
                {
                    SendJson(stream, "{\"success\":false,\"error\":" + JsonEscape(ex.Message) + "}");
                }
            }
            else if (method == "POST" && path.Equals("/convert_upload", StringComparison.OrdinalIgnoreCase))
            {
                string name = query.ContainsKey("name") ? query["name"] : "upload_document.docx";
                foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
                // A fresh GUID-named folder isolates concurrent uploads that share the same file
                // name. The finally block removes it and everything in it, whatever the result.
                string tempDir = Path.Combine(Path.GetTempPath(), "MercyMathUpload_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempDir);
                string tempPath = Path.Combine(tempDir, name);
                try
                {
                    File.WriteAllBytes(tempPath, bodyBytes);
                    var result = DocxMathConverter.ConvertDocxFile(tempPath, null, false);
                    if (result.Success && !string.IsNullOrEmpty(result.OutputFile) && result.TotalCount > 0)
                    {
                        OpenInOnlyOffice(result.OutputFile);
                    }
                    SendJson(stream, result.ToJson());
                }
                catch (Exception ex)
                {
                    SendJson(stream, "{\"success\":false,\"error\":" + JsonEscape(ex.Message) + "}");
                }
                finally
                {
                    try { File.Delete(tempPath); } catch { }
                    try { Directory.Delete(tempDir, true); } catch { }
                }
                TrimMemory();
            }
            else if (path.Equals("/api/certificates", StringComparison.OrdinalIgnoreCase))
            {
                // Certificate listing has no parameters and returns the signer's JSON unchanged.
                SendJson(stream, MercyDigitalSigner.GetCertificatesJson());
            }
            else if (path.Equals("/api/sign_pdf", StringComparison.OrdinalIgnoreCase))
            {
                string jsonText = Encoding.UTF8.GetString(bodyBytes);
                string thumbprint = ExtractJsonField(jsonText, "thumbprint");
                string company = ExtractJsonField(jsonText, "company");
                string signer = ExtractJsonField(jsonText, "signer");
                string title = ExtractJsonField(jsonText, "title");
                string reason = ExtractJsonField(jsonText, "reason");
                string stampImage = ExtractJsonField(jsonText, "stampImage");
                
                string targetFile = "";
                // "filePath" takes priority over "targetFile". Either one is used only if the file
                // exists.
                string jsonPath = ExtractJsonField(jsonText, "filePath");
                if (string.IsNullOrEmpty(jsonPath)) jsonPath = ExtractJsonField(jsonText, "targetFile");

                if (!string.IsNullOrEmpty(jsonPath) && File.Exists(jsonPath))
                {
                    targetFile = jsonPath;
                }
                else if (!string.IsNullOrEmpty(_lastReportedFile) && _lastReportedFile.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(_lastReportedFile))
                {
                    targetFile = _lastReportedFile;
                }

                SendJson(stream, MercyDigitalSigner.SignPdfDocument(thumbprint, company, signer, title, reason, stampImage, targetFile));
            }
            else if (path.Equals("/api/open_file", StringComparison.OrdinalIgnoreCase))
            {
                string targetFilePath;
                query.TryGetValue("path", out targetFilePath);
                if (!string.IsNullOrEmpty(targetFilePath) && File.Exists(targetFilePath))
                {
                    try
                    {
                        // The path is opened with its default associated program, whatever its
                        // type.
                        Process.Start(targetFilePath);
                        SendJson(stream, "{\"status\":\"ok\"}");
                    }
                    catch (Exception ex)
                    {
                        SendJson(stream, "{\"status\":\"error\",\"error\":" + JsonEscape(ex.Message) + "}");
                    }
                }
                else
                {
                    SendJson(stream, "{\"status\":\"error\",\"error\":\"File not found\"}");
                }
            }
            else if (path.Equals("/api/open_folder", StringComparison.OrdinalIgnoreCase))
            {
                string targetPath;
                query.TryGetValue("path", out targetPath);
                if (!string.IsNullOrEmpty(targetPath))
                {
                    try
                    {
                        // An existing file is shown highlighted in its folder, and an existing
                        // directory is opened directly. Anything else, including an empty path,
                        // gets "Path not found".
                        if (File.Exists(targetPath))
                        {
                            Process.Start("explorer.exe", "/select,\"" + Path.GetFullPath(targetPath) + "\"");
                            SendJson(stream, "{\"status\":\"ok\"}");
                        }
                        else if (Directory.Exists(targetPath))
                        {
                            Process.Start("explorer.exe", "\"" + Path.GetFullPath(targetPath) + "\"");
                            SendJson(stream, "{\"status\":\"ok\"}");
                        }
                        else
                        {
                            SendJson(stream, "{\"status\":\"error\",\"error\":\"Path not found\"}");
                        }
                    }
                    catch (Exception ex)
                    {
                        SendJson(stream, "{\"status\":\"error\",\"error\":" + JsonEscape(ex.Message) + "}");
                    }
                }
                else
                {
                    SendJson(stream, "{\"status\":\"error\",\"error\":\"Path not found\"}");
                }
            }
            else
            {
                SendJson(stream, "{\"success\":false,\"error\":\"Not found\"}", 404);
            }
        }

        private static string FindTargetFile(string fileArg, string titleArg)
        {
            if (!string.IsNullOrEmpty(fileArg))
            {
                string arg = fileArg.Trim(new char[] { '"', ' ' });
                if (arg.StartsWith("file:///", StringComparison.OrdinalIgnoreCase))
                {
                    arg = Uri.UnescapeDataString(arg.Substring(8)).Replace('/', '\\');
                }
                if (File.Exists(arg)) return arg;
            }

            if (!string.IsNullOrEmpty(titleArg))
            {
                // Drops the editor-name suffix the regex matches after " - ", then a leading '*'.
                // ':' is replaced by '-' because it cannot appear in a Windows file name. Example:
                // "*Đề 1: Toán.docx - " plus suffix gives base "Đề 1: Toán.docx" and safe "Đề 1-
                // Toán.docx".
                string baseTitle = Regex.Replace(titleArg, @"\s*-\s*ONLYOFFICE.*$", "", RegexOptions.IgnoreCase).Trim().TrimStart('*').Trim();
                string safeTitle = baseTitle.Replace(":", "-");

                bool hasDocExt = safeTitle.EndsWith(".doc", StringComparison.OrdinalIgnoreCase);
                bool hasDocxExt = safeTitle.EndsWith(".docx", StringComparison.OrdinalIgnoreCase);

                // 1. Tìm trong Windows Recent shortcuts (.lnk) khớp với title
                string normalizedTabTitle = Path.GetFileNameWithoutExtension(safeTitle).Replace(" ", "").Replace("_", "").Replace("-", "").ToLowerInvariant();
                try
                {
                    string recentDir = Environment.GetFolderPath(Environment.SpecialFolder.Recent);
                    if (Directory.Exists(recentDir))
                    {
                        var lnkFiles = new DirectoryInfo(recentDir).GetFiles("*.lnk");
                        // Newest shortcuts come first, so the most recently opened matching
                        // document wins.
                        Array.Sort(lnkFiles, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                        foreach (var lnk in lnkFiles)
                        {
                            string lnkName = Path.GetFileNameWithoutExtension(lnk.Name);
                            // Recent-item shortcuts are usually named "name.docx.lnk". Removing
                            // the document extension as well makes "a.docx.lnk" compare as "a".
                            if (lnkName.EndsWith(".docx", StringComparison.OrdinalIgnoreCase) || lnkName.EndsWith(".doc", StringComparison.OrdinalIgnoreCase))
                            {
                                lnkName = Path.GetFileNameWithoutExtension(lnkName);
                            }
                            string normalizedLnk = lnkName.Replace(" ", "").Replace("_", "").Replace("-", "").Replace(":", "").ToLowerInvariant();
                            // A match is exact or partial: the shortcut name only has to contain
                            // the normalized title.
                            if (normalizedLnk == normalizedTabTitle || normalizedLnk.Contains(normalizedTabTitle))
                            {
                                string resolved = ResolveShortcutTarget(lnk.FullName);
                                // The target must exist and be a Word file. Otherwise the search
                                // moves on to the next, older shortcut.
                                if (!string.IsNullOrEmpty(resolved) && File.Exists(resolved) &&
                                    (resolved.EndsWith(".docx", StringComparison.OrdinalIgnoreCase) || resolved.EndsWith(".doc", StringComparison.OrdinalIgnoreCase)))
                                {
                                    return resolved;
                                }
                            }
                        }
                    }
                }
                catch { }

                // 2. Tìm trong các thư mục thông dụng (Downloads, Desktop, Documents, D:\, E:\)
                string homeDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // Fixed folders are searched in this order, including the roots of drives D and E
                // when they exist. Only the top level of each folder is scanned.
                string[] searchPaths = new string[] {
                    Path.Combine(homeDir, "Downloads"),
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    "D:\\", "E:\\"
                };
                foreach (var dir in searchPaths)
                {
                    if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                    try
                    {
                        // a. So sánh trực tiếp tên khớp hoàn toàn với title của tab ONLYOFFICE
                        if (File.Exists(Path.Combine(dir, baseTitle))) return Path.Combine(dir, baseTitle);
                        if (File.Exists(Path.Combine(dir, safeTitle))) return Path.Combine(dir, safeTitle);

                        if (!hasDocExt && !hasDocxExt)
                        {
                            if (File.Exists(Path.Combine(dir, baseTitle + ".docx"))) return Path.Combine(dir, baseTitle + ".docx");
                            if (File.Exists(Path.Combine(dir, safeTitle + ".docx"))) return Path.Combine(dir, safeTitle + ".docx");
                            if (File.Exists(Path.Combine(dir, baseTitle + ".doc"))) return Path.Combine(dir, baseTitle + ".doc");
                            if (File.Exists(Path.Combine(dir, safeTitle + ".doc"))) return Path.Combine(dir, safeTitle + ".doc");
                        }

                        // b. Tìm kiếm mờ file gốc có tên chứa tên tab (bỏ qua file có hậu tố _DaSuaToan)
                        string normalizedTarget = Path.GetFileNameWithoutExtension(safeTitle).Replace(" ", "").Replace("_", "").Replace("-", "").Replace(":", "").ToLowerInvariant();
                        // Files come in whatever order the file system returns them. The first
                        // Word file whose normalized name equals or contains the title wins.
                        var files = Directory.GetFiles(dir, "*.*", SearchOption.TopDirectoryOnly);
                        foreach (var f in files)
                        {
                            if (!(f.EndsWith(".docx", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".doc", StringComparison.OrdinalIgnoreCase))) continue;
                            string fname = Path.GetFileName(f);
                            // "~$" files are the lock files Word creates next to open documents.
                            // Names containing "_DaSuaToan" are skipped so a converted copy is not
                            // picked up again in place of its source.
                            if (fname.StartsWith("~$")) continue;
                            if (fname.IndexOf("_DaSuaToan", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                            string normFile = Path.GetFileNameWithoutExtension(fname).Replace(" ", "").Replace("_", "").Replace("-", "").Replace(":", "").ToLowerInvariant();
                            if (normFile == normalizedTarget || normFile.Contains(normalizedTarget))
                            {
                                return f;
                            }
                        }
                    }
                    catch { }
                }
            }

            // 3. Dùng đường dẫn cuối cùng mà client app báo về (trong vòng 2 phút)
            if (!string.IsNullOrEmpty(_lastReportedFile))
            {
                // Compares local times, matching _lastReportedTime, which /report_doc stores with
                // DateTime.Now. A report older than 120 seconds is ignored.
                if ((DateTime.Now - _lastReportedTime).TotalSeconds < 120 && File.Exists(_lastReportedFile))
                {
                    return _lastReportedFile;
                }
            }

            return null;
        }

        /// <summary>
        /// Finds a shortcut's target without parsing the .lnk format. It scans the raw bytes, first
        /// in the ANSI code page and then as UTF-16, for a drive-letter path ending in .doc or
        /// .docx, and returns the first match that exists on disk, or null.
        /// </summary>
        private static string ResolveShortcutTarget(string lnkPath)
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(lnkPath);
                string ascii = Encoding.Default.GetString(bytes);
                // The lazy quantifier stops at the first ".doc" or ".docx" after the drive letter,
                // and the excluded characters keep the match from running past control bytes or
                // characters that cannot appear in a path.
                var m = Regex.Match(ascii, @"[A-Za-z]:\\[^\x00-\x1F""<>|?*]+?\.(?:docx|doc)", RegexOptions.IgnoreCase);
                if (m.Success && File.Exists(m.Value)) return m.Value;

                string unicodeStr = Encoding.Unicode.GetString(bytes);
                var m2 = Regex.Match(unicodeStr, @"[A-Za-z]:\\[^\x00-\x1F""<>|?*]+?\.(?:docx|doc)", RegexOptions.IgnoreCase);
                if (m2.Success && File.Exists(m2.Value)) return m2.Value;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Tries the fixed per-machine and per-user install locations in order and launches the
        /// first executable found, with the path quoted. If none exists, the file is shell-opened
        /// with its default program. Returns true once a process start succeeds, and false for a
        /// missing file or a start failure.
        /// </summary>
        public static bool OpenInOnlyOffice(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return false;
            try
            {
                string[] searchExes = {
                    @"C:\Program Files\ONLYOFFICE\DesktopEditors\DesktopEditors.exe",
                    @"C:\Program Files\ONLYOFFICE\DesktopEditors\editors.exe",
                    @"C:\Program Files (x86)\ONLYOFFICE\DesktopEditors\DesktopEditors.exe",
                    @"C:\Program Files (x86)\ONLYOFFICE\DesktopEditors\editors.exe",
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"ONLYOFFICE\DesktopEditors\DesktopEditors.exe"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"ONLYOFFICE\DesktopEditors\editors.exe")
                };
                foreach (var exe in searchExes)
                {
                    if (File.Exists(exe))
                    {
                        // The quotes keep a path with spaces as a single argument.
                        Process.Start(new ProcessStartInfo(exe, "\"" + filePath + "\"") { UseShellExecute = true });
                        return true;
                    }
                }
                Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Always sends a UTF-8 JSON body. Status defaults to 200; callers pass 403 or 404 where
        /// needed.
        /// </summary>
        private static void SendJson(NetworkStream stream, string json, int status = 200)
        {
            SendHttpResponse(stream, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json));
        }

        private static void SendHttpResponse(NetworkStream stream, int status, string contentType, byte[] body)
        {
            // Only 200, 204 and 403 get their own reason phrase; any other code is labelled "Not
            // Found", which is correct for the 404 used here.
            string statusText = status == 200 ? "OK" : (status == 204 ? "No Content" : (status == 403 ? "Forbidden" : "Not Found"));
            var sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(status).Append(' ').Append(statusText).Append("\r\n");
            sb.Append("Content-Type: ").Append(contentType).Append("\r\n");
            // "null" is the origin sent by file-based pages, the kind the origin check in
            // HandleClient accepts. The Private-Network header answers the browser preflight for
            // pages that call a loopback address.
            sb.Append("Access-Control-Allow-Origin: null\r\n");
            sb.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n");
            sb.Append("Access-Control-Allow-Headers: *\r\n");
            sb.Append("Access-Control-Allow-Private-Network: true\r\n");
            sb.Append("Content-Length: ").Append(body.Length).Append("\r\n");
            // Connection: close together with the exact Content-Length tells the client the
            // response is complete; the server never reuses the connection.
            sb.Append("Connection: close\r\n\r\n");

            byte[] headerBytes = Encoding.ASCII.GetBytes(sb.ToString());
            stream.Write(headerBytes, 0, headerBytes.Length);
            if (body.Length > 0)
            {
                stream.Write(body, 0, body.Length);
            }
            stream.Flush();
        }

        /// <summary>
        /// Returns a quoted JSON string literal that escapes backslash, double quote, CR and LF,
        /// and turns null into an empty string. Example: C:\a"b becomes "C:\\a\"b".
        /// </summary>
        public static string JsonEscape(string s)
        {
            if (s == null) return "\"\"";
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\"";
        }

        /// <summary>
        /// Pulls the first string value for the named key by regex rather than by a JSON parser.
        /// The value ends at the next double quote, then \" and \\ are unescaped. Example:
        /// {"signer": "An"} gives "An". A missing key, a non-string value or empty input gives "".
        /// </summary>
        public static string ExtractJsonField(string json, string field)
        {
            if (string.IsNullOrEmpty(json)) return "";
            var m = Regex.Match(json, "\"" + field + "\"\\s*:\\s*\"([^\"]*)\"");
            if (m.Success) return m.Groups[1].Value.Replace("\\\"", "\"").Replace("\\\\", "\\");
            return "";
        }
    }
}
