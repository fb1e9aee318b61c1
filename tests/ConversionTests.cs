/*
 * Checks DocxMathConverter on documents built in the test: a docx holding an embedded equation OLE
 * object plus inline LaTeX, and a legacy .doc. The MTEF helpers build the equation's binary
 * records byte by byte, and OleObject wraps them in an OLE compound file with OpenMcdf.
 * Service.Docx packs paragraphs and extra package parts into a docx. Assertions read the converted
 * document.xml with XPath over the math and wordprocessing namespaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using OpenMcdf;
using Xunit;

namespace QuaveNia.MathConverter.Tests
{
    /// <summary>
    /// Shares the "service" collection fixture with the other test classes.
    /// </summary>
    [Collection("service")]
    public class ConversionTests
    {
        private readonly Service _svc;

        public ConversionTests(Service svc) { _svc = svc; }

        // MTEF v5 records: a line, a character (typeface 3, 16-bit code), a template with its slots.
        private static byte[] Line(params byte[][] items) { return Record(new byte[] { 1, 0 }, items); }
        /// <summary>
        /// The character code follows the typeface byte, low byte first, so '∑' (U+2211) is written
        /// as 0x11 then 0x22.
        /// </summary>
        private static byte[] Char(char c) { return new byte[] { 2, 0, 0x83, (byte)c, (byte)(c >> 8) }; }
        private static byte[] Tmpl(byte selector, params byte[][] slots) { return Record(new byte[] { 3, 0, selector, 0, 0 }, slots); }

        private static byte[] Record(byte[] head, byte[][] items)
        {
            // Each record is its header, then its nested items in order, then a 0 byte that ends
            // the record.
            return head.Concat(items.SelectMany(x => x)).Concat(new byte[] { 0 }).ToArray();
        }

        /// <summary>An OLE compound file whose Equation Native stream holds the 28-byte header and the MTEF.</summary>
        private static byte[] OleObject(byte[] mtef)
        {
            // The stream starts with a 2-byte header length of 28; 26 zero bytes complete that
            // header before the MTEF data.
            var native = new List<byte>(BitConverter.GetBytes((ushort)28));
            native.AddRange(new byte[26]);
            native.AddRange(new byte[] { 5, 1, 0, 7, 0 });
            native.AddRange(Encoding.ASCII.GetBytes("DSMT7\0\0"));
            native.AddRange(mtef);
            var ms = new MemoryStream();
            // LeaveOpen keeps the MemoryStream usable after the storage is disposed, and ToArray
            // runs only after both using blocks have closed.
            using (var root = RootStorage.Create(ms, OpenMcdf.Version.V3, StorageModeFlags.LeaveOpen))
            using (var stream = root.CreateStream("Equation Native"))
                stream.Write(native.ToArray(), 0, native.Count);
            return ms.ToArray();
        }

        [Fact]
        public void MathTypeObjectAndLatexTextBecomeEquationsAndTheRestStaysText()
        {
            string dir = Path.Combine(_svc.Home, "mtef");
            string doc = Path.Combine(dir, "Mixed.docx");
            // A template whose slots hold x, i=0 and n, followed by the ∑ character; the
            // assertions expect them as the sum's m:e, m:sub and m:sup.
            byte[] sum = Line(Tmpl(16, Line(Char('x')), Line(Char('i'), Char('='), Char('0')), Line(Char('n')), Char('∑')));
            string rels = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId9\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/oleObject\" Target=\"embeddings/oleObject1.bin\"/></Relationships>";
            // Three paragraphs: the OLE object with its relationship part, text with two inline
            // formulas, and a run mixing a tab, $y$, a break and text. The &lt; is XML-escaped, so
            // the LaTeX sees a < b.
            Service.Docx(doc,
                new[] { "<w:r><w:object><o:OLEObject Type=\"Embed\" ProgID=\"Equation.DSMT4\" ShapeID=\"_x0000_i1025\" ObjectID=\"_1\" r:id=\"rId9\"/></w:object></w:r>", "Area $x^2$ and \\(a &lt; b\\) end", "<w:r><w:tab/><w:t>Then $y$</w:t><w:br/><w:t>kept</w:t></w:r>" },
                Tuple.Create("word/_rels/document.xml.rels", Encoding.UTF8.GetBytes(rels)),
                Tuple.Create("word/embeddings/oleObject1.bin", OleObject(sum)));

            ConvertResult res = DocxMathConverter.ConvertDocxFile(doc, Path.Combine(dir, "Mixed_DaSuaToan.docx"), false);

            Assert.True(res.Success, res.Error);
            Assert.Equal(1, res.MathtypeCount);
            // Three LaTeX formulas, $x^2$, \(a < b\) and $y$, which together with the embedded
            // object give four m:oMath elements.
            Assert.Equal(3, res.LatexCount);
            Assert.Equal(Path.Combine(dir, "Mixed_DaSuaToan.docx"), res.OutputFile);
            var xml = new XmlDocument();
            xml.LoadXml(Service.DocumentXml(res.OutputFile));
            var ns = new XmlNamespaceManager(xml.NameTable);
            ns.AddNamespace("m", "http://schemas.openxmlformats.org/officeDocument/2006/math");
            ns.AddNamespace("w", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
            Assert.Null(xml.SelectSingleNode("//w:object", ns));
            XmlNode nary = xml.SelectSingleNode("//m:oMath/m:nary", ns);
            Assert.Equal("i=0", nary["m:sub"].InnerText);
            Assert.Equal("n", nary["m:sup"].InnerText);
            Assert.Equal("x", nary["m:e"].InnerText);
            Assert.Equal(4, xml.SelectNodes("//m:oMath", ns).Count);
            // The third equation reads a<b, because the parser skips spaces between characters.
            Assert.Equal("a<b", xml.SelectNodes("//m:oMath", ns)[2].InnerText);
            string text = string.Concat(xml.SelectNodes("//w:t", ns).Cast<XmlNode>().Select(t => t.InnerText));
            // Each formula is removed from the text and its surrounding spaces remain, while the
            // tab and the break survive as elements.
            Assert.Equal("Area  and  endThen kept", text);
            Assert.Equal(2, xml.SelectNodes("//w:tab | //w:br", ns).Count);
        }

        [Fact]
        public void DocGoesThroughX2tAndWithoutItAsksForADocx()
        {
            string dir = Path.Combine(_svc.Home, "legacy");
            Service.Docx(Path.Combine(dir, "Legacy.docx"), new[] { "Area $x^2$ end" });
            // Makes a legacy .doc from a generated docx with headless soffice.
            _svc.Shell("cd '" + dir + "' && soffice -env:UserInstallation=file://$HOME/lo --headless --convert-to doc Legacy.docx >/dev/null 2>&1");
            string legacy = Path.Combine(dir, "Legacy.doc");

            // Through the service, the .doc is converted and yields a _DaSuaToan.docx with one
            // LaTeX equation.
            string res = _svc.Get("/convert?open=false&file=" + Uri.EscapeDataString(legacy));
            Assert.Contains("\"latex_count\":1", res);
            Assert.Contains("<m:oMath>", Service.DocumentXml(Path.Combine(dir, "Legacy_DaSuaToan.docx")));

            // Called directly on a .doc, the converter fails, and its error asks for a DOCX copy.
            ConvertResult direct = DocxMathConverter.ConvertDocxFile(legacy, null, false);
            Assert.False(direct.Success);
            Assert.Contains("Save copy as -> DOCX", direct.Error);
        }
    }
}
