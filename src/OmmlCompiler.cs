/*
 * Translates a LaTeX math string into Office Math Markup text in a single recursive-descent pass,
 * writing m:-prefixed elements without declaring the namespace. LatexToOmml wraps the Parser's
 * output in one m:oMath; if parsing throws, it falls back to the whole source as one upright run.
 * Static tables map command names to characters, run properties or element kinds. The string
 * helpers Run, El, Val, Delimited and Scripted assemble the XML and escape text and attribute
 * values. The Parser moves one cursor forward through the source, and each parse method returns a
 * fragment. Stop flags tell a sequence which closer ends it, so the caller that opened that
 * construct can consume the closer.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace QuaveNia.MathConverter
{
    /// <summary>
    /// Compiles LaTeX math into one Office Math element (m:oMath) with the m: prefix.
    /// </summary>
    internal static class OmmlCompiler
    {
        public static string LatexToOmml(string latex)
        {
            // A null input is treated as empty, which yields "<m:oMath></m:oMath>" rather than an
            // exception.
            latex = latex ?? "";
            // The catch below is reached by any exception thrown while parsing, not only by the
            // depth limit.
            try
            {
                // Worked example: in "x^2", x becomes a run, then the caret takes that last atom
                // as its base, giving <m:oMath><m:sSup><m:e>x run</m:e><m:sup>2
                // run</m:sup></m:sSup></m:oMath>.
                return "<m:oMath>" + new Parser(latex).ParseAll() + "</m:oMath>";
            }
            catch
            {
                // Nesting deeper than the parser allows keeps the source as plain text.
                return "<m:oMath>" + Run(latex, Upright) + "</m:oMath>";
            }
        }

        /// <summary>
        /// Run properties for plain upright style, used for function names, unrecognised command
        /// names and the fallback.
        /// </summary>
        private const string Upright = "<m:rPr><m:sty m:val=\"p\"/></m:rPr>";
        /// <summary>
        /// Run properties marking normal text, used by the text commands so their content is not
        /// laid out as math.
        /// </summary>
        private const string NormalText = "<m:rPr><m:nor/></m:rPr>";

        /// <summary>
        /// Maps command names to characters, built by Table from space-separated pairs. The last
        /// pairs cover escaped punctuation: "\{" reads as the command "{" and maps to "{", and "\|"
        /// maps to ‖. The C# literal "\\" after backslash is a single backslash character.
        /// </summary>
        private static readonly Dictionary<string, string> Symbols = Table(
            "alpha α beta β gamma γ delta δ epsilon ϵ varepsilon ε zeta ζ eta η theta θ vartheta ϑ iota ι kappa κ " +
            "varkappa ϰ lambda λ mu μ nu ν xi ξ omicron ο pi π varpi ϖ rho ρ varrho ϱ sigma σ varsigma ς sigmaf ς " +
            "tau τ upsilon υ phi ϕ varphi φ chi χ psi ψ omega ω Alpha Α Beta Β Gamma Γ Delta Δ Epsilon Ε Zeta Ζ " +
            "Eta Η Theta Θ Iota Ι Kappa Κ Lambda Λ Mu Μ Nu Ν Xi Ξ Omicron Ο Pi Π Rho Ρ Sigma Σ Tau Τ Upsilon Υ " +
            "Phi Φ Chi Χ Psi Ψ Omega Ω " +
            "pm ± mp ∓ times × div ÷ cdot ⋅ ast ∗ star ⋆ circ ∘ bullet ∙ neq ≠ ne ≠ approx ≈ equiv ≡ leq ≤ le ≤ " +
            "geq ≥ ge ≥ leqslant ⩽ geqslant ⩾ ll ≪ gg ≫ lt < gt > in ∈ notin ∉ ni ∋ subset ⊂ supset ⊃ subseteq ⊆ " +
            "supseteq ⊇ subsetneqq ⫋ cap ∩ cup ∪ varnothing ∅ emptyset ∅ infty ∞ partial ∂ nabla ∇ angle ∠ " +
            "perp ⊥ parallel ∥ to → rightarrow → leftarrow ← gets ← leftrightarrow ↔ Rightarrow ⇒ Leftarrow ⇐ " +
            "Leftrightarrow ⇔ longrightarrow ⟶ longleftarrow ⟵ Longrightarrow ⟹ Longleftarrow ⟸ " +
            "Longleftrightarrow ⟺ iff ⟺ implies ⟹ mapsto ↦ uparrow ↑ downarrow ↓ updownarrow ↕ forall ∀ " +
            "exists ∃ neg ¬ lnot ¬ wedge ∧ land ∧ vee ∨ lor ∨ therefore ∴ because ∵ cong ≅ sim ∼ simeq ≃ " +
            "propto ∝ triangle △ backprime ‵ prime ′ frown ⌢ smile ⌣ backslash \\ mid ∣ setminus ∖ colon : " +
            "ldots … dots … cdots ⋯ vdots ⋮ ddots ⋱ degree ° langle ⟨ rangle ⟩ lfloor ⌊ rfloor ⌋ lceil ⌈ " +
            "rceil ⌉ llbracket ⟦ rrbracket ⟧ lbrace { rbrace } vert | lvert | rvert | Vert ‖ lVert ‖ rVert ‖ " +
            "oplus ⊕ otimes ⊗ odot ⊙ hbar ℏ ell ℓ aleph ℵ $ $ % % & & # # _ _ { { } } | ‖");

        /// <summary>
        /// Maps spacing commands to space characters. "\!" maps to empty, which ParseCommand turns
        /// into no output at all. "\ " keeps an ordinary space, which Run preserves.
        /// </summary>
        private static readonly Dictionary<string, string> Spaces = new Dictionary<string, string> {
            { ",", "\u2009" }, { ":", "\u205F" }, { ">", "\u205F" }, { ";", "\u2004" }, { " ", " " },
            { "quad", "\u2003" }, { "qquad", "\u2003\u2003" }, { "enspace", "\u2002" }, { "!", "" },
        };

        /// <summary>
        /// Large operators. ParseCommand places limits beside the four integral signs and above and
        /// below the others.
        /// </summary>
        private static readonly Dictionary<string, string> BigOps = Table(
            "sum ∑ prod ∏ coprod ∐ int ∫ iint ∬ iiint ∭ oint ∮ bigcup ⋃ bigcap ⋂ bigoplus ⨁ bigotimes ⨂ bigvee ⋁ bigwedge ⋀");

        /// <summary>
        /// Maps accent commands to combining characters used as the m:chr of an m:acc; each wide
        /// form shares its narrow form's character.
        /// </summary>
        private static readonly Dictionary<string, string> Accents = new Dictionary<string, string> {
            { "hat", "\u0302" }, { "widehat", "\u0302" }, { "tilde", "\u0303" }, { "widetilde", "\u0303" },
            { "bar", "\u0305" }, { "vec", "\u20D7" }, { "dot", "\u0307" }, { "ddot", "\u0308" }, { "dddot", "\u20DB" },
            { "check", "\u030C" }, { "breve", "\u0306" },
        };

        // Stretchy characters over or under their base: name → character, position.
        private static readonly Dictionary<string, string[]> GroupChars = new Dictionary<string, string[]> {
            { "overrightarrow", new[] { "→", "top" } }, { "overleftarrow", new[] { "←", "top" } },
            { "overleftrightarrow", new[] { "↔", "top" } },
            { "overbrace", new[] { "⏞", "top" } }, { "underbrace", new[] { "⏟", "bot" } },
        };

        /// <summary>
        /// Maps font commands to run properties. ParseCommand passes these as the pr of their
        /// argument, so runs parsed inside take them, except where a command sets its own
        /// properties, such as function names.
        /// </summary>
        private static readonly Dictionary<string, string> Fonts = new Dictionary<string, string> {
            { "mathrm", Upright }, { "mathup", Upright }, { "mathit", "<m:rPr><m:sty m:val=\"i\"/></m:rPr>" },
            { "mathbf", "<m:rPr><m:sty m:val=\"b\"/></m:rPr>" }, { "boldsymbol", "<m:rPr><m:sty m:val=\"bi\"/></m:rPr>" },
            { "mathbb", "<m:rPr><m:scr m:val=\"double-struck\"/><m:sty m:val=\"p\"/></m:rPr>" },
            { "mathcal", "<m:rPr><m:scr m:val=\"script\"/><m:sty m:val=\"p\"/></m:rPr>" },
            { "mathfrak", "<m:rPr><m:scr m:val=\"fraktur\"/><m:sty m:val=\"p\"/></m:rPr>" },
            { "mathsf", "<m:rPr><m:scr m:val=\"sans-serif\"/><m:sty m:val=\"p\"/></m:rPr>" },
        };

        /// <summary>
        /// Commands whose braced argument is copied as literal text into a single normal-text run,
        /// with no math parsing; all seven get the same properties.
        /// </summary>
        private static readonly HashSet<string> TextCommands = new HashSet<string> {
            "text", "textrm", "textnormal", "mbox", "hbox", "textbf", "textit",
        };

        /// <summary>
        /// Named functions written upright and followed by one operand inside an m:func.
        /// </summary>
        private static readonly HashSet<string> Functions = new HashSet<string>(
            "sin cos tan cot sec csc log ln lg exp arcsin arccos arctan sinh cosh tanh coth det gcd deg dim ker arg Pr".Split(' '));

        /// <summary>
        /// Functions whose subscript goes beneath the name through m:limLow instead of to its lower
        /// right.
        /// </summary>
        private static readonly HashSet<string> LimitFunctions = new HashSet<string>(
            "lim max min sup inf limsup liminf".Split(' '));

        /// <summary>
        /// Commands dropped without output. After a sizing command such as \big, the next delimiter
        /// is parsed as an ordinary character.
        /// </summary>
        private static readonly HashSet<string> Ignored = new HashSet<string>(
            ("displaystyle textstyle scriptstyle scriptscriptstyle limits nolimits hline nonumber notag " +
             "big Big bigg Bigg bigl bigr Bigl Bigr biggl biggr Biggl Biggr bigm Bigm middle").Split(' '));

        // Delimiters of the fenced matrix environments.
        private static readonly Dictionary<string, string[]> MatrixFences = new Dictionary<string, string[]> {
            { "matrix", null }, { "smallmatrix", null }, { "array", null },
            { "pmatrix", new[] { "(", ")" } }, { "bmatrix", new[] { "[", "]" } }, { "Bmatrix", new[] { "{", "}" } },
            { "vmatrix", new[] { "|", "|" } }, { "Vmatrix", new[] { "‖", "‖" } },
        };

        /// <summary>
        /// Pairs consecutive tokens as key and value. A trailing unpaired token is ignored, and a
        /// repeated key keeps its last value. The pairing relies on single spaces: two adjacent
        /// spaces would create an empty token and shift every later pair.
        /// </summary>
        private static Dictionary<string, string> Table(string pairs)
        {
            var d = new Dictionary<string, string>();
            string[] p = pairs.Split(' ');
            for (int k = 0; k + 1 < p.Length; k += 2) d[p[k]] = p[k + 1];
            return d;
        }

        private static string Esc(string s)
        {
            // The ampersand is replaced first so the entities produced by the later replacements
            // are not escaped twice; "a<b" becomes "a&lt;b", not "a&amp;lt;b".
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        private static string Run(string text, string pr)
        {
            // pr is inserted as-is before m:t, so an empty pr leaves the run without properties.
            // xml:space="preserve" keeps the spacing characters that Spaces produces.
            return "<m:r>" + pr + "<m:t xml:space=\"preserve\">" + Esc(text) + "</m:t></m:r>";
        }

        private static string El(string name, string inner)
        {
            // Null or empty content becomes a self-closing element, so El("sub", null) gives
            // "<m:sub/>". Hidden n-ary limits and empty script slots come out this way.
            return string.IsNullOrEmpty(inner) ? "<m:" + name + "/>" : "<m:" + name + ">" + inner + "</m:" + name + ">";
        }

        private static string Val(string name, string val)
        {
            // Writes one property element with an escaped value; Val("chr", "∑") gives <m:chr
            // m:val="∑"/>.
            return "<m:" + name + " m:val=\"" + Esc(val) + "\"/>";
        }

        private static string Delimited(string beg, string end, string inner)
        {
            // An empty beg or end yields an empty m:val. \left. and the one-sided cases brace use
            // this for the missing side.
            return "<m:d><m:dPr>" + Val("begChr", beg) + Val("endChr", end) + "</m:dPr>" + El("e", inner) + "</m:d>";
        }

        private static string Scripted(string baseXml, string sub, string sup)
        {
            // Null means a script is absent, while an empty string still produces its slot: "x^"
            // gives an m:sSup with an empty <m:sup/>. With neither script present, the base is
            // returned unchanged.
            if (sub != null && sup != null) return "<m:sSubSup>" + El("e", baseXml) + El("sub", sub) + El("sup", sup) + "</m:sSubSup>";
            if (sub != null) return "<m:sSub>" + El("e", baseXml) + El("sub", sub) + "</m:sSub>";
            if (sup != null) return "<m:sSup>" + El("e", baseXml) + El("sup", sup) + "</m:sSup>";
            return baseXml;
        }

        /// <summary>
        /// Holds one source string and a forward-only cursor, so an instance parses once;
        /// LatexToOmml creates a new one per call.
        /// </summary>
        private sealed class Parser
        {
            // What ends a sequence: a closing brace, \right, a cell or row end (&, \\, \end), a ']'.
            private const int BRACE = 1, RIGHT = 2, CELL = 4, BRACKET = 8, ALL = 15;

            private readonly string s;
            /// <summary>
            /// Cursor into s. Methods read s[i] and advance it, and no method moves it back.
            /// </summary>
            private int i;
            /// <summary>
            /// Number of ParseAtom calls currently on the stack, capped at 300 to bound recursion.
            /// </summary>
            private int depth;

            public Parser(string latex) { s = latex; }

            public string ParseAll()
            {
                // Stop flags of 0 make the top-level sequence run to the end of the input. A stray
                // '}' or '&' there is consumed and dropped by ParseSingle, and a stray ']' becomes
                // an ordinary run.
                return Join(0, "");
            }

            /// <summary>
            /// Skips whitespace, control characters below U+0020 and unpaired surrogates, so a lone
            /// surrogate is discarded rather than copied into a run.
            /// </summary>
            private void SkipSpace()
            {
                while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] < ' ' || (char.IsSurrogate(s[i]) && !IsPair(i)))) i++;
            }

            private bool IsPair(int k)
            {
                return k + 1 < s.Length && char.IsHighSurrogate(s[k]) && char.IsLowSurrogate(s[k + 1]);
            }

            /// <summary>
            /// Returns the name of the command whose backslash is at i, without moving the cursor.
            /// It returns "" for a trailing backslash and one character for a non-letter, so "\\"
            /// yields "\" and "\{" yields "{". Otherwise it returns the run of ASCII letters.
            /// </summary>
            private string PeekCmd()
            {
                int k = i + 1;
                if (k >= s.Length) return "";
                if (!char.IsLetter(s[k])) return s[k].ToString();
                while (k < s.Length && char.IsLetter(s[k]) && s[k] < 128) k++;
                // A non-ASCII letter ends the loop at once, so Math.Max keeps it as a
                // one-character name: "\é" yields "é", which ParseCommand writes as an upright
                // run.
                return s.Substring(i + 1, Math.Max(1, k - i - 1));
            }

            private string ReadCmd()
            {
                string name = PeekCmd();
                // Moves past the backslash and the name; for the empty name of a trailing
                // backslash, this lands exactly on s.Length.
                i += 1 + name.Length;
                // \operatorname* is read as \operatorname, and the star is dropped.
                if (name == "operatorname" && i < s.Length && s[i] == '*') i++;
                return name;
            }

            private bool AtStop(int stops)
            {
                // Decides whether the character at i ends the current sequence under the given
                // flags; the end of input ends a sequence under any flags.
                if (i >= s.Length) return true;
                char c = s[i];
                if (c == '}') return (stops & BRACE) != 0;
                if (c == ']') return (stops & BRACKET) != 0;
                if (c == '&') return (stops & CELL) != 0;
                if (c != '\\') return false;
                string n = PeekCmd();
                // \\ and \end end a sequence only under CELL; elsewhere they reach ParseCommand,
                // which discards them.
                if (n == "\\" || n == "end") return (stops & CELL) != 0;
                return n == "right" && (stops & RIGHT) != 0;
            }

            private List<string> ParseSeq(int stops, string pr)
            {
                // Collects atoms until a stop. A script or prime replaces the previous atom with
                // its scripted form, using an empty base at the start of a sequence. Commands that
                // return null add nothing, so in "x\displaystyle^2" the exponent still attaches to
                // x.
                var atoms = new List<string>();
                while (true)
                {
                    SkipSpace();
                    if (AtStop(stops)) break;
                    char c = s[i];
                    if (c == '^' || c == '_' || c == '\'')
                    {
                        string last = atoms.Count > 0 ? atoms[atoms.Count - 1] : "";
                        if (atoms.Count > 0) atoms.RemoveAt(atoms.Count - 1);
                        atoms.Add(Scripts(last, pr));
                    }
                    else if (char.IsDigit(c))
                    {
                        // Digits form one run together with any decimal point followed by a digit:
                        // "3.14" is one run, while in "3." the dot becomes a separate run. A
                        // script argument goes through ParseArg instead, one character at a time,
                        // so "x^23" puts only 2 in the superscript.
                        int start = i;
                        while (i < s.Length && (char.IsDigit(s[i]) || (s[i] == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))) i++;
                        atoms.Add(Run(s.Substring(start, i - start), pr));
                    }
                    else
                    {
                        string a = ParseAtom(pr);
                        if (a != null) atoms.Add(a);
                    }
                }
                return atoms;
            }

            private string Join(int stops, string pr)
            {
                // Concatenates the atoms into one string. Because a group comes back as one
                // concatenated atom, a later script treats the whole group as its base.
                return string.Concat(ParseSeq(stops, pr).ToArray());
            }

            // Reads the scripts and primes that follow a base and wraps the base in them.
            private string Scripts(string baseXml, string pr)
            {
                // ParseSeq passes in the atom before the script. sub and sup start null, so only
                // the scripts actually present create slots.
                string sub = null, sup = null;
                ReadScripts(ref sub, ref sup, pr);
                return Scripted(baseXml, sub, sup);
            }

            /// <summary>
            /// Takes at most one subscript and one superscript. A second ^ or _ makes it return, so
            /// ParseSeq wraps again and "x^a^b" becomes an sSup whose base is the sSup of x and a.
            /// A run of primes fills the superscript: one, two and three give ′, ″ and ‴, and more
            /// repeat ′, so "x'^2" also nests. \limits and \nolimits between scripts are consumed.
            /// </summary>
            private void ReadScripts(ref string sub, ref string sup, string pr)
            {
                while (true)
                {
                    SkipSpace();
                    if (i >= s.Length) return;
                    char c = s[i];
                    if (c == '\'' && sup == null)
                    {
                        int n = 0;
                        while (i < s.Length && s[i] == '\'') { n++; i++; }
                        sup = Run(n == 1 ? "′" : n == 2 ? "″" : n == 3 ? "‴" : new string('′', n), pr);
                    }
                    else if (c == '^' && sup == null) { i++; sup = ParseArg(pr); }
                    else if (c == '_' && sub == null) { i++; sub = ParseArg(pr); }
                    else if (c == '\\' && (PeekCmd() == "limits" || PeekCmd() == "nolimits")) ReadCmd();
                    else return;
                }
            }

            // One argument: a group, or a single atom; nothing when a terminator or a script follows.
            private string ParseArg(string pr)
            {
                SkipSpace();
                // Returns "" rather than null, so callers get a string to put into an element. At
                // the end of input, before any closer, or when a script follows, nothing is
                // consumed: "\frac" alone gives empty m:num and m:den, and "{\frac}" leaves its
                // brace for the enclosing group.
                if (AtStop(ALL) || s[i] == '^' || s[i] == '_') return "";
                return ParseAtom(pr) ?? "";
            }

            // An operand of a function: one atom with its scripts.
            private string ParseOperand(string pr)
            {
                // The operand is one atom plus its scripts, so "\sin x^2 y" applies sin to x
                // squared and leaves y outside the function.
                string a = ParseArg(pr);
                SkipSpace();
                if (i < s.Length && (s[i] == '^' || s[i] == '_' || s[i] == '\'')) a = Scripts(a, pr);
                return a;
            }

            private string ReadChar()
            {
                // A surrogate pair is taken as one character so it is not split across two runs.
                int n = IsPair(i) ? 2 : 1;
                string ch = s.Substring(i, n);
                i += n;
                return ch;
            }

            // Raw text of a braced argument, or of the next character when there is no brace.
            private string ReadBraceText()
            {
                // Returns source text verbatim, without parsing commands. A backslash skips the
                // next character, so "\}" does not close the group, and nested braces are counted.
                SkipSpace();
                if (i >= s.Length) return "";
                if (s[i] != '{') return ReadChar();
                int start = ++i, level = 1;
                for (; i < s.Length; i++)
                {
                    if (s[i] == '\\') i++;
                    else if (s[i] == '{') level++;
                    else if (s[i] == '}' && --level == 0) break;
                }
                // An unclosed group reads to the end. A backslash as the last character can push i
                // one past the end, which Math.Min clamps, as in "\text{a\".
                string text = s.Substring(start, Math.Min(i, s.Length) - start);
                // Consumes the closing brace only if one was found.
                if (i < s.Length) i++;
                return text;
            }

            private string ReadDelim()
            {
                // Reads the delimiter after \left or \right. "." gives "" for an invisible side,
                // and "<" and ">" give angle brackets. A command is looked up in Symbols (\{ gives
                // "{", \langle gives ⟨), and an unknown command gives "". Any other character is
                // taken as it is.
                SkipSpace();
                if (i >= s.Length) return "";
                if (s[i] == '.') { i++; return ""; }
                if (s[i] == '<') { i++; return "⟨"; }
                if (s[i] == '>') { i++; return "⟩"; }
                if (s[i] != '\\') return ReadChar();
                string name = ReadCmd();
                string sym;
                return Symbols.TryGetValue(name, out sym) ? sym : "";
            }

            private string ParseAtom(string pr)
            {
                // A letter inside 300 nested braces is the 301st frame and throws; LatexToOmml
                // turns that into the plain-text fallback. depth stays raised on this path because
                // the parser is abandoned.
                if (++depth > 300) throw new InvalidOperationException("LaTeX nested too deeply");
                string atom = ParseSingle(pr);
                depth--;
                return atom;
            }

            private string ParseSingle(string pr)
            {
                // Callers check AtStop before calling, so i is in range here.
                char c = s[i];
                if (c == '{')
                {
                    // A group returns its contents bare, with no wrapper element, so "{ab}^2"
                    // makes both runs the base of one m:sSup. A missing closing brace is tolerated
                    // at the end of input.
                    i++;
                    string inner = Join(BRACE, pr);
                    if (i < s.Length && s[i] == '}') i++;
                    return inner;
                }
                // A '}' or '&' that reaches here is not a stop for the current sequence; it is
                // consumed and yields nothing.
                if (c == '}' || c == '&') { i++; return null; }
                // A tilde becomes a non-breaking space.
                if (c == '~') { i++; return Run("\u00A0", pr); }
                if (c != '\\') return Run(ReadChar(), pr);
                return ParseCommand(ReadCmd(), pr);
            }

            /// <summary>
            /// Dispatches on the command name in a fixed order and returns a fragment, or null for
            /// no output. Names matched by nothing earlier fall through to Symbols and then to an
            /// upright run of the name itself, so "\foo" shows as foo.
            /// </summary>
            private string ParseCommand(string name, string pr)
            {
                string text;
                string[] pair;
                // A trailing backslash, or a \\ outside an environment, outputs nothing.
                if (name == "" || name == "\\" || Ignored.Contains(name)) return null;
                // A stray \end skips its environment name.
                if (name == "end") { ReadBraceText(); return null; }
                // A \right without a matching \left shows its delimiter as an ordinary run.
                if (name == "right") return Run(ReadDelim(), pr);
                if (name == "left")
                {
                    string beg = ReadDelim();
                    // The content may also end at '}' or at a cell or row end. \right is consumed
                    // only when it is what stopped the sequence, so "{\left( x}" gives an m:d with
                    // an empty end character and leaves the brace to the group.
                    string inner = Join(RIGHT | BRACE | CELL, pr);
                    string end = "";
                    if (i < s.Length && s[i] == '\\' && PeekCmd() == "right")
                    {
                        ReadCmd();
                        end = ReadDelim();
                    }
                    return Delimited(beg, end, inner);
                }
                // The environment name is read verbatim; ParseEnvironment trims it.
                if (name == "begin") return ParseEnvironment(ReadBraceText(), pr);
                // All four fraction commands produce the same barred fraction.
                if (name == "frac" || name == "dfrac" || name == "tfrac" || name == "cfrac")
                {
                    string num = ParseArg(pr);
                    return "<m:f>" + El("num", num) + El("den", ParseArg(pr)) + "</m:f>";
                }
                if (name == "binom" || name == "dbinom" || name == "tbinom")
                {
                    string top = ParseArg(pr);
                    // A binomial is a fraction with no bar, placed inside parentheses.
                    string f = "<m:f><m:fPr>" + Val("type", "noBar") + "</m:fPr>" + El("num", top) + El("den", ParseArg(pr)) + "</m:f>";
                    return Delimited("(", ")", f);
                }
                if (name == "sqrt")
                {
                    SkipSpace();
                    // An optional degree in square brackets is parsed up to ']', so "\sqrt[3]{x}"
                    // gives deg 3 and e x. Without it, the degree is hidden and left empty.
                    if (i < s.Length && s[i] == '[')
                    {
                        i++;
                        string deg = Join(BRACKET, pr);
                        if (i < s.Length && s[i] == ']') i++;
                        return "<m:rad><m:radPr/>" + El("deg", deg) + El("e", ParseArg(pr)) + "</m:rad>";
                    }
                    return "<m:rad><m:radPr>" + Val("degHide", "1") + "</m:radPr><m:deg/>" + El("e", ParseArg(pr)) + "</m:rad>";
                }
                if (BigOps.TryGetValue(name, out text))
                {
                    string sub = null, sup = null;
                    ReadScripts(ref sub, ref sup, pr);
                    // text is a single character here, so Contains tests membership among the four
                    // integral signs. Integrals get side limits (subSup); the other operators get
                    // limits above and below (undOvr).
                    bool integral = "∫∬∭∮".Contains(text);
                    // A missing limit is marked hidden, and El writes its slot as an empty
                    // element.
                    string props = Val("chr", text) + Val("limLoc", integral ? "subSup" : "undOvr") +
                                   (sub == null ? Val("subHide", "1") : "") + (sup == null ? Val("supHide", "1") : "");
                    // The operand is the rest of the enclosing sequence up to the next stop of any
                    // kind, so in "\sum_{i=0}^n x + y" both x and + y sit inside the sum.
                    return "<m:nary><m:naryPr>" + props + "</m:naryPr>" + El("sub", sub) + El("sup", sup) +
                           El("e", Join(ALL, pr)) + "</m:nary>";
                }
                if (Functions.Contains(name) || LimitFunctions.Contains(name) || name == "operatorname")
                {
                    // \operatorname takes its braced name verbatim. Built-in names get "lim"
                    // spaced out, so limsup shows as "lim sup" and liminf as "lim inf", while lim
                    // alone is trimmed back to "lim".
                    string fname = Run(name == "operatorname" ? ReadBraceText().Trim() : name.Replace("lim", "lim ").Trim(), Upright);
                    string sub = null, sup = null;
                    ReadScripts(ref sub, ref sup, pr);
                    // For the limit functions, the subscript goes underneath through m:limLow and
                    // is then cleared, so Scripted adds only a superscript. "\lim_{x\to 0} f(x)"
                    // puts x→0 under lim, takes f alone as the operand and leaves (x) after the
                    // function.
                    if (sub != null && LimitFunctions.Contains(name))
                    {
                        fname = "<m:limLow>" + El("e", fname) + El("lim", sub) + "</m:limLow>";
                        sub = null;
                    }
                    fname = Scripted(fname, sub, sup);
                    return "<m:func>" + El("fName", fname) + El("e", ParseOperand(pr)) + "</m:func>";
                }
                if (Accents.TryGetValue(name, out text))
                    return "<m:acc><m:accPr>" + Val("chr", text) + "</m:accPr>" + El("e", ParseArg(pr)) + "</m:acc>";
                if (GroupChars.TryGetValue(name, out pair))
                {
                    // The vertical alignment is the opposite of the position: an overbrace sits on
                    // top with vertJc bot, and an underbrace sits below with vertJc top. A
                    // following _ or ^ is attached by ParseSeq around the whole m:groupChr.
                    string props = Val("chr", pair[0]) + Val("pos", pair[1]) + Val("vertJc", pair[1] == "top" ? "bot" : "top");
                    return "<m:groupChr><m:groupChrPr>" + props + "</m:groupChrPr>" + El("e", ParseArg(pr)) + "</m:groupChr>";
                }
                if (name == "overline" || name == "underline")
                    return "<m:bar><m:barPr>" + Val("pos", name == "overline" ? "top" : "bot") + "</m:barPr>" + El("e", ParseArg(pr)) + "</m:bar>";
                if (name == "overset" || name == "stackrel" || name == "underset")
                {
                    // The source gives the annotation first and the base second, so the annotation
                    // is parsed into lim before the base is read, although the output lists m:e
                    // first.
                    string lim = ParseArg(pr);
                    string kind = name == "underset" ? "limLow" : "limUpp";
                    return "<m:" + kind + ">" + El("e", ParseArg(pr)) + El("lim", lim) + "</m:" + kind + ">";
                }
                if (name == "not")
                {
                    string next = ParseArg(pr);
                    // The combining long solidus overlay goes before the last closing m:t, so it
                    // joins the argument's last character: "\not=" gives "=" followed by U+0338 in
                    // the same run, and "\not\in" does the same for ∈. An argument without any run
                    // gets a separate run instead.
                    int t = next.LastIndexOf("</m:t>", StringComparison.Ordinal);
                    return t >= 0 ? next.Insert(t, "\u0338") : next + Run("\u0338", pr);
                }
                // The font's run properties replace pr for this argument only; later atoms keep
                // the outer properties.
                if (Fonts.TryGetValue(name, out text)) return ParseArg(text);
                if (TextCommands.Contains(name))
                {
                    // Text content is not parsed as math. A backslash before a non-letter is
                    // dropped and the character kept, so "a\_b" shows as "a_b". A backslash before
                    // a letter is kept, so "\alpha" stays literal. Inner braces stay as typed.
                    string raw = ReadBraceText();
                    var sb = new StringBuilder();
                    for (int k = 0; k < raw.Length; k++)
                    {
                        if (raw[k] == '\\' && k + 1 < raw.Length && !char.IsLetter(raw[k + 1])) k++;
                        sb.Append(raw[k]);
                    }
                    return Run(sb.ToString(), NormalText);
                }
                // A zero-width entry such as \! returns null, so it adds no atom.
                if (Spaces.TryGetValue(name, out text)) return text.Length == 0 ? null : Run(text, pr);
                if (Symbols.TryGetValue(name, out text)) return Run(text, pr);
                return Run(name, Upright);
            }

            private string ParseEnvironment(string env, string pr)
            {
                // Reads the body after \begin{env} into rows of cells. It stops at \end, at the
                // end of input, or at a '}' or \right that closes an enclosing construct, which is
                // left for that caller. The \end name is skipped without being compared to env.
                env = env.Trim();
                if (env == "array")
                {
                    SkipSpace();
                    // The column specification of array is skipped and does not affect the output.
                    if (i < s.Length && s[i] == '{') ReadBraceText();
                }
                var rows = new List<List<string>>();
                var row = new List<string>();
                while (true)
                {
                    // Each cell is a sequence ended by &, \\, \end, '}' or \right.
                    row.Add(Join(BRACE | RIGHT | CELL, pr));
                    if (i >= s.Length) break;
                    if (s[i] == '&') { i++; continue; }
                    string n = s[i] == '\\' ? PeekCmd() : "";
                    if (n == "\\")
                    {
                        ReadCmd();
                        rows.Add(row);
                        row = new List<string>();
                        SkipSpace();
                        // An optional spacing argument after \\ is skipped by jumping past the
                        // next ']', or to the end of input if there is none.
                        if (i < s.Length && s[i] == '[') { int close = s.IndexOf(']', i); i = close < 0 ? s.Length : close + 1; }
                        continue;
                    }
                    if (n == "end") { ReadCmd(); ReadBraceText(); }
                    break;
                }
                rows.Add(row);
                // A trailing \\ leaves a last row holding one empty cell, which is dropped when
                // earlier rows exist: "a\\b\\" gives two rows, not three.
                if (rows.Count > 1 && row.Count == 1 && row[0] == "") rows.RemoveAt(rows.Count - 1);

                string[] fence;
                // Environments listed in MatrixFences become an m:m. A null entry means no
                // surrounding delimiters; the other entries wrap the matrix in an m:d with their
                // pair.
                if (MatrixFences.TryGetValue(env, out fence))
                {
                    // The column count is the widest row, at least 1, and shorter rows are padded
                    // with empty cells: rows [a,b] and [c] give a two-column matrix with an empty
                    // second cell in row two. One m:mc with that count centers the columns.
                    int cols = 1;
                    foreach (var r in rows) cols = Math.Max(cols, r.Count);
                    var sb = new StringBuilder("<m:m><m:mPr><m:mcs><m:mc><m:mcPr>");
                    sb.Append(Val("count", cols.ToString())).Append(Val("mcJc", "center")).Append("</m:mcPr></m:mc></m:mcs></m:mPr>");
                    foreach (var r in rows)
                    {
                        sb.Append("<m:mr>");
                        for (int c = 0; c < cols; c++) sb.Append(El("e", c < r.Count ? r[c] : ""));
                        sb.Append("</m:mr>");
                    }
                    sb.Append("</m:m>");
                    return fence == null ? sb.ToString() : Delimited(fence[0], fence[1], sb.ToString());
                }

                // Other environments become an equation array with one m:e per row. cases and
                // dcases join cells with an em-space run and add only a left brace, so
                // "1&x>0\\0&x\le0" gives two rows; the others concatenate cells directly.
                bool cases = env == "cases" || env == "dcases";
                var arr = new StringBuilder("<m:eqArr>");
                foreach (var r in rows) arr.Append(El("e", string.Join(cases ? Run("\u2003", pr) : "", r.ToArray())));
                arr.Append("</m:eqArr>");
                return cases ? Delimited("{", "", arr.ToString()) : arr.ToString();
            }
        }
    }
}
