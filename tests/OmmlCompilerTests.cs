/*
 * Checks the LaTeX to OMML translation by compiling small LaTeX strings, parsing the returned
 * markup as XML and asserting on element structure, m:val attributes and inner text. Omml binds
 * the m prefix, which the output's root tag leaves undeclared, so One and Val can query math
 * elements by XPath. Children reports the order of child elements, which is how the tests pin the
 * sequence the OMML schema requires. Each Fact covers one family of constructs, and the last one
 * feeds malformed input only to require that the output still parses.
 */
using System;
using System.Linq;
using System.Xml;
using Xunit;

namespace QuaveNia.MathConverter.Tests
{
    public class OmmlCompilerTests
    {
        /// <summary>
        /// OMML namespace URI. Omml declares it for the m prefix and One registers the same URI, so
        /// the two must agree or every XPath lookup finds nothing.
        /// </summary>
        private const string M = "http://schemas.openxmlformats.org/officeDocument/2006/math";

        /// <summary>
        /// Returns the root m:oMath element. The output must begin with the bare start tag, because
        /// the namespace declaration is added by replacing that exact text. LoadXml throws on
        /// malformed output, and MalformedInputGivesWellFormedOmml relies on that.
        /// </summary>
        private static XmlElement Omml(string latex)
        {
            string xml = OmmlCompiler.LatexToOmml(latex);
            Assert.StartsWith("<m:oMath>", xml);
            var doc = new XmlDocument();
            doc.LoadXml(xml.Replace("<m:oMath>", "<m:oMath xmlns:m=\"" + M + "\">"));
            return doc.DocumentElement;
        }

        /// <summary>
        /// Evaluates the XPath relative to node and fails the test when nothing matches, printing
        /// the node's markup. This lets callers use the result without null checks.
        /// SelectSingleNode returns the first match in document order.
        /// </summary>
        private static XmlNode One(XmlNode node, string xpath)
        {
            var ns = new XmlNamespaceManager(node.OwnerDocument.NameTable);
            ns.AddNamespace("m", M);
            XmlNode found = node.SelectSingleNode(xpath, ns);
            Assert.True(found != null, xpath + " in " + node.OuterXml);
            return found;
        }

        /// <summary>
        /// OMML property elements carry their value in m:val. For example, m:dPr/m:begChr holds the
        /// opening delimiter character there.
        /// </summary>
        private static string Val(XmlNode node, string xpath)
        {
            return One(node, xpath).Attributes["m:val"].Value;
        }

        /// <summary>
        /// Joins child local names with commas, so a fraction gives "num,den". Prefixes are
        /// dropped, and a text child would show as "#text".
        /// </summary>
        private static string Children(XmlNode node)
        {
            return string.Join(",", node.ChildNodes.Cast<XmlNode>().Select(c => c.LocalName));
        }

        [Fact]
        public void FractionsBinomialsAndRadicals()
        {
            // The + stays inside the numerator's text, so m:num reads "a+1" rather than holding
            // separate elements.
            XmlNode f = One(Omml(@"\frac{a+1}{b}"), "m:f");
            Assert.Equal("num,den", Children(f));
            Assert.Equal("a+1", f["m:num"].InnerText);
            Assert.Equal("b", f["m:den"].InnerText);

            // \binom becomes an m:d delimiter wrapping a fraction whose type is noBar.
            XmlNode binom = One(Omml(@"\binom{n}{k}"), "m:d");
            Assert.Equal("(", Val(binom, "m:dPr/m:begChr"));
            Assert.Equal("noBar", Val(binom, "m:e/m:f/m:fPr/m:type"));

            // A plain square root still emits an m:deg element, with degHide set, so both forms
            // keep the radPr,deg,e order.
            XmlNode sqrt = One(Omml(@"\sqrt{x}"), "m:rad");
            Assert.Equal("radPr,deg,e", Children(sqrt));
            Assert.Equal("1", Val(sqrt, "m:radPr/m:degHide"));
            XmlNode cube = One(Omml(@"\sqrt[3]{x}"), "m:rad");
            Assert.Equal("radPr,deg,e", Children(cube));
            Assert.Equal("3", cube["m:deg"].InnerText);
        }

