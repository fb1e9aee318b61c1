/*
 * Rewrites the equations in a Word .docx package as Office Math (OMML) so they become native
 * equations. ConvertDocxFile loads the package into memory and decodes each word/embeddings entry
 * that holds an equation stream. OleCfbfReader and the MTEF parser turn that stream into LaTeX,
 * and OmmlCompiler turns the LaTeX into OMML, keyed by the entry's path. Each XML part's
 * relationship ids are then resolved to those paths, so runs holding a matching OLE object, and
 * runs whose text carries delimited LaTeX, can be replaced by compiled OMML before the package is
 * saved. A legacy .doc is first converted to .docx by an external converter and passed back
 * through the same method, and the MtefNode classes render a parsed MTEF tree as LaTeX.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace QuaveNia.MathConverter
{
    internal static class DocxMathConverter
    {
        /// <summary>
        /// Namespace URI bound to the m: prefix, which is added to part roots that lack it so the
        /// inserted OMML elements resolve.
        /// </summary>
        private const string OMML_NS = "http://schemas.openxmlformats.org/officeDocument/2006/math";

        /// <summary>
        /// Probes fixed install locations first, then folders relative to the application base
        /// directory, and returns the first path that exists, or null when none does.
        /// </summary>
        private static string FindX2tPath()
        {
            string[] paths = new string[] {
                @"C:\Program Files\ONLYOFFICE\DesktopEditors\converter\x2t.exe",
                @"C:\Program Files (x86)\ONLYOFFICE\DesktopEditors\converter\x2t.exe",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"ONLYOFFICE\DesktopEditors\converter\x2t.exe"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"converter\x2t.exe"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\converter\x2t.exe"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\..\converter\x2t.exe")
            };
            foreach (string p in paths)
            {
                if (File.Exists(p)) return p;
            }
            return null;
        }

        /// <summary>
        /// Returns a ConvertResult instead of throwing for most failures. A missing input file, an
        /// unreadable file or a corrupt package sets Success to false and an Error message. When
        /// inplace is true the input is overwritten, after a one-time .bak copy; otherwise the
        /// output is outputDocx or a derived name.
        /// </summary>
        public static ConvertResult ConvertDocxFile(string inputDocx, string outputDocx, bool inplace)
        {
            ConvertResult res = new ConvertResult();
            if (!File.Exists(inputDocx))
            {
                res.Success = false;
                res.Error = "Không tìm thấy file: " + inputDocx;
                return res;
            }

            // Xử lý lưu file thông minh: Chống bị kẹt trong thư mục Temp kiểu Blob URL
            string originalDir = Path.GetDirectoryName(inputDocx) ?? "";
            // Outputs are placed in the input's folder unless the input sits under the system temp
            // path or has no folder. For example, a file opened from a browser cache under Temp is
            // saved to the user's Downloads folder, or to the Desktop when Downloads does not
            // exist.
            string targetDir = originalDir;
            if (string.IsNullOrEmpty(targetDir) || targetDir.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase))
            {
                targetDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                if (!Directory.Exists(targetDir)) targetDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            }

            // The longer suffix is removed first so "_GocChuaSua" is stripped whole rather than
            // leaving "ChuaSua" behind after "_Goc" is removed.
            string cleanName = Path.GetFileNameWithoutExtension(inputDocx).Replace("_GocChuaSua", "").Replace("_Goc", "");
            string ext = Path.GetExtension(inputDocx);

            // A ".docx" name does not end with ".doc", so this branch only takes the legacy binary
            // format.
            if (inputDocx.EndsWith(".doc", StringComparison.OrdinalIgnoreCase))
            {
                string x2tPath = FindX2tPath();
                if (!string.IsNullOrEmpty(x2tPath) && File.Exists(x2tPath))
                {
                    // A GUID-named temp file keeps concurrent conversions from colliding. It is
                    // deleted once the recursive call has read it.
                    string tempDocxStr = Path.Combine(Path.GetTempPath(), "mercy_conv_" + Guid.NewGuid().ToString("N") + ".docx");
                    try
                    {
                        ProcessStartInfo psi = new ProcessStartInfo
                        {
                            FileName = x2tPath,
                            Arguments = "\"" + inputDocx + "\" \"" + tempDocxStr + "\"",
                            CreateNoWindow = true,
                            WindowStyle = ProcessWindowStyle.Hidden,
                            UseShellExecute = false
                        };
                        using (Process p = Process.Start(psi))
                        {
                            // The wait is capped at 15 seconds; a converter still running then is
                            // stopped and its partial output removed. The result is checked only by
                            // whether the output file exists.
                            if (p != null && !p.WaitForExit(15000))
                            {
                                try { p.Kill(); p.WaitForExit(); } catch { }
                                try { File.Delete(tempDocxStr); } catch { }
                            }
                        }
                        // Existence of the output is the only success signal, because the exit
                        // code is not inspected.
                        if (File.Exists(tempDocxStr))
                        {
                            // In inplace mode the converted copy keeps the input's name with a
                            // .docx extension, so the .doc itself is left untouched. The recursive
                            // call always runs with inplace false, so the temp file is never
                            // backed up or overwritten.
                            string outP = inplace ? Path.ChangeExtension(inputDocx, ".docx") : string.IsNullOrEmpty(outputDocx) ? Path.Combine(targetDir, cleanName + "_DaSuaToan.docx") : outputDocx;
                            ConvertResult subRes = ConvertDocxFile(tempDocxStr, outP, false);
                            try { File.Delete(tempDocxStr); } catch { }
                            return subRes;
                        }
                    }
                    catch (Exception ex)
                    {
                        res.Success = false;
                        res.Error = "Lỗi khi chuyển đổi file .doc sang .docx: " + ex.Message;
                        return res;
                    }
                }
                else
                {
                    res.Success = false;
                    res.Error = "Tài liệu này là định dạng cũ .doc (Word 97-2003). Vui lòng vào File -> Save copy as -> DOCX (*.docx) để sửa công thức!";
                    return res;
                }
            }

            // The extension of the input is kept in derived names, so "Report_Goc.docx" becomes
            // "Report_DaSuaToan.docx" in the target folder.
            string outputPath = inplace ? inputDocx : (string.IsNullOrEmpty(outputDocx) ? Path.Combine(targetDir, cleanName + "_DaSuaToan" + ext) : outputDocx);

            // Backup an toàn cạnh file gốc
            if (inplace)
            {
                try
                {
                    string backupPath = inputDocx + ".bak";
                    // An existing backup is never replaced, so repeated in-place runs keep the
                    // first untouched copy. A failure to back up is ignored and does not stop the
                    // conversion.
                    if (!File.Exists(backupPath)) File.Copy(inputDocx, backupPath, true);
                }
                catch { }
            }

            // CHỐNG FILE LOCK: Đọc toàn bộ file gốc vào RAM bằng FileShare.ReadWrite
            byte[] originalData;
            try
            {
                // FileShare.ReadWrite allows the read to succeed while another program holds the
                // document open for writing. After this the input file is no longer needed, so the
                // output path may be the same file.
                using (FileStream fs = new FileStream(inputDocx, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (MemoryStream ms = new MemoryStream())
                {
                    fs.CopyTo(ms);
                    originalData = ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                res.Success = false;
                res.Error = "Không thể đọc file Word: " + ex.Message;
                return res;
            }

            try
            {
                using (MemoryStream outMs = new MemoryStream())
                {
                    // The package is edited in a separate in-memory copy so the original bytes are
                    // never modified.
                    outMs.Write(originalData, 0, originalData.Length);
                    outMs.Position = 0;

                    // leaveOpen is true because the archive must be disposed, which writes its
                    // central directory, before outMs.ToArray is taken further down. Reading the
                    // buffer while the archive is still open would produce an incomplete zip.
                    using (ZipArchive archive = new ZipArchive(outMs, ZipArchiveMode.Update, true))
                    {
                        // Maps an embedding's package path to its OMML. The comparer ignores case,
                        // and keys use forward slashes so they match the normalized relationship
                        // targets built per part.
                        Dictionary<string, string> embeddingOmml = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            // Only non-folder entries under word/embeddings/ are tried. Any entry
                            // that is not a compound file, has no "Equation Native" stream or
                            // fails to parse is skipped silently by the empty catch.
                            if (entry.FullName.StartsWith("word/embeddings/", StringComparison.OrdinalIgnoreCase) && !entry.FullName.EndsWith("/"))
                            {
                                try
                                {
                                    byte[] oleData;
                                    using (Stream eStream = entry.Open())
                                    using (MemoryStream eMs = new MemoryStream())
                                    {
                                        eStream.CopyTo(eMs);
                                        oleData = eMs.ToArray();
                                    }
                                    byte[] mtefBytes = OleCfbfReader.ExtractMtefFromOle(oleData);
                                    if (mtefBytes != null)
                                    {
                                        MtefV5Parser parser = new MtefV5Parser(mtefBytes);
                                        MtefNode rootNode = parser.Parse();
                                        // LaTeX stored alongside the equation by the parser is
                                        // preferred over LaTeX rendered from the node tree.
                                        string latex = !string.IsNullOrEmpty(parser.TexInput) ? parser.TexInput : (rootNode != null ? rootNode.ToLatex() : "");
                                        if (!string.IsNullOrEmpty(latex))
                                        {
                                            // An expression that opens with \left\{ and ends with
                                            // \right\} has its last 8 characters, exactly
                                            // "\right\}", swapped for "\right." to leave a
                                            // one-sided brace. For example, "\left\{a\right\}"
                                            // becomes "\left\{a\right.".
                                            if (latex.Contains("\\left\\{") && latex.EndsWith("\\right\\}"))
                                            {
                                                latex = latex.Substring(0, latex.Length - 8) + "\\right.";
                                            }
                                            embeddingOmml[entry.FullName.Replace('\\', '/')] = OmmlCompiler.LatexToOmml(latex);
                                        }
                                    }
                                }
                                catch { }
                            }
                        }

                        List<ZipArchiveEntry> wordXmlEntries = new List<ZipArchiveEntry>();
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            // Relationship parts under word/_rels/ are excluded; every other XML
                            // part under word/, such as the body, headers, footers and notes, is
                            // scanned.
                            if (entry.FullName.StartsWith("word/", StringComparison.OrdinalIgnoreCase) &&
                                entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) &&
                                !entry.FullName.StartsWith("word/_rels/", StringComparison.OrdinalIgnoreCase))
                            {
                                wordXmlEntries.Add(entry);
                            }
                        }

                        foreach (ZipArchiveEntry xmlEntry in wordXmlEntries)
                        {
                            // Strips "word/" to find the part's relationships file. For example,
                            // "word/header1.xml" reads "word/_rels/header1.xml.rels".
                            string partName = xmlEntry.FullName.Substring(5);
                            string relsPath = "word/_rels/" + partName + ".rels";
                            Dictionary<string, string> ridMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            ZipArchiveEntry relsEntry = archive.GetEntry(relsPath);
                            if (relsEntry != null)
                            {
                                string relsXml;
                                using (Stream rs = relsEntry.Open())
                                using (StreamReader rr = new StreamReader(rs, Encoding.UTF8))
                                {
                                    relsXml = rr.ReadToEnd();
                                }
                                Regex relRx = new Regex("<Relationship\\b[^>]*>");
                                foreach (Match relMatch in relRx.Matches(relsXml))
                                {
                                    Match idm = Regex.Match(relMatch.Value, "\\bId=\"([^\"]+)\"");
                                    Match tgm = Regex.Match(relMatch.Value, "\\bTarget=\"([^\"]+)\"");
                                    if (idm.Success && tgm.Success)
                                    {
                                        // Targets are normalized to package paths.
                                        // "embeddings/oleObject1.bin",
                                        // "/word/embeddings/oleObject1.bin" and
                                        // "../embeddings/oleObject1.bin" all become
                                        // "word/embeddings/oleObject1.bin".
                                        string target = tgm.Groups[1].Value.TrimStart('/');
                                        if (target.StartsWith("../", StringComparison.Ordinal)) target = target.Substring(3);
                                        if (!target.StartsWith("word/", StringComparison.OrdinalIgnoreCase)) target = "word/" + target;
                                        ridMap[idm.Groups[1].Value] = target;
                                    }
                                }
                            }

                            string xml;
                            using (Stream s = xmlEntry.Open())
                            using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                            {
                                xml = r.ReadToEnd();
                            }

                            // Set by either replacement pass. Only parts that actually changed are
                            // written back, so other parts keep their original bytes.
                            bool modified = false;

                            if (!xml.Contains("xmlns:m="))
                            {
                                // Adds the declaration only to the root elements of document,
                                // header, footer, footnote and endnote parts. Parts with other
                                // roots are left unchanged.
                                xml = Regex.Replace(xml, "<(w:document|w:hdr|w:ftr|w:footnotes|w:endnotes)\\b", "<$1 xmlns:m=\"" + OMML_NS + "\"");
                            }

                            // 1. Thay OLE Object MTEF bằng OMML
                            xml = Regex.Replace(xml, "<w:r\\b[^>]*>(?:(?!<w:r\\b|<\\/w:r>)[\\s\\S])*?<w:object\\b(?:(?!<\\/w:object>)[\\s\\S])*?<\\/w:object>(?:(?!<w:r\\b|<\\/w:r>)[\\s\\S])*?<\\/w:r>", m =>
                            {
                                string runXml = m.Value;
                                Match oleM = Regex.Match(runXml, "<(?:o:)?OLEObject\\b[^>]*>");
                                if (!oleM.Success) return runXml;
                                
                                Match progM = Regex.Match(oleM.Value, @"\bProgID=""([^""]+)""", RegexOptions.IgnoreCase);
                                string prog = progM.Success ? progM.Groups[1].Value.ToLowerInvariant() : "";
                                // Only objects whose ProgID contains one of the two equation
                                // keywords are replaced. Charts, spreadsheets and other embedded
                                // objects keep their runs.
                                if (!prog.Contains("equation") && !prog.Contains("mathtype")) return runXml;

                                Match ridM = Regex.Match(oleM.Value, @"\br:id=""([^""]+)""");
                                if (!ridM.Success) return runXml;

                                string target;
                                // A run whose relationship id is unknown, or whose target produced
                                // no OMML, is returned unchanged and not counted.
                                if (!ridMap.TryGetValue(ridM.Groups[1].Value, out target)) return runXml;

                                string omml;
                                if (!embeddingOmml.TryGetValue(target, out omml)) return runXml;

                                res.MathtypeCount++;
                                modified = true;
                                return omml;
                            });

                            // 2. Thay thế Công thức LaTeX Plain Text
                            xml = Regex.Replace(xml, @"<w:r\b[^>]*>((?:(?!<w:r\b|</w:r>)[\s\S])*?)</w:r>", m =>
                            {
                                string full = m.Value;
                                string data = m.Groups[1].Value;
                                Match tm = Regex.Match(data, @"<w:t(?:\s+[^>]*)?>([\s\S]*?)</w:t>");
                                if (!tm.Success) return full;

                                string txt = tm.Groups[1].Value;
                                // A cheap check for a delimiter character is made before the full
                                // regex runs.
                                if (!txt.Contains(@"\(") && !txt.Contains(@"\[") && !txt.Contains("$")) return full;
                                if (!LatexRegex.IsMatch(txt)) return full;

                                // The run's formatting is copied into each run built below, so the
                                // text around an equation keeps its font and style.
                                Match rm = Regex.Match(data, @"<w:rPr>[\s\S]*?</w:rPr>");
                                string rpr = rm.Success ? rm.Value : "";
                                StringBuilder sb = new StringBuilder();
                                // Other content of the run (tabs, breaks, further text) stays in runs
                                // of its own before and after the converted text.
                                string head = data.Substring(0, tm.Index), tail = data.Substring(tm.Index + tm.Length);
                                // The properties are removed from the leading content because rpr
                                // is already prepended to every new run. Without this they would
                                // appear twice in the first run.
                                if (rm.Success && rm.Index < tm.Index) head = head.Remove(rm.Index, rm.Length);
                                if (head.Trim().Length > 0) sb.Append(@"<w:r>").Append(rpr).Append(head).Append(@"</w:r>");
                                // Walks the matches left to right, and last marks the end of the
                                // previous match. For example, "Area $x^2$ m" yields a text run
                                // "Area ", the OMML for x^2 and a text run " m".
                                int last = 0;
                                foreach (Match mm in LatexRegex.Matches(txt))
                                {
                                    if (mm.Index > last)
                                    {
                                        string plain = txt.Substring(last, mm.Index - last);
                                        sb.Append(@"<w:r>").Append(rpr).Append(@"<w:t xml:space=""preserve"">").Append(plain).Append(@"</w:t></w:r>");
                                    }
                                    string lx = mm.Value;
                                    string cleanLx = lx;
                                    if (lx.StartsWith(@"\(") || lx.StartsWith(@"\[") || lx.StartsWith("$$"))
                                    {
                                        // Both two-character delimiters are stripped from each
                                        // end. For example, "$$a+b$$" leaves "a+b" and "\(x\)"
                                        // leaves "x".
                                        if (lx.Length >= 4) cleanLx = lx.Substring(2, lx.Length - 4);
                                    }
                                    else if (lx.StartsWith("$") && lx.Length >= 2)
                                    {
                                        // For single dollars one character is removed from each
                                        // end, so "$y$" leaves "y".
                                        cleanLx = lx.Substring(1, lx.Length - 2);
                                    }
                                    // The run text is still XML-escaped, so entities are decoded
                                    // before compiling. Otherwise "&lt;" would reach the LaTeX as
                                    // literal text.
                                    cleanLx = cleanLx.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&amp;", "&");

                                    sb.Append(OmmlCompiler.LatexToOmml(cleanLx));
                                    res.LatexCount++;
                                    modified = true;
                                    last = mm.Index + mm.Length;
                                }
                                if (last < txt.Length)
                                {
                                    string plain = txt.Substring(last);
                                    sb.Append(@"<w:r>").Append(rpr).Append(@"<w:t xml:space=""preserve"">").Append(plain).Append(@"</w:t></w:r>");
                                }
                                // Leftover content of the original run after its w:t, such as a
                                // break, becomes its own run so it is not lost.
                                if (tail.Trim().Length > 0) sb.Append(@"<w:r>").Append(rpr).Append(tail).Append(@"</w:r>");
                                return sb.ToString();
                            });

                            if (modified)
                            {
                                // The entry is opened in Update mode, so the stream is truncated
                                // before writing. Otherwise a shorter new text would leave old
                                // bytes at the end of the part.
                                using (Stream ws = xmlEntry.Open())
                                {
                                    ws.SetLength(0);
                                    byte[] b = Encoding.UTF8.GetBytes(xml);
                                    ws.Write(b, 0, b.Length);
                                }
                            }
                        }
                    }

                    // Lưu file kết quả khi có công thức được sửa hoặc có đường dẫn đầu ra
                    if (res.TotalCount > 0 || !string.IsNullOrEmpty(outputDocx))
                    {
                        try
                        {
                            // If the write throws, for example because the target is locked, one
                            // retry uses a time-stamped name in the target folder. If that also
                            // fails, the outer catch reports the error.
                            File.WriteAllBytes(outputPath, outMs.ToArray());
                        }
                        catch
                        {
                            // Phòng hờ bị kẹt, lưu vào tên mới cải tiến cho chắc ăn
                            outputPath = Path.Combine(targetDir, cleanName + "_DaSuaToan_" + DateTime.Now.ToString("HHmmss") + ext);
                            File.WriteAllBytes(outputPath, outMs.ToArray());
                        }
                        res.OutputFile = outputPath;
                    }
                    // Success is true even when nothing was converted. In that case OutputFile
                    // stays unset unless an explicit output path was given.
                    res.Success = true;
                }
            }
            catch (Exception ex)
            {
                res.Success = false;
                res.Error = "Lỗi xử lý cấu trúc DOCX: " + ex.Message;
            }

            return res;
        }

        /// <summary>
        /// Recognizes four delimiter forms: \(...\), \[...\], $$...$$ and $...$. The bracket forms
        /// may span lines. The single-dollar form needs at least one character and cannot contain a
        /// dollar sign or a line break, so "$$" never matches as an empty inline equation.
        /// </summary>
        private static readonly Regex LatexRegex = new Regex(
            "(\\\\\\([\\s\\S]*?\\\\\\)|\\\\\\[[\\s\\S]*?\\\\\\]|\\$\\$[\\s\\S]*?\\$\\$|\\$[^$\\r\\n]+?\\$)",
            RegexOptions.Compiled);
    }

    /// <summary>
    /// Reads a named stream out of an OLE compound file held in a byte array. It follows the FAT
    /// for regular streams and the mini FAT inside the mini stream for small ones.
    /// </summary>
    internal static class OleCfbfReader
    {
        /// <summary>
        /// Chain values at or above this mark, which include the end-of-chain and free markers, end
        /// every sector chain walk.
        /// </summary>
        private const uint FREESECT = 0xFFFFFFF0;

        /// <summary>
        /// Returns the bytes after the equation object's header, or null when the stream is
        /// missing, shorter than 34 bytes or of another type. The header length comes from the
        /// first two bytes and falls back to 28 when it is out of range.
        /// </summary>
        public static byte[] ExtractMtefFromOle(byte[] data)
        {
            byte[] stream = ExtractStream(data, "Equation Native");
            if (stream == null || stream.Length < 34) return null;
            int headerLength = BitConverter.ToUInt16(stream, 0);
            if (headerLength < 28 || headerLength >= stream.Length) headerLength = 28;
            // The byte after the header must be 5, the version the MtefV5Parser reads.
            int type = stream[headerLength];
            if (type == 5)
            {
                // Skips five bytes, scans to the next zero byte, and starts the returned data two
                // bytes after it. Null is returned if that would reach the end of the stream.
                int pos = headerLength + 5;
                while (pos < stream.Length && stream[pos] != 0) pos++;
                if (pos + 2 >= stream.Length) return null;
                int mtefStart = pos + 2;
                byte[] m = new byte[stream.Length - mtefStart];
                Array.Copy(stream, mtefStart, m, 0, m.Length);
                return m;
            }
            return null;
        }

        private static byte[] ExtractStream(byte[] data, string targetName)
        {
            if (data == null || data.Length < 512) return null;
            // Requires the compound-file signature and at least one 512-byte header. Sector sizes
            // are read as powers of two from the header's shift fields.
            if (data[0] != 0xD0 || data[1] != 0xCF || data[2] != 0x11 || data[3] != 0xE0) return null;
            int ssz = 1 << BitConverter.ToUInt16(data, 30);
            int msz = 1 << BitConverter.ToUInt16(data, 32);
            uint minSz = BitConverter.ToUInt32(data, 56);
            // When the size cutoff field is zero, streams smaller than 4096 bytes are assumed to
            // live in the mini stream.
            if (minSz == 0) minSz = 4096;

            List<uint> fat = new List<uint>();
            // The FAT is built only from the sector list stored in the header, which holds up to
            // 109 entries. Each listed sector contributes ssz/4 chain entries.
            for (int i = 0; i < 109; i++)
            {
                uint fs = BitConverter.ToUInt32(data, 76 + i * 4);
                if (fs >= FREESECT) break;
                byte[] sector = GetSector(data, fs, ssz);
                for (int j = 0; j + 4 <= sector.Length; j += 4) fat.Add(BitConverter.ToUInt32(sector, j));
            }

            // Loads the mini FAT, whose chain is followed through the regular FAT like any other
            // stream.
            uint mfatSec = BitConverter.ToUInt32(data, 60);
            byte[] mfatData = ReadChain(data, mfatSec, ssz, fat);
            uint[] mfat = new uint[mfatData.Length / 4];
            for (int i = 0; i < mfat.Length; i++) mfat[i] = BitConverter.ToUInt32(mfatData, i * 4);

            uint dirSec = BitConverter.ToUInt32(data, 48);
            byte[] dirData = ReadChain(data, dirSec, ssz, fat);

            uint miniStreamStart = FREESECT;
            uint targetStart = FREESECT;
            uint targetSize = 0;
            bool found = false;
            // Directory entries are 128 bytes each. The name length includes the terminating null,
            // hence the minus two, and only stream entries (type 2) and the root entry (type 5)
            // are considered.
            for (int off = 0; off + 128 <= dirData.Length; off += 128)
            {
                int nameSz = BitConverter.ToUInt16(dirData, off + 64);
                byte type = dirData[off + 66];
                if (nameSz >= 2)
                {
                    if (type == 2 || type == 5)
                    {
                        string name = Encoding.Unicode.GetString(dirData, off, nameSz - 2);
                        uint start = BitConverter.ToUInt32(dirData, off + 116);
                        uint size = BitConverter.ToUInt32(dirData, off + 120);
                        // The root entry's start sector begins the mini stream, which holds every
                        // small stream's data.
                        if (type == 5 && miniStreamStart == FREESECT) miniStreamStart = start;
                        if (type == 2 && string.Equals(name, targetName, StringComparison.OrdinalIgnoreCase))
                        {
                            targetStart = start;
                            targetSize = size;
                            found = true;
                        }
                    }
                }
            }
            if (!found) return null;

            // A small stream's start and chain are mini-sector indexes into the mini stream. For
            // example, with 64-byte mini sectors, index 3 starts at byte 192 of the mini stream
            // data.
            if (targetSize < minSz)
            {
                if (miniStreamStart == FREESECT) return null;
                byte[] miniStreamData = ReadChain(data, miniStreamStart, ssz, fat);
                uint resultSize = Math.Min(targetSize, (uint)miniStreamData.Length);
                byte[] result = new byte[resultSize];
                int outPos = 0;
                uint secId = targetStart;
                // The guard bounds the walk to one more step than the mini FAT has entries, so a
                // cyclic chain cannot loop forever.
                int guard = mfat.Length + 1;
                while (outPos < resultSize && secId < FREESECT && guard-- > 0)
                {
                    long off = (long)secId * msz;
                    if (off >= miniStreamData.Length) break;
                    int chunk = (int)Math.Min(msz, Math.Min(resultSize - outPos, miniStreamData.Length - off));
                    Array.Copy(miniStreamData, off, result, outPos, chunk);
                    outPos += chunk;
                    secId = secId < mfat.Length ? mfat[secId] : FREESECT;
                }
                return result;
            }

            byte[] full = ReadChain(data, targetStart, ssz, fat);
            // Full sectors usually run past the stream's true size, so the result is trimmed to
            // that size.
            if (full.Length <= targetSize) return full;
            byte[] exact = new byte[targetSize];
            Array.Copy(full, 0, exact, 0, (int)targetSize);
            return exact;
        }

        private static byte[] GetSector(byte[] data, uint secId, int ssz)
        {
            // Sector 0 begins after the header, which takes one sector, hence the +1. An offset
            // past the data yields an empty array, and the last sector may come back short.
            long o = (long)(secId + 1) * ssz;
            if (o >= data.Length) return new byte[0];
            int n = (int)Math.Min(ssz, data.Length - o);
            byte[] r = new byte[n];
            Array.Copy(data, o, r, 0, n);
            return r;
        }

        /// <summary>
        /// Concatenates the sectors of a chain in order. An invalid start yields an empty array,
        /// and the walk is limited to one more step than the FAT has entries.
        /// </summary>
        private static byte[] ReadChain(byte[] data, uint startSec, int ssz, List<uint> fat)
        {
            if (startSec >= FREESECT) return new byte[0];
            using (MemoryStream ms = new MemoryStream())
            {
                uint sec = startSec;
                int guard = fat.Count + 1;
                while (sec < FREESECT && guard-- > 0)
                {
                    byte[] part = GetSector(data, sec, ssz);
                    ms.Write(part, 0, part.Length);
                    // An index beyond the FAT ends the chain instead of throwing.
                    sec = sec < fat.Count ? fat[(int)sec] : FREESECT;
                }
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Base of the tree built by MtefV5Parser. Each node renders itself and its children as a LaTeX
    /// fragment.
    /// </summary>
    internal abstract class MtefNode
    {
        public abstract string ToLatex();
    }

    internal class MtefTextNode : MtefNode
    {
        public string Text;
        public int Typeface;
        public List<int> Embell;
        public int? MtCode;
        public MtefTextNode(string s, int tf, List<int> embell, int? mtcode)
        { Text = s; Typeface = tf; Embell = embell ?? new List<int>(); MtCode = mtcode; }
        /// <summary>
        /// Chooses the text in this order: a mapped character code, then empty output for codes in
        /// the Unicode Private Use Area (57344 to 63743), then the raw text with LaTeX-special
        /// characters escaped.
        /// </summary>
        public override string ToLatex()
        {
            string text;
            if (MtCode.HasValue && MtefV5Parser.MtCodeLatex.ContainsKey(MtCode.Value))
                text = MtefV5Parser.MtCodeLatex[MtCode.Value];
            else if (MtCode.HasValue && MtCode.Value >= 57344 && MtCode.Value < 63744)
                text = "";
            else
            {
                StringBuilder sb = new StringBuilder();
                foreach (char c in Text)
                {
                    string s;
                    if (MtefV5Parser.LatexSpecial.TryGetValue(c, out s)) sb.Append(s);
                    else sb.Append(c);
                }
                text = sb.ToString();
            }
            // Embellishments wrap in list order, so each later one encloses the earlier. With two
            // embellishments a then b around "x", the result is b's prefix, a's prefix, x, a's
            // suffix and b's suffix.
            foreach (int e in Embell)
            {
                string[] wrap;
                if (MtefV5Parser.EmbellLatex.TryGetValue(e, out wrap)) text = wrap[0] + text + wrap[1];
            }
            return text;
        }
    }

    internal class MtefLineNode : MtefNode
    {
        public List<MtefNode> Items;
        public bool IsNull;
        public MtefLineNode(List<MtefNode> items, bool isNull){ Items = items ?? new List<MtefNode>(); IsNull = isNull; }
        /// <summary>
        /// Concatenates the items' LaTeX with no separators and skips null items.
        /// </summary>
        public override string ToLatex()
        {
            StringBuilder sb = new StringBuilder();
            foreach (MtefNode n in Items)
            {
                if (n != null) sb.Append(n.ToLatex());
            }
            return sb.ToString();
        }
    }

    internal class MtefPileNode : MtefNode
    {
        public List<MtefNode> Lines;
        public MtefPileNode(List<MtefNode> lines){ Lines = lines ?? new List<MtefNode>(); }
        /// <summary>
        /// Empty lines are dropped, and a single remaining line is returned without a wrapper. If
        /// any line contains "&amp;", the lines become a cases environment; otherwise they become a
        /// matrix.
        /// </summary>
        public override string ToLatex()
        {
            List<string> parts = new List<string>();
            foreach (MtefNode l in Lines)
            {
                string s = l != null ? l.ToLatex() : "";
                if (!string.IsNullOrEmpty(s)) parts.Add(s);
            }
            if (parts.Count == 0) return "";
            if (parts.Count == 1) return parts[0];
            bool hasAmp = false;
            foreach (string p in parts) { if (p.Contains("&")) hasAmp = true; }
            if (hasAmp)
            {
                return "\\begin{cases}" + string.Join(" \\\\ ", parts.ToArray()) + "\\end{cases}";
            }
            return "\\begin{matrix}" + string.Join(" \\\\ ", parts.ToArray()) + "\\end{matrix}";
        }
    }

    internal class MtefMatrixNode : MtefNode
    {
        public int Rows, Cols;
        public List<MtefNode> Cells;
        public MtefMatrixNode(int r, int c, List<MtefNode> cells){ Rows = r; Cols = c; Cells = cells ?? new List<MtefNode>(); }
        /// <summary>
        /// Cells are read row-major, and missing or null cells render empty. For example, a 2 by 2
        /// matrix with cells a, b, c gives "\begin{matrix}a &amp; b \\ c &amp; \end{matrix}".
        /// </summary>
        public override string ToLatex()
        {
            List<string> rows = new List<string>();
            for (int r = 0; r < Rows; r++)
            {
                List<string> cols = new List<string>();
                for (int c = 0; c < Cols; c++)
                {
                    int idx = r * Cols + c;
                    cols.Add(idx < Cells.Count && Cells[idx] != null ? Cells[idx].ToLatex() : "");
                }
                rows.Add(string.Join(" & ", cols.ToArray()));
            }
            return "\\begin{matrix}" + string.Join(" \\\\ ", rows.ToArray()) + "\\end{matrix}";
        }
    }
}
