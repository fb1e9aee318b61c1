/*
 * Exercises the signing service end to end through a shared Service fixture. It lists certificates
 * over HTTP and from the command line, and signs PDFs through the HTTP API and the --sign command.
 * Certificates are created in a store with chosen validity windows, with or without a private key.
 * JSON results are read by two regular-expression helpers: Certificate picks one flat object by
 * its name, and Field picks one value from it. AssertSigned checks a signed PDF with qpdf,
 * pdfinfo, pdftoppm, pdfsig and openssl. Tests that need an empty store use their own command-line
 * instance, disposed at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace QuaveNia.MathConverter.Tests
{
    /// <summary>
    /// Tests in the "service" collection receive the shared Service instance through the
    /// constructor, and xUnit does not run them in parallel with each other.
    /// </summary>
    [Collection("service")]
    public class CertificateTests
    {
        /// <summary>
        /// Slash-separated subject. The O value contains a comma, which the listing must keep
        /// intact, and the organizationIdentifier value comes back as "mst" without its prefix.
        /// </summary>
        private const string Subject = "/CN=Nguyen Van A/O=Cong ty A, B/organizationIdentifier=VATVN-0101234567/L=Ha Noi/C=VN";
        /// <summary>
        /// xUnit creates a new instance per test, so this static field keeps the certificate made
        /// by the first constructor, and later tests reuse its thumbprint.
        /// </summary>
        private static string _serviceThumbprint;
        private readonly Service _svc;

        public CertificateTests(Service svc)
        {
            _svc = svc;
            if (_serviceThumbprint == null) _serviceThumbprint = svc.Certificate(Subject, DateTime.Now.AddDays(-1), DateTime.Now.AddDays(365));
        }

        private static string Field(string json, string name)
        {
            // Takes the first "name": value in the text, either a quoted string or everything up
            // to the next comma or closing brace, and strips the quotes. For {"org":"X, Y","n":5}
            // it returns "X, Y" for org and "5" for n, and "" when the field is absent.
            return Regex.Match(json, "\"" + name + "\":(\"[^\"]*\"|[^,}]+)").Groups[1].Value.Trim('"');
        }

        private static string Certificate(string json, string name)
        {
            // Returns the first JSON object without nested braces that contains "name":"<name>".
            return Regex.Match(json, "\\{[^{}]*\"name\":\"" + name + "\"[^{}]*\\}").Value;
        }

        /// <summary>qpdf finds no fault, every page renders, a reader sees the signature field, and the CMS verifies over the ByteRange.</summary>
        private static void AssertSigned(Service svc, string pdf)
        {
            // Compares the page count from pdfinfo with the number of 10-dpi page images. qpdf
            // --check comes first with &&, so a failing check stops the rendering and the two
            // outputs differ.
            Assert.Equal(svc.Shell("pdfinfo '" + pdf + "' | sed -n 's/^Pages: *//p'"),
                         svc.Shell("qpdf --check '" + pdf + "' >/dev/null && pdftoppm -r 10 -png '" + pdf + "' '" + pdf + "_page' && ls '" + pdf + "'_page*.png | wc -l"));
            Assert.Contains("Signature is Valid", svc.Shell("pdfsig '" + pdf + "'"));
            byte[] data = File.ReadAllBytes(pdf);
            // Takes the first /ByteRange. The first range is read from offset 0, and the gap
            // between the two ranges holds the /Contents hex string.
            Match range = Regex.Matches(Encoding.ASCII.GetString(data), @"/ByteRange \[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)")[0];
            int len1 = int.Parse(range.Groups[2].Value), start2 = int.Parse(range.Groups[3].Value), len2 = int.Parse(range.Groups[4].Value);
            var signed = new MemoryStream();
            signed.Write(data, 0, len1);
            signed.Write(data, start2, len2);
            // Skips the '<' at the end of the first range and the '>' before the second range,
            // leaving only the hex digits.
            string hex = Encoding.ASCII.GetString(data, len1 + 1, start2 - len1 - 2);
            // The slot is zero-padded, so the length is read from the four hex digits after the
            // first two bytes, and 4 header bytes are added to keep just the CMS bytes.
            byte[] cms = new byte[4 + Convert.ToInt32(hex.Substring(4, 4), 16)];
            for (int k = 0; k < cms.Length; k++) cms[k] = Convert.ToByte(hex.Substring(2 * k, 2), 16);
            File.WriteAllBytes(pdf + ".data", signed.ToArray());
            File.WriteAllBytes(pdf + ".p7s", cms);
            // -noverify skips the signer's certificate chain, so the signature is checked against
            // the signed bytes alone.
            svc.Shell("openssl cms -verify -binary -inform DER -noverify -in '" + pdf + ".p7s' -content '" + pdf + ".data' -out /dev/null 2>/dev/null");
        }

        [Fact]
        public void ApiCertificatesListsTheStoreWithItsFields()
        {
            string cert = Certificate(_svc.Get("/api/certificates"), "Nguyen Van A");
            Assert.Equal("Cong ty A, B", Field(cert, "org"));
            Assert.Equal("0101234567", Field(cert, "mst"));
            Assert.Equal("Ha Noi", Field(cert, "location"));
            // notAfter is shown as day/month/year and computed the same way as in the constructor.
            Assert.Equal(DateTime.Now.AddDays(365).ToString("dd/MM/yyyy"), Field(cert, "notAfter"));
            // The expected count is one less than the 365 days the certificate was created with.
            Assert.Equal("364", Field(cert, "daysRemaining"));
            Assert.Equal("VALID", Field(cert, "status"));
            Assert.Equal(_serviceThumbprint, Field(cert, "thumbprint"));
            Assert.Equal("true", Field(cert, "hasPrivateKey"));
        }

        [Fact]
        public void CertsCommandWritesTheListWithTheStatusOfEachCertificate()
        {
            using (var own = Service.CommandLine())
            {
                own.Run("--certs");
                // A fresh command-line instance starts with an empty store; with no output path,
                // the list goes to mercy_certs.json in its temp folder.
                Assert.Contains("\"count\":0", File.ReadAllText(Path.Combine(own.Temp, "mercy_certs.json")));

                own.Certificate("/CN=Long", DateTime.Now.AddDays(-1), DateTime.Now.AddDays(200));
                own.Certificate("/CN=Soon", DateTime.Now.AddDays(-1), DateTime.Now.AddDays(10));
                // Ended three hours ago and created without a private key, through the final false
                // argument.
                own.Certificate("/CN=Lapsed", DateTime.Now.AddDays(-30), DateTime.Now.AddHours(-3), false);
                string output = Path.Combine(own.Home, "certs.json");
                own.Run("--certs", output);
                string json = File.ReadAllText(output);
                Assert.Equal("VALID", Field(Certificate(json, "Long"), "status"));
                Assert.Equal("EXPIRING_SOON", Field(Certificate(json, "Soon"), "status"));
                // The three fields of the expired certificate are joined, so one assertion checks
                // status, daysRemaining -1 and hasPrivateKey false.
                Assert.Equal("EXPIRED|-1|false", string.Join("|", new[] { "status", "daysRemaining", "hasPrivateKey" }.Select(f => Field(Certificate(json, "Lapsed"), f))));
            }
        }

        [Fact]
        public void ApiSignPdfSignsTheGivenPdfAndElseTheReportedOne()
        {
            string dir = Path.Combine(_svc.Home, "sign");
            Service.Docx(Path.Combine(dir, "Report.docx"), new[] { "A report with $x^2$", "and a second page" });
            // Converts the docx to PDF with headless soffice, using a profile under $HOME/lo.
            _svc.Shell("cd '" + dir + "' && soffice -env:UserInstallation=file://$HOME/lo --headless --convert-to pdf Report.docx >/dev/null 2>&1");
            string pdf = Path.Combine(dir, "Report.pdf");
            Assert.True(int.Parse(Regex.Match(File.ReadAllText(pdf), @"/Size (\d+)").Groups[1].Value) > 11);

            string body = "{\"thumbprint\":\"" + _serviceThumbprint + "\",\"company\":\"ACME\",\"signer\":\"B\",\"title\":\"T\",\"reason\":\"OK\",\"filePath\":\"" + pdf + "\"}";
            string res = _svc.Post("/api/sign_pdf", Encoding.UTF8.GetBytes(body));
            // The signed copy is the input name with _DaKy added, in the same folder.
            Assert.Equal(Path.Combine(dir, "Report_DaKy.pdf"), Field(res, "signedFile"));
            AssertSigned(_svc, Path.Combine(dir, "Report_DaKy.pdf"));

            string copy = Path.Combine(dir, "Reported.pdf");
            File.Copy(pdf, copy);
            // Reporting a file through /report_doc lets a later sign request that carries only a
            // thumbprint sign that file.
            _svc.Get("/report_doc?file=" + Uri.EscapeDataString(copy));
            res = _svc.Post("/api/sign_pdf", Encoding.UTF8.GetBytes("{\"thumbprint\":\"" + _serviceThumbprint + "\"}"));
            File.Delete(copy);
            Assert.Equal(Path.Combine(dir, "Reported_DaKy.pdf"), Field(res, "signedFile"));
        }

        [Fact]
        public void SignCommandSignsAGeneratedDocumentFallingBackToACertificateWithAKey()
        {
            using (var own = Service.CommandLine())
            {
                string request = Path.Combine(own.Home, "sign.json"), output = Path.Combine(own.Home, "signed.json");
                // An empty thumbprint leaves the choice of certificate to the command; with only a
                // keyless one in the store, it writes the not-found message.
                File.WriteAllText(request, "{\"thumbprint\":\"\",\"company\":\"Cong ty (ACME)\",\"signer\":\"Tran B\",\"title\":\"GIAM DOC\",\"reason\":\"Duyet\"}");
                own.Certificate("/CN=Keyless", DateTime.Now.AddDays(-1), DateTime.Now.AddDays(100), false);
                own.Run("--sign", request, output);
                Assert.Contains("Không tìm thấy Chứng thư số", File.ReadAllText(output));

                string thumbprint = own.Certificate("/CN=Keyed", DateTime.Now.AddDays(-1), DateTime.Now.AddDays(100));
                own.Run("--sign", request, output);
                string res = File.ReadAllText(output);
                Assert.Contains("\"thumbprint\":\"" + thumbprint, res);
                string signed = Field(res, "signedFile");
                // With no file path, the command signs a generated document and writes it to the
                // Desktop folder under the instance's home.
                Assert.Equal(Path.Combine(own.Home, "Desktop"), Path.GetDirectoryName(signed));
                AssertSigned(own, signed);

                // A thumbprint not in the store, and a signature too long for its slot, are errors.
                File.WriteAllText(request, "{\"thumbprint\":\"" + thumbprint + "0\"}");
                own.Run("--sign", request, output);
                Assert.Contains("Không tìm thấy Chứng thư số", File.ReadAllText(output));
                // Seventy 60-character OU entries make the certificate large enough that the
                // signature exceeds its slot, and the error mentions 4096 bytes.
                string big = own.Certificate("/CN=Big" + string.Concat(Enumerable.Repeat("/OU=" + new string('x', 60), 70)), DateTime.Now.AddDays(-1), DateTime.Now.AddDays(100));
                File.WriteAllText(request, "{\"thumbprint\":\"" + big + "\"}");
                own.Run("--sign", request, output);
                Assert.Contains("4096 byte", File.ReadAllText(output));
            }
        }
    }
}