        [Fact]
        public void ScriptsInEitherOrderPrimesAndAMissingBase()
        {
            // Either script order must produce one m:sSubSup with children e,sub,sup, not nested
            // script elements.
            foreach (string latex in new[] { "x_i^2", "x^2_i" })
            {
                XmlNode s = One(Omml(latex), "m:sSubSup");
                Assert.Equal("e,sub,sup", Children(s));
                Assert.Equal("x|i|2", s["m:e"].InnerText + "|" + s["m:sub"].InnerText + "|" + s["m:sup"].InnerText);
            }
            // Two primes collapse into a single double-prime character in the superscript.
            XmlNode prime = One(Omml("f''"), "m:sSup");
            Assert.Equal("″", prime["m:sup"].InnerText);
            // An empty {} group still serves as a base. Its m:e is emitted with no content, and
            // the script attaches to it rather than to the x that follows.
            XmlNode empty = One(Omml(@"{}^{\backprime}x"), "m:sSup");
            Assert.Equal("", empty["m:e"].InnerXml);
            Assert.Equal("‵", empty["m:sup"].InnerText);
            // A script with nothing before it in a group also gets an empty base; this is checked
            // inside a denominator.
            XmlNode den = One(Omml(@"\frac{a}{_{b}}"), "m:f/m:den/m:sSub");
            Assert.Equal("", den["m:e"].InnerXml);
        }

        [Fact]
        public void BigOperatorsTakeTheirLimitsAndTheRestOfTheGroup()
        {
            // With \limits, the scripts become the operator's m:sub and m:sup, and the next term
            // a_i becomes the operand. Its text "ai" joins a_i's base and subscript.
            XmlNode sum = One(Omml(@"\sum\limits_{i=1}^{n} a_i"), "m:nary");
            Assert.Equal("naryPr,sub,sup,e", Children(sum));
            Assert.Equal("∑", Val(sum, "m:naryPr/m:chr"));
            Assert.Equal("i=1|n|ai", sum["m:sub"].InnerText + "|" + sum["m:sup"].InnerText + "|" + sum["m:e"].InnerText);

            // Without scripts, subHide and supHide are set. The operand stops at the closing
            // brace, so only f is in m:e, and + and g follow the m:nary as two top-level runs.
            XmlElement group = Omml(@"{\iint f} + g");
            XmlNode iint = One(group, "m:nary");
            Assert.Equal("∬", Val(iint, "m:naryPr/m:chr"));
            Assert.Equal("1", Val(iint, "m:naryPr/m:subHide"));
            Assert.Equal("1", Val(iint, "m:naryPr/m:supHide"));
            Assert.Equal("f", iint["m:e"].InnerText);
            Assert.Equal("nary,r,r", Children(group));
        }

        [Fact]
        public void FunctionsAndLimits()
        {
            // \lim with a subscript becomes m:func whose name is an m:limLow of lim over x→0. The
            // following fraction becomes the argument.
            XmlNode lim = One(Omml(@"\lim_{x\to 0} \frac{1}{x}"), "m:func");
            Assert.Equal("fName,e", Children(lim));
            XmlNode low = One(lim, "m:fName/m:limLow");
            Assert.Equal("lim|x→0", low["m:e"].InnerText + "|" + low["m:lim"].InnerText);
            One(lim, "m:e/m:f");

            // A superscript on a function name stays inside m:fName with an upright (sty p) run,
            // and the argument is the next token x.
            XmlNode sin = One(Omml(@"\sin^2 x"), "m:func");
            Assert.Equal("p", Val(sin, "m:fName/m:sSup/m:e/m:r/m:rPr/m:sty"));
            Assert.Equal("sin2|x", sin["m:fName"].InnerText + "|" + sin["m:e"].InnerText);
            Assert.Equal("tr", One(Omml(@"\operatorname{tr} A"), "m:func/m:fName").InnerText);
        }

