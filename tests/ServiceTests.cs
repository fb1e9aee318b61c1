/*
 * Exercises the running program over HTTP and through its command line. All tests share one server
 * and HOME through the service collection fixture. Each test builds its own .docx with Doc in a
 * separate subfolder, holding one paragraph with an inline $x^2$. It then checks JSON replies, the
 * converted document's XML and lines logged by the stub programs.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace QuaveNia.MathConverter.Tests
{
    [Collection("service")]
    public class ServiceTests
    {
        private readonly Service _svc;

        public ServiceTests(Service svc) { _svc = svc; }

        /// <summary>
        /// Distinct folder names per test keep files apart inside the shared HOME.
        /// </summary>
        private string Doc(string folder, string name)
        {
            string path = Path.Combine(_svc.Home, folder, name);
            Service.Docx(path, new[] { "Area $x^2$ end" });
            return path;
        }

        /// <summary>
        /// Percent-encodes paths and titles for query strings, since they contain slashes, spaces
        /// and non-ASCII letters.
        /// </summary>
        private static string E(string s) { return Uri.EscapeDataString(s); }

        [Fact]
        public void StartRegistersTheProtocolLogsAndAnswersPingOptionsAndUnknownPaths()
        {
            // The protocol handler's command is read from values.xml under HOME's registry folder.
            // The expected fragment, with XML-escaped quotes, shows the %1 argument quoted.
            string command = File.ReadAllText(Path.Combine(_svc.Home, ".mono/registry/CurrentUser/software/classes/mercy-math/shell/open/command/values.xml"));
            Assert.Contains("&quot; &quot;%1&quot;</value>", command);
            // The log lands in Temp because TMPDIR points there.
            Assert.Contains("Calling RunHttpServer", File.ReadAllText(Path.Combine(_svc.Temp, "mercy_math_service.log")));
            Assert.Contains("\"status\":\"ok\"", _svc.Get("/ping"));
            int status;
            // A preflight OPTIONS request is answered with 204.
            _svc.Http("OPTIONS", "/convert", null, out status);
            Assert.Equal(204, status);
            Assert.Contains("Not found", _svc.Http("GET", "/no_such_path", null, out status));
            Assert.Equal(404, status);

            // The plug-in's local page sends Origin null; a web page's request is refused.
            Assert.Contains("\"status\":\"ok\"", _svc.Http("GET", "/ping", null, out status, "Origin", "null"));
            // Any other Origin is refused with 403, and so is a cross-site Sec-Fetch-Site header.
            Assert.Contains("Forbidden", _svc.Http("GET", "/ping", null, out status, "Origin", "https://example.org"));
            Assert.Equal(403, status);
            _svc.Http("GET", "/ping", null, out status, "Sec-Fetch-Site", "cross-site");
            Assert.Equal(403, status);
        }

        [Fact]
        public void ConvertTakesTheReportedDocumentAndElseAsksToChooseAFile()
        {
            // After a document is reported, /convert with no file converts it. Once that file is
            // deleted, an unmatched title falls back to the reply that asks for a file choice.
            string doc = Doc("reported", "Reported.docx");
            Assert.Contains("\"success\":true", _svc.Get("/report_doc?file=" + E(doc)));
            Assert.Contains("Reported_DaSuaToan.docx", _svc.Get("/convert?open=false"));
            File.Delete(doc);
            Assert.Contains("Chọn File", _svc.Get("/convert?title=" + E("No such tab - ONLYOFFICE")));
        }

        [Fact]
        public void OpenFileAndShowInFolderReachTheStandInsAndRefuseMissingFiles()
        {
            // Both endpoints pass the path to the stub commands, which log it as "editor <path>"
            // and "explorer /select,<path>". A missing path gets an error message instead.
            string doc = Doc("open", "Opened.docx");
            Assert.Contains("\"success\":true", _svc.Get("/open_file?file=" + E(doc)));
            Assert.True(_svc.StubCalled("editor " + doc));
            Assert.Contains("\"success\":true", _svc.Get("/show_in_folder?file=" + E(doc)));
            Assert.True(_svc.StubCalled("explorer /select," + doc));
            Assert.Contains("File không tồn tại", _svc.Get("/open_file?file=" + E(doc + ".missing")));
            Assert.Contains("File không tồn tại", _svc.Get("/show_in_folder?file=" + E(doc + ".missing")));
        }

        [Fact]
        public void ConvertByPathOpensTheCopyAndOverwriteKeepsABackup()
        {
            // By default the converted copy gets the _DaSuaToan suffix, sits beside the source and
            // is opened. overwrite=true replaces the source and keeps the unconverted original as
            // .bak. The one-second wait checks that open=false leads to no editor call.
            string doc = Doc("lesson", "Lesson.docx");
            string copy = Path.Combine(Path.GetDirectoryName(doc), "Lesson_DaSuaToan.docx");
            Assert.Contains("\"latex_count\":1", _svc.Get("/convert?file=" + E(doc)));
            Assert.Contains("<m:oMath>", Service.DocumentXml(copy));
            Assert.True(_svc.StubCalled("editor " + copy));

            Assert.Contains("\"latex_count\":1", _svc.Get("/convert?overwrite=true&open=false&file=" + E(doc)));
            Assert.Contains("<m:oMath>", Service.DocumentXml(doc));
            Assert.DoesNotContain("<m:oMath>", Service.DocumentXml(doc + ".bak"));
            Thread.Sleep(1000);
            Assert.DoesNotContain("editor " + doc, File.ReadAllText(_svc.StubLog));
        }

        [Fact]
        public void ConvertFindsTheDocumentOfAnEditorTabInDownloads()
        {
            Doc("Downloads", "Bai tap chuong 3.docx");
            string res = _svc.Get("/convert?open=false&title=" + E("Bai tap chuong 3.docx - ONLYOFFICE"));
            Assert.Contains(E(Path.Combine(_svc.Downloads, "Bai tap chuong 3_DaSuaToan.docx")), E(res));

            // A document whose short name stands inside the title is not taken for it.
            Doc("Downloads", "Chuong.docx");
            // Chuong occurs in the title only as lower-case chuong. The reply must still name the
            // Desktop file whose full name matches, which also shows that Desktop under HOME is
            // searched.
            Doc("Desktop", "Bai tap chuong 5.docx");
            res = _svc.Get("/convert?open=false&title=" + E("Bai tap chuong 5.docx - ONLYOFFICE"));
            Assert.Contains(E(Path.Combine(_svc.Home, "Desktop", "Bai tap chuong 5_DaSuaToan.docx")), E(res));
        }

        [Fact]
        public async Task PickAndConvertConvertsTheChosenFileAndReportsACancel()
        {
            // The request blocks until the file dialog closes, so it runs on its own task while
            // keystrokes go to the window found by name. The first round types the path and
            // presses Return; the second presses Escape to cancel.
            string doc = Doc("picked", "Picked.docx");
            var pick = Task.Run(() => _svc.Get("/pick_and_convert"));
            _svc.Shell("xdotool search --sync --name MathType >/dev/null; sleep 1; xdotool type --delay 20 '" + doc + "'; xdotool key Return");
            Assert.Contains("Picked_DaSuaToan.docx", await pick);

            pick = Task.Run(() => _svc.Get("/pick_and_convert"));
            _svc.Shell("xdotool search --sync --name MathType >/dev/null; sleep 1; xdotool key Escape");
            Assert.Contains("\"cancelled\":true", await pick);
        }

        [Fact]
        public void SaveAndOpenAndConvertUploadTakePostedBytes()
        {
            // save_and_open writes the posted bytes unchanged to Downloads, naming the file from
            // the name parameter plus .docx, then opens it. convert_upload converts the upload and
            // opens the _DaSuaToan copy in Downloads.
            byte[] bytes = File.ReadAllBytes(Doc("upload", "Posted.docx"));
            Assert.Contains("\"success\":true", _svc.Post("/save_and_open?name=Saved%20copy", bytes));
            string saved = Path.Combine(_svc.Downloads, "Saved copy.docx");
            Assert.Equal(bytes, File.ReadAllBytes(saved));
            Assert.True(_svc.StubCalled("editor " + saved));

            Assert.Contains("\"latex_count\":1", _svc.Post("/convert_upload?name=Uploaded.docx", bytes));
            Assert.True(_svc.StubCalled("editor " + Path.Combine(_svc.Downloads, "Uploaded_DaSuaToan.docx")));
        }

        [Fact]
        public void ApiOpenFolderShowsFoldersAndFilesAndMissingPathsGiveErrors()
        {
            // A folder path opens the folder and a file path selects the file. Missing paths give
            // a different message on each endpoint.
            string doc = Doc("shown", "Shown.docx");
            string folder = Path.GetDirectoryName(doc);
            Assert.Contains("\"ok\"", _svc.Get("/api/open_folder?path=" + E(folder)));
            Assert.True(_svc.StubCalled("explorer " + folder));
            Assert.Contains("\"ok\"", _svc.Get("/api/open_folder?path=" + E(doc)));
            Assert.True(_svc.StubCalled("explorer /select," + doc));
            Assert.Contains("Path not found", _svc.Get("/api/open_folder?path=" + E(folder + "/none")));
            Assert.Contains("File not found", _svc.Get("/api/open_file?path=" + E(folder + "/none.docx")));
        }

        [Fact]
        public void CommandLineConvertsADocxAndOpensTheResult()
        {
            // Run waits for start.sh to exit, so the copy must already be written when it is read.
            string doc = Doc("cli", "Cli.docx");
            _svc.Run(doc);
            string copy = Path.Combine(Path.GetDirectoryName(doc), "Cli_DaSuaToan.docx");
            Assert.Contains("<m:oMath>", Service.DocumentXml(copy));
            Assert.True(_svc.StubCalled("editor " + copy));
        }
    }
}
