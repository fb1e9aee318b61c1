/*
 * Reads the current user's personal certificate store and answers only with hand-built JSON
 * strings. One call lists every certificate with parsed subject fields, an expiry status and a
 * guess at whether its key sits on hardware; the other signs a PDF. Signing picks a certificate by
 * thumbprint, takes an existing PDF or builds a one-page one, and passes the bytes to
 * SignPdfBytes, which appends an incremental update holding a detached CMS signature. Both public
 * methods turn any exception into an error object instead of throwing, and both close the store in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace QuaveNia.MathConverter
{
    public static class MercyDigitalSigner
    {
        /// <summary>
        /// QUÉT KHO CHỨNG THƯ SỐ CẤP NGƯỜI DÙNG — Nhận diện chuẩn cả USB Token, Smartcard & File chữ ký số
        /// </summary>
        public static string GetCertificatesJson()
        {
            // Declared outside the try so finally can close the store even when Open or the loop
            // throws.
            X509Store store = null;
            try
            {
                var list = new List<string>();
                store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);

                foreach (var cert in store.Certificates)
                {
                    if (cert == null) continue;

                    string name = cert.GetNameInfo(X509NameType.SimpleName, false) ?? "";
                    // With false it reads the subject, with true the issuer; an issuer without a
                    // simple name falls back to the full Issuer string.
                    string issuer = cert.GetNameInfo(X509NameType.SimpleName, true) ?? cert.Issuer;
                    
                    // Trích xuất Mã số thuế (MST) trực tiếp từ Subject
                    string mst = "";
                    var mstMatch = Regex.Match(cert.Subject, @"(MST|TIN|OID\.2\.5\.4\.97|UID)\s*[:=]?\s*([0-9A-Z\-]+)", RegexOptions.IgnoreCase);
                    // Example: 'OID.2.5.4.97=VATVN-0101234567' captures 'VATVN-0101234567' and
                    // keeps 0101234567. The first matching key in the Subject wins.
                    if (mstMatch.Success) mst = mstMatch.Groups[2].Value.Replace("VATVN-", "").Trim();

                    // Trích xuất Tổ chức (O), Đơn vị (OU), Địa phương/Tỉnh (L, ST) từ Subject
                    string org = "";
                    // This takes whichever of O or OU appears first in the Subject; a value
                    // holding a comma is written quoted and kept whole.
                    var orgMatch = Regex.Match(cert.Subject, @"(O|OU)\s*=\s*(""[^""]*""|[^,]+)", RegexOptions.IgnoreCase);
                    if (orgMatch.Success) org = orgMatch.Groups[2].Value.Trim().Trim('"');

                    string location = "";
                    // Like org, this takes whichever of L or ST appears first and drops
                    // surrounding quotes.
                    var locMatch = Regex.Match(cert.Subject, @"(L|ST)\s*=\s*(""[^""]*""|[^,]+)", RegexOptions.IgnoreCase);
                    if (locMatch.Success) location = locMatch.Groups[2].Value.Trim().Trim('"');

                    // Two stages decide isToken: first the key container's flags and provider
                    // name, then, only if that gave false, keywords in the subject and issuer.
                    bool isToken = false;
                    
                    // 1. KIỂM TRA CSP CONTAINER (Nhà cung cấp Provider / Hardware)
                    try
                    {
                        if (cert.HasPrivateKey)
                        {
                            // Only keys exposed through the CSP interface are inspected; for other
                            // key types rsaCsp is null. Any exception while reading the key is
                            // swallowed by the empty catch, and stage one then leaves isToken
                            // false.
                            var rsaCsp = cert.PrivateKey as ICspAsymmetricAlgorithm;
                            if (rsaCsp != null && rsaCsp.CspKeyContainerInfo != null)
                            {
                                var info = rsaCsp.CspKeyContainerInfo;
                                isToken = info.HardwareDevice || info.Removable;
                                
                                if (!isToken && !string.IsNullOrEmpty(info.ProviderName))
                                {
                                    string pName = info.ProviderName.ToLowerInvariant();
                                    if (pName.Contains("token") || pName.Contains("smart card") || 
                                        pName.Contains("card") || pName.Contains("etoken") || 
                                        pName.Contains("safenet") || pName.Contains("viettel") || 
                                        pName.Contains("vnpt") || pName.Contains("misa") ||
                                        pName.Contains("fpt") || pName.Contains("bkav") ||
                                        pName.Contains("watchdata"))
                                    {
                                        isToken = true;
                                    }
                                }
                            }
                        }
                    }
                    catch { }

                    // 2. KIỂM TRA CHUỖI SUBJECT / ISSUER (Nhận diện việc cắm USB trực tiếp của VIETTEL-CA)
                    if (!isToken)
                    {
                        // Subject and issuer are joined and lower-cased so one keyword pass covers
                        // both; a keyword found anywhere, even inside a longer word, counts.
                        string subjInfo = (cert.Subject + " " + cert.Issuer).ToLowerInvariant();
                        if (subjInfo.Contains("token") || subjInfo.Contains("smartcard") || subjInfo.Contains("usb") ||
                            subjInfo.Contains("viettel-ca") || subjInfo.Contains("vnpt-ca") || subjInfo.Contains("misa") ||
                            subjInfo.Contains("fpt-ca") || subjInfo.Contains("bkav-ca") || subjInfo.Contains("ca2") ||
                            subjInfo.Contains("smartsign") || subjInfo.Contains("vina-ca") || subjInfo.Contains("trustca") ||
                            subjInfo.Contains("easyca") || subjInfo.Contains("fastca"))
                        {
                            isToken = true;
                        }
                    }

                    // Floor of the time left against local now: 10.5 days gives 10 and
                    // EXPIRING_SOON, 31.2 gives 31 and VALID, 0.2 days past gives -1 and EXPIRED.
                    // Exactly 30 still counts as expiring soon.
                    int days = (int)Math.Floor((cert.NotAfter - DateTime.Now).TotalDays);
                    string status = "VALID";
                    if (days < 0) status = "EXPIRED";
                    else if (days <= 30) status = "EXPIRING_SOON";

                    // Doubled braces are literal braces. JsonEscape supplies the quotes for each
                    // text value, while daysRemaining and the two booleans are written bare as
                    // JSON numbers and literals.
                    string item = string.Format(
                        "{{\"subject\":{0},\"name\":{1},\"org\":{2},\"mst\":{3},\"location\":{4},\"issuer\":{5},\"issuerName\":{6},\"notBefore\":{7},\"notAfter\":{8},\"daysRemaining\":{9},\"status\":{10},\"thumbprint\":{11},\"serialNumber\":{12},\"hasPrivateKey\":{13},\"isToken\":{14}}}",
                        Program.JsonEscape(cert.Subject),
                        Program.JsonEscape(name),
                        Program.JsonEscape(org),
                        Program.JsonEscape(mst),
                        Program.JsonEscape(location),
                        Program.JsonEscape(cert.Issuer),
                        Program.JsonEscape(issuer),
                        Program.JsonEscape(cert.NotBefore.ToString("dd/MM/yyyy")),
                        Program.JsonEscape(cert.NotAfter.ToString("dd/MM/yyyy")),
                        days,
                        Program.JsonEscape(status),
                        Program.JsonEscape(cert.Thumbprint),
                        Program.JsonEscape(cert.SerialNumber),
                        cert.HasPrivateKey ? "true" : "false",
                        isToken ? "true" : "false"
                    );
                    list.Add(item);
                }

                // An empty store gives count 0 and an empty array.
                return "{\"status\":\"ok\",\"count\":" + list.Count + ",\"certificates\":[" + string.Join(",", list.ToArray()) + "]}";
            }
            catch (Exception ex)
            {
                // Any failure discards the partial list and returns only the exception message.
                return "{\"status\":\"error\",\"error\":" + Program.JsonEscape(ex.Message) + "}";
            }
            finally
            {
                // Close errors are swallowed so they cannot replace the result being returned.
                if (store != null) try { store.Close(); } catch { }
            }
        }

        /// <summary>
        /// CHỮ KÝ SỐ FILE PDF — PAdES PDF (Nghị định 30)
        /// </summary>
        public static string SignPdfDocument(string thumbprint, string company, string signerName, string title, string reason, string stampBase64, string targetFile = null)
        {
            X509Store store = null;
            try
            {
                store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);

                X509Certificate2 cert = null;
                foreach (var c in store.Certificates)
                {
                    // Compared ignoring case, so a lower-case thumbprint from the caller still
                    // matches; the first match ends the search.
                    if (string.Equals(c.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase))
                    {
                        cert = c;
                        break;
                    }
                }

                // Only when no thumbprint is given, the first certificate with a private key is
                // used; the response returns the thumbprint actually used. A thumbprint that is
                // not in the store is an error.
                if (cert == null && string.IsNullOrEmpty(thumbprint))
                {
                    foreach (var c in store.Certificates)
                    {
                        if (c.HasPrivateKey) { cert = c; break; }
                    }
                }

                // Reached when a given thumbprint is absent, or when no thumbprint was given and
                // no certificate has a private key.
                if (cert == null) return "{\"status\":\"error\",\"error\":\"Không tìm thấy Chứng thư số hợp lệ có khóa bí mật!\"}";

                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                
                string docPath = "";
                byte[] pdfBytes;

                // Nếu có targetFile (Ký trực tiếp vào văn bản Word/Excel/PDF vừa chuyển đổi)
                if (!string.IsNullOrEmpty(targetFile) && System.IO.File.Exists(targetFile) && targetFile.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    // Only an existing file ending in .pdf is signed; a missing, empty or non-PDF
                    // target falls through to the generated document.
                    pdfBytes = System.IO.File.ReadAllBytes(targetFile);
                    // Ký tạo bản mới để lưu cả 2 (Original & Signed)
                    string dir = System.IO.Path.GetDirectoryName(targetFile);
                    string fileBase = System.IO.Path.GetFileNameWithoutExtension(targetFile);
                    // The signed copy sits beside the source, so report.pdf becomes
                    // report_DaKy.pdf. The source is only read, and an existing file with the
                    // copy's name is overwritten.
                    docPath = System.IO.Path.Combine(dir, fileBase + "_DaKy.pdf");
                }
                else
                {
                    // Nếu không có file mục tiêu, tự sinh văn bản mẫu mới
                    pdfBytes = CreateDocumentPdf(company, signerName, title, reason);
                    // Generated documents go to the Desktop under a local timestamp with second
                    // resolution.
                    docPath = System.IO.Path.Combine(desktop, "VanBan_QuaveNia_DaKy_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".pdf");
                }

                // Signing happens in memory and the file is written only afterwards, so a signing
                // error leaves no output file.
                byte[] signedPdf = SignPdfBytes(pdfBytes, cert, reason, company);
                System.IO.File.WriteAllBytes(docPath, signedPdf);

                // signerName in the reply comes from the certificate subject; the signerName
                // argument feeds only the generated document.
                return string.Format("{{\"status\":\"ok\",\"signedFile\":{0},\"signedFileName\":{1},\"signerName\":{2},\"thumbprint\":{3}}}",
                    Program.JsonEscape(docPath),
                    Program.JsonEscape(System.IO.Path.GetFileName(docPath)),
                    Program.JsonEscape(cert.GetNameInfo(X509NameType.SimpleName, false)),
                    Program.JsonEscape(cert.Thumbprint));
            }
            catch (Exception ex)
            {
                return "{\"status\":\"error\",\"error\":" + Program.JsonEscape(ex.Message) + "}";
            }
            finally
            {
                if (store != null) try { store.Close(); } catch { }
            }
        }

        /// <summary>
        /// Builds a single-page PDF as ASCII text, with fixed defaults for an empty company, signer
        /// or title. Each Td moves relative to the previous line.
        /// </summary>
        private static byte[] CreateDocumentPdf(string company, string signer, string title, string reason)
        {
            if (string.IsNullOrEmpty(company)) company = "DEMO COMPANY";
            if (string.IsNullOrEmpty(signer)) signer = "Nguyen Van A";
            if (string.IsNullOrEmpty(title)) title = "GIAM DOC";
            
            // Parentheses are stripped from the inserted values so they cannot end a PDF string
            // literal early; the xref offsets, startxref and /Length are counted from the text.
            string content = "BT\n/F1 15 Tf\n130 780 Td (CONG HOA XA HOI CHU NGHIA VIET NAM) Tj\n/F1 12 Tf\n0 -22 Td (Doc lap - Tu do - Hanh phuc) Tj\n/F1 13 Tf\n-80 -45 Td (" + company.Replace("(", "").Replace(")", "") + ") Tj\n/F1 12 Tf\n0 -28 Td (VAN BAN XAC NHAN VA BAN HANH DIEN TU) Tj\n/F1 10 Tf\n0 -35 Td (Can cu Luat Giao dich dien tu va Nghi dinh 30/2020/ND-CP ve cong tac van thu.) Tj\n/F1 10 Tf\n0 -20 Td (Van ban nay da duoc kiem tra toan ven va chung thuc chu ky so dien tu hop phap.) Tj\n/F1 12 Tf\n180 -160 Td (" + title.Replace("(", "").Replace(")", "") + ") Tj\n/F1 12 Tf\n0 -50 Td (" + signer.Replace("(", "").Replace(")", "") + ") Tj\n/F1 9 Tf\n-40 -20 Td ([DA KY SO DIEN TU - CHUAN PAdES / NGHI DINH 30]) Tj\nET";
            // Object 5 is written before object 4; the xref loop finds objects by searching, so
            // their order in the text does not matter.
            string pdf = "%PDF-1.4\n1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n2 0 obj\n<< /Type /Pages /Kids [3 0 R] /Count 1 >>\nendobj\n3 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>\nendobj\n5 0 obj\n<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold >>\nendobj\n4 0 obj\n<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream\nendobj\n";
            var xref = new StringBuilder("xref\n0 6\n0000000000 65535 f \n");
            // Each offset is the index of '\n n 0 obj\n' plus one to skip the newline. Object 1
            // follows the nine-character header line, giving 0000000009; every entry line is 20
            // bytes.
            for (int n = 1; n <= 5; n++) xref.Append((pdf.IndexOf("\n" + n + " 0 obj\n", StringComparison.Ordinal) + 1).ToString("D10")).Append(" 00000 n \n");
            // pdf.Length is read before the += stores its result, so startxref holds the offset
            // where the xref table begins.
            pdf += xref + "trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n" + pdf.Length + "\n%%EOF\n";
            // ASCII gives one byte per character, so the counted offsets and /Length match byte
            // positions; any non-ASCII input character becomes '?'.
            return Encoding.ASCII.GetBytes(pdf);
        }

        /// <summary>
        /// Returns the original bytes unchanged, followed by an update that reserves a fixed hex
        /// gap for the signature and leaves that gap out of the signed byte ranges.
        /// </summary>
        private static byte[] SignPdfBytes(byte[] origPdf, X509Certificate2 cert, string reason, string company)
        {
            // The update joins the original: its objects take the numbers from the one the
            // original trailer gives as /Size, and its trailer carries the original /Root and
            // /Prev. The catalog is written again with an /AcroForm whose signature field holds
            // the signature.
            string orig = Encoding.GetEncoding(28591).GetString(origPdf);
            // Code page 28591 maps each byte to one character and back, so string indices are byte
            // offsets into origPdf.
            int sx = orig.LastIndexOf("startxref", StringComparison.Ordinal);
            // The first digits after the last startxref give the offset of the newest
            // cross-reference section, later written as /Prev.
            string prev = Regex.Match(orig.Substring(sx + 9), @"\d+").Value;
            string trailer = orig.Substring(0, sx);
            int tr = trailer.LastIndexOf("trailer", StringComparison.Ordinal);
            // Without a trailer keyword, the dictionary is read from the object at offset prev, as
            // with a cross-reference stream.
            trailer = trailer.Substring(tr >= 0 ? tr : int.Parse(prev));
            // Example: /Size 6 makes the signature object 6 and its widget 7, and the new trailer
            // declares /Size 8.
            int objNum = int.Parse(Regex.Match(trailer, @"/Size\s+(\d+)").Groups[1].Value);
            string root = Regex.Match(trailer, @"/Root\s+(\d+\s+\d+\s+R)").Groups[1].Value;
            string[] rootId = Regex.Split(root, @"\s+");
            // The lookbehind keeps '1 0 obj' from matching inside '11 0 obj'. The last match is
            // the newest revision of the catalog, and group 1 stops before the closing >> that
            // precedes endobj.
            MatchCollection catalogs = Regex.Matches(orig, @"(?<!\d)" + rootId[0] + @"\s+" + rootId[1] + @"\s+obj\s*([\s\S]*?)>>\s*endobj");
            if (catalogs.Count == 0) throw new InvalidOperationException("Không tìm thấy Catalog của file PDF");
            string catalog = catalogs[catalogs.Count - 1].Groups[1].Value;
            // With an existing form, the widget reference goes to the front of /Fields; otherwise
            // a form dictionary is appended, and the closing >> is added back when the catalog is
            // written.
            catalog = catalog.Contains("/AcroForm") ? Regex.Replace(catalog, @"/Fields\s*\[", "/Fields [" + (objNum + 1) + " 0 R ")
                : catalog + "/AcroForm << /Fields [" + (objNum + 1) + " 0 R] /SigFlags 3 >> ";

            using (var ms = new System.IO.MemoryStream())
            {
                ms.Write(origPdf, 0, origPdf.Length);
                // Offset of the newline before the signature object; its xref entry is one byte
                // on, and the ByteRange rewrite counts from here, so nothing may be written
                // between these two points.
                long objOffset = ms.Position;

                int sigHexLen = 8192;
                string placeholderContentsHex = new string('0', sigHexLen);

                string objStr = "\n" + objNum + " 0 obj\n" +
                    "<< /Type /Sig /Filter /Adobe.PPKLite /SubFilter /adbe.pkcs7.detached /M (D:" + DateTime.Now.ToString("yyyyMMddHHmmss+07'00'") +
                    ") /Name (" + (cert.GetNameInfo(X509NameType.SimpleName, false) ?? company) +
                    ") /Reason (" + (reason ?? "Xac nhan van ban dien tu Nghi dinh 30") + ") /Location (Ha Noi, Viet Nam) " +
                    "/ByteRange [ 0 ";
                
                // Three ten-digit zero fields hold the place of the ByteRange numbers, so the real
                // values can later be written over them without changing any length.
                string placeholderByteRange = "0000000000 0000000000 0000000000 ] " +
                    "/Contents <";

                byte[] objPrefixBytes = Encoding.ASCII.GetBytes(objStr + placeholderByteRange);
                ms.Write(objPrefixBytes, 0, objPrefixBytes.Length);

                // hexStart is just after '<', and hexEnd is where '>' will go.
                long hexStart = ms.Position;
                byte[] hexPlaceholder = Encoding.ASCII.GetBytes(placeholderContentsHex);
                ms.Write(hexPlaceholder, 0, hexPlaceholder.Length);
                long hexEnd = ms.Position;

                string objSuffix = "> >>\nendobj\n";
                // Each offset is the stream position plus the suffix built so far; this holds
                // because every suffix character becomes one byte.
                long fieldOffset = ms.Position + objSuffix.Length;
                objSuffix += (objNum + 1) + " 0 obj\n<< /Type /Annot /Subtype /Widget /FT /Sig /T (Signature" + objNum + ") /V " + objNum + " 0 R /F 132 /Rect [0 0 0 0] >>\nendobj\n";
                long catalogOffset = ms.Position + objSuffix.Length;
                objSuffix += rootId[0] + " " + rootId[1] + " obj\n" + catalog + ">>\nendobj\n";
                long xrefOffset = ms.Position + objSuffix.Length;
                // Three subsections: the free head entry, objects objNum and objNum+1, and the
                // catalog under its original number with its generation padded to five digits.
                objSuffix += "xref\n" +
                    "0 1\n0000000000 65535 f \n" +
                    objNum + " 2\n" + (objOffset + 1).ToString("D10") + " 00000 n \n" + fieldOffset.ToString("D10") + " 00000 n \n" +
                    rootId[0] + " 1\n" + catalogOffset.ToString("D10") + " " + int.Parse(rootId[1]).ToString("D5") + " n \n" +
                    "trailer\n<< /Size " + (objNum + 2) + " /Root " + root + " /Prev " + prev + " >>\nstartxref\n" +
                    xrefOffset + "\n%%EOF\n";

                // Latin-1 rather than ASCII, so catalog bytes above 127 are written back
                // unchanged.
                byte[] suffixBytes = Encoding.GetEncoding(28591).GetBytes(objSuffix);
                ms.Write(suffixBytes, 0, suffixBytes.Length);

                long eof = ms.Length;
                // With hexStart 1200, '<' sits at 1199, so range one covers 0..1198 with length
                // 1199. hexEnd is 9392, where '>' sits, so range two starts at 9393 and runs to
                // the end.
                long p1Len = hexStart - 1;
                long p2Start = hexEnd + 1;
                long p2Len = eof - p2Start;

                // Width 10 left-pads each number with spaces to the placeholder's ten characters,
                // so the byte count stays the same and no later offset moves.
                string byteRangeStr = string.Format("{0,10} {1,10} {2,10} ] /Contents <", p1Len, p2Start, p2Len);
                byte[] byteRangeBytes = Encoding.ASCII.GetBytes(byteRangeStr);

                // The numbers are written just past the '/ByteRange [ 0 ' text, measured from
                // objOffset.
                ms.Seek(objOffset + Encoding.ASCII.GetBytes(objStr).Length, System.IO.SeekOrigin.Begin);
                ms.Write(byteRangeBytes, 0, byteRangeBytes.Length);

                byte[] finalPdf = ms.ToArray();
                // The signed data is the two ranges joined; the hex placeholder lies outside both,
                // so it can be filled after signing.
                byte[] dataToHash = new byte[p1Len + p2Len];
                Array.Copy(finalPdf, 0, dataToHash, 0, p1Len);
                Array.Copy(finalPdf, p2Start, dataToHash, p1Len, p2Len);

                var contentInfo = new ContentInfo(dataToHash);
                // true makes the CMS detached: the PDF bytes are hashed but not embedded.
                var signedCms = new SignedCms(contentInfo, true);
                var signer = new CmsSigner(cert);
                signer.DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1");
                // silent false lets the key's provider show a PIN or confirmation prompt.
                signedCms.ComputeSignature(signer, false);

                byte[] signature = signedCms.Encode();
                StringBuilder sigHex = new StringBuilder();
                foreach (byte b in signature) sigHex.Append(b.ToString("X2"));

                // The hex must fill the reserved 8192 characters exactly so no offset moves; an
                // encoded signature longer than 4096 bytes does not fit and is an error.
                if (sigHex.Length > sigHexLen) throw new InvalidOperationException("Chữ ký số dài hơn " + sigHexLen / 2 + " byte, không vừa chỗ dành sẵn trong PDF");
                // Trailing zeros fill the rest of the reserved space.
                string paddedSig = sigHex.ToString().PadRight(sigHexLen, '0');
                byte[] sigBytes = Encoding.ASCII.GetBytes(paddedSig);

                ms.Seek(hexStart, System.IO.SeekOrigin.Begin);
                // Overwriting the placeholder in place with exactly 8192 bytes keeps every offset
                // and both signed ranges as computed.
                ms.Write(sigBytes, 0, sigBytes.Length);

                return ms.ToArray();
            }
        }
    }
}