        [Fact]
        public void DelimitersWithAnyPairIncludingAnEmptyOne()
        {
            // Each case lists the LaTeX, the expected begChr and the expected endChr. Both \right.
            // and a missing \right give an empty endChr, and mismatched pairs are kept as written.
            string[][] cases =
            {
                new[] { @"\left( a \right)", "(", ")" }, new[] { @"\left\{ a \right.", "{", "" },
                new[] { @"\left[ a \right)", "[", ")" }, new[] { @"\left\langle a \right\rangle", "⟨", "⟩" },
                new[] { @"\left\lfloor a \right\rceil", "⌊", "⌉" }, new[] { @"\left\| a \right|", "‖", "|" },
                new[] { @"\left( a", "(", "" },
            };
            foreach (string[] c in cases)
            {
                XmlNode d = One(Omml(c[0]), "m:d");
                Assert.Equal(c[1] + "|" + c[2] + "|a", Val(d, "m:dPr/m:begChr") + "|" + Val(d, "m:dPr/m:endChr") + "|" + d["m:e"].InnerText);
            }
            // InnerText ignores attributes, so "(x)" shows that the parentheses come out as text
            // and not as m:d delimiter characters. The sizing commands add no text.
            Assert.Equal("(x)", Omml(@"\big( x \Big)").InnerText);
        }

        [Fact]
        public void AccentsBarsStackedAndNegated()
        {
            // \hat maps to combining circumflex U+0302 and \vec to combining right arrow above
            // U+20D7, both as m:acc characters.
            Assert.Equal("\u0302", Val(Omml(@"\hat{x}"), "m:acc/m:accPr/m:chr"));
            Assert.Equal("\u20D7", Val(Omml(@"\vec v"), "m:acc/m:accPr/m:chr"));
            // Wide constructs use m:groupChr instead of m:acc.
            Assert.Equal("→", Val(Omml(@"\overrightarrow{AB}"), "m:groupChr/m:groupChrPr/m:chr"));
            Assert.Equal("⏟", Val(Omml(@"\underbrace{a+b}"), "m:groupChr/m:groupChrPr/m:chr"));
            Assert.Equal("top", Val(Omml(@"\overline{z}"), "m:bar/m:barPr/m:pos"));
            Assert.Equal("bot", Val(Omml(@"\underline{z}"), "m:bar/m:barPr/m:pos"));
            // \overset puts its second argument in m:e and its first in m:lim.
            XmlNode over = One(Omml(@"\overset{\frown}{AB}"), "m:limUpp");
            Assert.Equal("e,lim", Children(over));
            Assert.Equal("AB|⌢", over["m:e"].InnerText + "|" + over["m:lim"].InnerText);
            Assert.Equal("x", One(Omml(@"\underset{n}{x}"), "m:limLow/m:e").InnerText);
            // \not is applied to the next character by appending combining long solidus overlay
            // U+0338.
            Assert.Equal("=\u0338", Omml(@"\not=").InnerText);
        }

        [Fact]
        public void MatricesCasesAndAlignedRows()
        {
            // The second row holds only c, yet it has two m:e cells, so short rows are padded to
            // the widest row. ChildNodes[0] is mPr, which makes [2] the second row.
            XmlNode p = One(Omml(@"\begin{pmatrix} a & b \\ c \end{pmatrix}"), "m:d");
            Assert.Equal("(", Val(p, "m:dPr/m:begChr"));
            XmlNode m = One(p, "m:e/m:m");
            Assert.Equal("mPr,mr,mr", Children(m));
            Assert.Equal("e,e", Children(m.ChildNodes[2]));
            Assert.Equal("c", m.ChildNodes[2].InnerText);

            // \begin{array} with a column spec still yields an m:m.
            One(Omml(@"\begin{array}{cc} 1 & 2 \end{array}"), "m:m");
            Assert.Equal("|", Val(Omml(@"\begin{vmatrix} a \end{vmatrix}"), "m:d/m:dPr/m:endChr"));

            // cases gives a left brace with an empty closing character, and an m:eqArr with one
            // m:e per row.
            XmlNode cases = One(Omml(@"\begin{cases} x & x>0 \\ -x & x<0 \end{cases}"), "m:d");
            Assert.Equal("{|", Val(cases, "m:dPr/m:begChr") + "|" + Val(cases, "m:dPr/m:endChr"));
            Assert.Equal("e,e", Children(One(cases, "m:e/m:eqArr")));

            // The trailing \\ before \end adds no empty row, and & leaves no text, so "a &= b"
            // reads "a=b".
            XmlNode aligned = One(Omml(@"\begin{aligned} a &= b \\ c &= d \\ \end{aligned}"), "m:eqArr");
            Assert.Equal("a=b|c=d", string.Join("|", aligned.ChildNodes.Cast<XmlNode>().Select(e => e.InnerText)));
        }

        [Fact]
        public void FontCommandsSetRunProperties()
        {
            // \mathbb and \mathcal set m:scr, while \mathbf and \mathrm set m:sty. A single letter
            // needs no braces.
            Assert.Equal("double-struck", Val(Omml(@"\mathbb{R}"), "m:r/m:rPr/m:scr"));
            Assert.Equal("script", Val(Omml(@"\mathcal F"), "m:r/m:rPr/m:scr"));
            Assert.Equal("b", Val(Omml(@"\mathbf{v}"), "m:r/m:rPr/m:sty"));
            Assert.Equal("p", Val(Omml(@"\mathrm{d}x"), "m:r/m:rPr/m:sty"));
            // \text runs carry m:nor and keep their trailing space.
            XmlNode text = One(Omml(@"\text{if } x"), "m:r");
            One(text, "m:rPr/m:nor");
            Assert.Equal("if ", text.InnerText);
        }

        [Fact]
        public void SymbolsSpacingAndUnknownCommands()
        {
            // Each command becomes one character, including \omicron, \sigmaf and the escaped
            // space "\ ".
            Assert.Equal("αο ςΩ≤∞⋮∉", Omml(@"\alpha\omicron\ \sigmaf\Omega\leq\infty\vdots\notin").InnerText);
            // \, gives thin space U+2009 and \quad gives em space U+2003. \! and \displaystyle add
            // no text.
            Assert.Equal("a\u2009b\u2003c", Omml(@"a\,b\quad\!c\displaystyle").InnerText);
            // Escaped specials give their literal character, and \| gives a double bar. A
            // non-ASCII character passes through unchanged.
            Assert.Equal("$%&#_{}‖ϕ", Omml(@"\$\%\&\#\_\{\}\|ϕ").InnerText);
            // An unknown command is not dropped: its name, without the backslash, becomes a run
            // that has an m:sty property.
            XmlNode unknown = One(Omml(@"\foo"), "m:r");
            Assert.Equal("foo", unknown.InnerText);
            One(unknown, "m:rPr/m:sty");
        }

        [Fact]
        public void TextIsEscaped()
        {
            // The raw string is checked because parsing would hide whether < and & were escaped.
            // In the parsed text, the spaces around \& are gone, while \text keeps <&> literally.
            string xml = OmmlCompiler.LatexToOmml(@"a<b \& c>d \text{<&>}");
            Assert.Contains("&lt;", xml);
            Assert.Contains("&amp;", xml);
            Assert.Equal("a<b&c>d<&>", Omml(@"a<b \& c>d \text{<&>}").InnerText);
        }

        [Fact]
        public void MalformedInputGivesWellFormedOmml()
        {
            // The inputs are unclosed and stray braces, dangling scripts, unterminated commands, a
            // lone backslash, a control character and 5000 nested braces. A case passes when
            // Omml's StartsWith and LoadXml both succeed.
            string[] inputs =
            {
                "", "{", "}", "x^", "_", @"\frac{a", @"\sqrt[3", @"\left(", @"\right)", @"\begin{matrix}a&",
                @"\end{cases}", @"a \\ b & c", @"\sum", @"\", "\u0001x", @"\left[ {a \right] }", new string('{', 5000),
            };
            foreach (string latex in inputs) Omml(latex);
        }
    }
}
