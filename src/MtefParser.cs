/*
 * Reads an MTEF v5 binary equation body into a tree of nodes and turns template nodes into LaTeX.
 * MtefV5Parser walks one byte array with a forward-only cursor: Parse calls ReadRecord, which
 * dispatches on the record-type byte. Non-content records are consumed and dropped. Line, char,
 * template, pile and matrix records become nodes whose children come from ReadObjectList, which
 * reads up to an END byte. MtefTmplNode.ToLatex picks a LaTeX construct by Selector, reads the
 * parser's static FencePair, FenceChars and BigOp tables, and recurses into slot nodes through
 * their ToLatex. Because the cursor never rewinds, a second Parse call resumes where the first
 * stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace QuaveNia.MathConverter {

// ══════════════════════════════════════════════════════════════════════
//  Template nodes
// ══════════════════════════════════════════════════════════════════════
internal class MtefTmplNode : MtefNode {
    /// <summary>
    /// Selector picks the LaTeX construct in ToLatex. Variation bits change the output for
    /// fractions, integrals and arrows.
    /// </summary>
    public int Selector, Variation, Options;
    /// <summary>
    /// Slots are in the order ReadObjectList read them, after it dropped the null results, so a
    /// slot index counts only content nodes.
    /// </summary>
    public List<MtefNode> Slots;

    public MtefTmplNode(int sel, int varBits, int opt, List<MtefNode> slots) {
        Selector  = sel;
        Variation = varBits;
        Options   = opt;
        // A null list becomes empty, so the Count checks and the foreach in ToLatex work for
        // templates built without slots.
        Slots     = slots ?? new List<MtefNode>();
    }

    private MtefNode GetSlot(int idx) {
        // An index past the end yields null instead of throwing, so a template with fewer slots
        // than a case expects renders that slot as empty.
        return idx < Slots.Count ? Slots[idx] : null;
    }

    /// <summary>
    /// A node counts as empty when it is null, is a line flagged IsNull, or renders to an empty
    /// string; the last test renders the node once just to decide.
    /// </summary>
    private static bool IsEmpty(MtefNode n) {
        if (n == null) return true;
        var l = n as MtefLineNode;
        if (l != null && l.IsNull) return true;
        return string.IsNullOrEmpty(n.ToLatex());
    }

    // brace=true (default): wrap any slot content in {}, so that exponents and
    // subscripts containing spaces, like x^{a b}, are unambiguous.
    // brace=false: emit raw LaTeX without braces.
    private static string SlotLatex(MtefNode n, bool brace = true) {
        if (n == null) return "";
        string tex = n.ToLatex();
        if (string.IsNullOrEmpty(tex)) return "";
        if (brace) {
            // Leave a bare single letter or digit alone, so that x^1 doesn't
            // become the needlessly noisy x^{1} — otherwise wrap it anyway.
            if (tex.Length == 1 && char.IsLetterOrDigit(tex[0])) return tex;
            return "{" + tex + "}";
        }
        return tex;
    }

    /// <summary>
    /// Cases are tested in order and the first match returns. Selector 23 is in BigOp but is
    /// excluded from that case so it reaches the \lim case. Any selector no case handles falls
    /// through to concatenating its non-empty slots.
    /// </summary>
    public override string ToLatex() {
        // Fence
        if (Selector <= 9) {
            // The body is not braced because the fence strings already enclose it.
            string @base = SlotLatex(GetSlot(0), false);
            string[] pr;
            MtefV5Parser.FencePair.TryGetValue(Selector, out pr);
            if (pr == null) pr = new[] { "(", ")" };
            // Fences default to the FencePair entry; because Selector comes from a single byte,
            // values up to 9 are 0 through 9, and all of them are keys.
            string left = pr[0], right = pr[1];
            bool hasMaybe = false;
            // Slots 1 and 2 may replace the left and right fence when their content is a fence
            // character, compared both trimmed and raw. For example, a slot 1 rendering "\langle "
            // trims to "\langle", which matches, so left becomes "\langle " with its trailing
            // space kept.
            int[] maybeIdx = { 1, 2 };
            for (int si = 0; si < maybeIdx.Length; si++) {
                var sl = GetSlot(maybeIdx[si]);
                if (IsEmpty(sl)) continue;
                string t = sl.ToLatex();
                if (MtefV5Parser.FenceChars.Contains(t.Trim()) || MtefV5Parser.FenceChars.Contains(t)) {
                    if (si == 0) left = t; else right = t;
                    hasMaybe = true;
                }
            }
            // Piecewise function: \left\{ ... \right.
            if (!IsEmpty(GetSlot(1)) && IsEmpty(GetSlot(2))) {
                if (left == "\\{" || left == "{")
                    return "\\left\\{" + @base + "\\right.";
            }
            // Only a slot override switches to \left/\right sizing; "." stands in for a missing
            // right delimiter.
            if (hasMaybe)
                return "\\left" + left + @base + "\\right" + (string.IsNullOrEmpty(right) ? "." : right);
            return left + @base + right;
        }

        if (Selector == 10) {
            var x = GetSlot(0); var deg = GetSlot(1);
            // Slot 1 is the root degree. For example, slot 0 "x" and slot 1 "3" give \sqrt[3]{x},
            // while an empty slot 1 gives \sqrt{x}.
            if (IsEmpty(deg)) return @"\sqrt{" + (x != null ? x.ToLatex() : "") + "}";
            return @"\sqrt[" + deg.ToLatex() + "]{" + (x != null ? x.ToLatex() : "") + "}";
        }

        // Fraction: slot0 = numerator, slot1 = denominator. Variation bit 1 (2)
        // selects the linear num/den form; otherwise \frac{}{}.
        if (Selector == 11) {
            string num = GetSlot(0) != null ? GetSlot(0).ToLatex() : "";
            string den = GetSlot(1) != null ? GetSlot(1).ToLatex() : "";
            // For example, Variation 0x03 has bit 0x02 set and renders as a/b, while Variation
            // 0x01 renders as \frac{a}{b}.
            bool stacked = (Variation & 0x02) != 0;
            if (stacked) return num + "/" + den;
            return @"\frac{" + num + "}{" + den + "}";
        }

        if (Selector == 12) return @"\underline{" + (GetSlot(0) != null ? GetSlot(0).ToLatex() : "") + "}";
        if (Selector == 13) return @"\overline{" + (GetSlot(0) != null ? GetSlot(0).ToLatex() : "") + "}";

        // These selectors produce only scripts, with no base of their own. For example, slot 0 "i"
        // and slot 1 "a b" give _i^{a b}, and if both slots are empty the result is an empty
        // string.
        if (Selector == 27 || Selector == 28 || Selector == 29) {
            var sub = GetSlot(0); var sup = GetSlot(1);
            string r = "";
            if (!IsEmpty(sub)) r += "_" + SlotLatex(sub);
            if (!IsEmpty(sup)) r += "^" + SlotLatex(sup);
            return r;
        }

        if (MtefV5Parser.BigOp.ContainsKey(Selector) && Selector != 23) {
            // Slot 0 is the operand, slot 1 the lower limit and slot 2 the upper limit. For
            // example, selector 16 with "i=1", "n" and "a_i" gives \sum _{i=1}^n a_i.
            var bo = GetSlot(0); var bu = GetSlot(2); var bl = GetSlot(1);
            string cmd = MtefV5Parser.BigOp[Selector];
            if (Selector == 15) {
                // Only selector 15 looks at the low nibble: 2 gives \iint and 3 gives \iiint, and
                // any other value keeps the single \int. Selector 21 always stays \int.
                int nv = Variation & 0x0F;
                if (nv == 2) cmd = @"\iint ";
                else if (nv == 3) cmd = @"\iiint ";
            }
            string lim = "";
            if (!IsEmpty(bl)) lim += "_" + SlotLatex(bl);
            if (!IsEmpty(bu)) lim += "^" + SlotLatex(bu);
            return cmd + lim + " " + (bo != null ? bo.ToLatex() : "");
        }

        if (Selector == 31) {
            string ov = GetSlot(0) != null ? GetSlot(0).ToLatex() : "";
            // Bit 0x4 is tested before bit 0x1, so a Variation with both bits set gets the
            // under-arrow.
            if ((Variation & 0x4) != 0) return @"\underset{\rightarrow}{" + ov + "}";
            if ((Variation & 0x1) != 0) return @"\overset{\leftarrow}{" + ov + "}";
            // Content of at most one character, including empty content, uses the narrow accent;
            // anything longer uses the wide form.
            return (ov.Length <= 1 ? @"\vec{" : @"\overrightarrow{") + ov + "}";
        }
        if (Selector == 32) {
            string ov = GetSlot(0) != null ? GetSlot(0).ToLatex() : "";
            return (ov.Length <= 1 ? @"\tilde{" : @"\widetilde{") + ov + "}";
        }
        if (Selector == 33) {
            string ov = GetSlot(0) != null ? GetSlot(0).ToLatex() : "";
            return (ov.Length <= 1 ? @"\hat{" : @"\widehat{") + ov + "}";
        }
        if (Selector == 34) return @"\overset{\frown}{" + (GetSlot(0) != null ? GetSlot(0).ToLatex() : "") + "}";

        if (Selector == 23) {
            var op = GetSlot(0); var dirs = GetSlot(1);
            // Only slot 1 becomes the subscript; slot 0 follows after a space.
            string sub = !IsEmpty(dirs) ? "_" + SlotLatex(dirs) : "";
            return @"\lim" + sub + " " + (op != null ? op.ToLatex() : "");
        }

        var sb = new StringBuilder();
        // Empty slots are skipped here, so they add nothing to the concatenation.
        foreach (var s in Slots) if (!IsEmpty(s)) sb.Append(s.ToLatex());
        return sb.ToString();
    }
}

// ══════════════════════════════════════════════════════════════════════
//  MTEF v5 parser
// ══════════════════════════════════════════════════════════════════════
internal class MtefV5Parser {
    // ── Constants ─────────────────────────────────────────────────────
    public static readonly HashSet<int> NoOption = new HashSet<int> {0, 7, 8, 9, 10, 11, 12, 13, 14, 15, 17, 19};

    // Selector index → (left fence, right fence)
    public static readonly Dictionary<int, string[]> FencePair = new Dictionary<int, string[]> {
        {0, new[]{@"\langle ", @"\rangle "}}, {1, new[]{"(", ")"}}, {2, new[]{@"\{", @"\}"}},
        {3, new[]{"[", "]"}}, {4, new[]{"|", "|"}}, {5, new[]{@"\|", @"\|"}},
        {6, new[]{@"\lfloor ", @"\rfloor "}}, {7, new[]{@"\lceil ", @"\rceil "}},
        {8, new[]{@"\llbracket ", @"\rrbracket "}}, {9, new[]{"(", ")"}},
    };

    // Fencing characters a template slot may override with its own content
    public static readonly HashSet<string> FenceChars = new HashSet<string> {
        "(", ")", "[", "]", "{", "}", "<", ">", "|", "‖", "⌊", "⌋", "⌈", "⌉", "⟦", "⟧", "⟨", "⟩",
        "/", @"\", @"\langle", @"\rangle", @"\lfloor", @"\rfloor", @"\lceil", @"\rceil",
        @"\llbracket", @"\rrbracket", @"\{", @"\}", @"\|",
    };

    // Template selector → LaTeX operator prefix
    public static readonly Dictionary<int, string> BigOp = new Dictionary<int, string> {
        {15, @"\int "}, {16, @"\sum "}, {17, @"\prod "}, {18, @"\coprod "},
        {19, @"\bigcup "}, {20, @"\bigcap "}, {21, @"\int "}, {22, @"\sum "}, {23, @"\lim "},
    };

    // Embellishment option-code → (prefix, suffix)
    public static readonly Dictionary<int, string[]> EmbellLatex = new Dictionary<int, string[]> {
        {2,  new[]{@"\dot{", "}"}},           {3,  new[]{@"\ddot{", "}"}},
        {4,  new[]{@"\dddot{", "}"}},         {5,  new[]{"{", "'}"}},
        {6,  new[]{"{", "''}"}},              {7,  new[]{@"{}^{\backprime}", ""}},
        {8,  new[]{@"\tilde{", "}"}},         {9,  new[]{@"\hat{", "}"}},
        {10, new[]{@"\not ", ""}},            {11, new[]{@"\vec{", "}"}},
        {12, new[]{@"\overset{\leftarrow}{", "}"}},
        {13, new[]{@"\overset{\leftrightarrow}{", "}"}},
        {16, new[]{@"\overline{", "}"}},      {17, new[]{@"\overline{", "}"}},
        {18, new[]{"{", "'''}"}},
        {19, new[]{@"\overset{\frown}{", "}"}},
        {20, new[]{@"\overset{\smile}{", "}"}},
        {29, new[]{@"\underline{", "}"}},
        {31, new[]{@"\overset{\frown}{", "}"}},
    };

    // Special character LaTeX escaping
    public static readonly Dictionary<char, string> LatexSpecial = new Dictionary<char, string> {
        {'\\', @"\backslash "}, {'{', @"\{"}, {'}', @"\}"}, {'$', @"\$"}, {'%', @"\%"},
        {'&', @"\&"}, {'#', @"\#"}, {'_', @"\_"}, {'~', @"\sim "},
    };

    // Character code → LaTeX command map (extended)
    public static readonly Dictionary<int, string> MtCodeLatex = InitMtCodeLatex();

    /// <summary>
    /// Builds the code-to-LaTeX map from a literal, then adds Greek letters from two parallel
    /// arrays. The indexer assignment overwrites an existing key instead of throwing.
    /// </summary>
    private static Dictionary<int, string> InitMtCodeLatex() {
        var d = new Dictionary<int, string> {
            { 177,  @"\pm " },  { 215,  @"\times " }, { 247,  @"\div " },  { 8722, "-" },
            { 8800, @"\neq " }, { 8776, @"\approx " },{ 8801, @"\equiv " },{ 8804, @"\leq " },
            { 8805, @"\geq " }, { 8810, @"\ll " },    { 8811, @"\gg " },   { 8712, @"\in " },
            { 8713, @"\notin " },{8715, @"\ni " },    {8834,  @"\subset " },{8835, @"\supset " },
            { 8838, @"\subseteq " }, { 8839, @"\supseteq " }, { 10939, @"\subsetneqq " },
            { 8745, @"\cap " }, { 8746, @"\cup " }, { 8709, @"\varnothing " },
            { 8734, @"\infty " }, { 8730, @"\sqrt " }, { 8706, @"\partial " },
            { 8711, @"\nabla " }, { 8736, @"\angle " }, { 8869, @"\perp " },
            { 8741, @"\parallel " },{8901, @"\cdot " }, {8729, @"\bullet " },
            { 176,  @"^{\circ}" }, { 8242, "'" }, { 8243, "''" },
            { 8594, @"\to " }, { 8592, @"\leftarrow " }, { 8596, @"\leftrightarrow " },
            { 8658, @"\Rightarrow " }, { 8656, @"\Leftarrow " }, { 8660, @"\Leftrightarrow " },
            { 8704, @"\forall " }, { 8707, @"\exists " },  { 8756, @"\therefore " },
            { 8757, @"\because " }, { 8721, @"\sum " }, { 8747, @"\int " },
            { 8719, @"\prod " }, { 8773, @"\cong " }, { 8764, @"\sim " },
            { 9001, @"\langle " }, { 9002,  @"\rangle " }, { 12296, @"\langle " }, { 12297, @"\rangle " },
            { 160,  @"\ " },   { 8201, @"\," }, { 8194, @"\quad " },
            { 9651, @"\triangle " }, { 9650, @"\triangle " },
            { 60423, "|" }, { 60424, "|" }, { 60425, @"\|" }, { 60426,  @"\|" },
            { 61188, "|" }, { 61192, @"\|" },
            { 60427, "(" }, { 60428, ")" }, { 60429, "[" }, { 60430, "]" },
            { 60431, @"\{" }, { 60432, @"\}" },
        };
        // Lowercase Greek
        int[] lg = { 945, 946, 947, 948, 949, 950, 951, 952, 953, 954, 955, 956, 957, 958, 959, 960,
                     961, 962, 963, 964, 965, 966, 967, 968, 969 };
        // Each name lines up by index with the code array above it; both arrays have 25 entries.
        // The appended space keeps a following letter from joining the command name, as in "\alpha
        // x".
        string[] ln = { @"\alpha", @"\beta", @"\gamma", @"\delta", @"\epsilon", @"\zeta", @"\eta", @"\theta",
                        @"\iota", @"\kappa", @"\lambda", @"\mu", @"\nu", @"\xi", @"\omicron", @"\pi",
                        @"\rho", @"\sigmaf", @"\sigma", @"\tau", @"\upsilon", @"\phi",
                        @"\chi", @"\psi", @"\omega" };
        for (int i = 0; i < lg.Length; i++) d[lg[i]] = ln[i] + " ";
        int[] ug = { 915, 916, 920, 923, 926, 928, 931, 934, 936, 937 };
        string[] un = { @"\Gamma", @"\Delta", @"\Theta", @"\Lambda", @"\Xi", @"\Pi", @"\Sigma", @"\Phi", @"\Psi", @"\Omega" };
        for (int i = 0; i < ug.Length; i++) d[ug[i]] = un[i] + " ";
        return d;
    }

    // ── Parser state ──────────────────────────────────────────────────
    private readonly byte[] _d;
    /// <summary>
    /// Index of the next unread byte. Every reader advances it, and Eof compares it against the
    /// array length.
    /// </summary>
    private int _i;
    /// <summary>
    /// Set only when a type-102 record carries the "TeX Input Language" tag; otherwise it stays
    /// null.
    /// </summary>
    public string TexInput;

    public MtefV5Parser(byte[] body) {
        _d = body;
        _i = 0;
    }

    private bool Eof() { return _i >= _d.Length; }

    /// <summary>
    /// U8 consumes one byte, while Peek below returns the same byte without advancing; both throw
    /// at the end of the data.
    /// </summary>
    private byte U8() {
        if (_i >= _d.Length) throw new Exception("EOF");
        return _d[_i++];
    }

    private byte Peek() {
        if (_i >= _d.Length) throw new Exception("EOF");
        return _d[_i];
    }

    /// <summary>
    /// The bounds are checked before copying, so a length running past the data throws instead of
    /// reading a partial block.
    /// </summary>
    private byte[] Raw(int n) {
        if (_i + n > _d.Length) throw new Exception("EOF");
        byte[] b = new byte[n];
        Array.Copy(_d, _i, b, 0, n);
        _i += n;
        return b;
    }

    /// <summary>
    /// Little-endian: the bytes 0x34 0x12 give 0x1234.
    /// </summary>
    private int U16() {
        byte lo = U8(), hi = U8();
        return lo | (hi << 8);
    }

    /// <summary>
    /// One byte is biased by 128, and 255 escapes to a 16-bit value biased by 32768. For example,
    /// 0x85 gives 5, 0x7E gives -2, and 255 0x00 0x80 gives 0.
    /// </summary>
    private int SignedInt() {
        byte v = U8();
        return v == 255 ? U16() - 32768 : v - 128;
    }

    /// <summary>
    /// A byte below 255 is the value itself. For example, 255 0x2C 0x01 reads the escape, then
    /// gives 300.
    /// </summary>
    private int UnsignedInt() {
        byte v = U8();
        return v == 255 ? U16() : v;
    }

    // Nudge(): two consecutive 0x80 bytes mark the long form, which takes
    // 6 bytes in total; otherwise the nudge takes 2 bytes.
    private void Nudge() {
        if (_i + 1 < _d.Length && _d[_i] == 0x80 && _d[_i + 1] == 0x80) {
            _i += 6;   // consume both halves + four continuation bytes
        } else {
            _i += 2;   // consume two 0x0000 halves
        }
    }

    /// <summary>
    /// Decodes bytes up to a zero byte or the end of the data; the terminator is consumed only if
    /// it is present.
    /// </summary>
    private string CString() {
        int start = _i;
        while (_i < _d.Length && _d[_i] != 0) _i++;
        string s = Encoding.UTF8.GetString(_d, start, _i - start);
        if (_i < _d.Length) _i++;
        return s;
    }

    /// <summary>
    /// Returns the first line or pile record at top level. Char, template and matrix records, and
    /// null results, are discarded at this level. Returns null if none appears before the end.
    /// </summary>
    public MtefNode Parse() {
        while (!Eof()) {
            var rec = ReadRecord();
            if (rec is MtefLineNode || rec is MtefPileNode) return rec;
        }
        return null;
    }

    /// <summary>
    /// Non-content records return null after their payload is consumed, so the cursor lands on the
    /// next record type.
    /// </summary>
    private MtefNode ReadRecord() {
        byte rtype = U8();

        // Types 100 and above carry a length prefix, so the whole payload is read even when it is
        // not understood. Type 102 is split on zero bytes. For example, "TeX Input
        // Language\0abc\0" gives ni=18, n2=22, ss=3 and TexInput "abc". Without a second zero, the
        // value runs to the end.
        if (rtype >= 100) {   // unknown record
            int sz = UnsignedInt();
            byte[] raw = Raw(sz);
            if (rtype == 102) {
                int ni = Array.IndexOf(raw, (byte)0);
                if (ni > 0 && Encoding.ASCII.GetString(raw, 0, ni) == "TeX Input Language") {
                    int n2 = Array.IndexOf(raw, (byte)0, ni + 1);
                    int ss = n2 > ni ? n2 - ni - 1 : raw.Length - ni - 1;
                    if (ss > 0) TexInput = Encoding.UTF8.GetString(raw, ni + 1, ss);
                }
            }
            return null;
        }

        byte opt = 0;
        // The option byte is read before dispatch for every type outside NoOption. That includes
        // the types read later as EMBELL and the types that reach the final throw.
        if (!NoOption.Contains(rtype)) opt = U8();
        if (rtype == 0)  return null;   // END
        if (rtype >= 10 && rtype <= 14) return null;   // UNDEF10-14
        if (rtype == 9)  { SkipSize();     return null; }   // SIZE
        if (rtype == 15) { UnsignedInt();  return null; }   // COLOR
        if (rtype == 8)  { UnsignedInt(); U8(); return null; }   // FONT_STYLE_DEF
        if (rtype == 19) { CString();      return null; }   // EMBELL_DEF
        if (rtype == 17) { UnsignedInt(); CString(); return null; }   // PLACEHOLDER_DEF
        if (rtype == 18) { ReadEqnPrefs(); return null; }   // EQN_PREFS
        if (rtype == 16) { SkipColorDef(opt); return null; }   // COLOR_DEF
        if (rtype == 7)  { SkipRuler();    return null; }   // RULER

        // Only content records get here, because every non-content type has already returned.
        if ((opt & 0x08) != 0) Nudge();

        if (rtype == 1) return ReadLine(opt);
        if (rtype == 2) return ReadChar(opt);
        if (rtype == 3) return ReadTmpl();
        if (rtype == 4) return ReadPile(opt);
        if (rtype == 5) return ReadMatrix();
        // An embellishment at top level consumes one byte and yields nothing; embellishments
        // attached to a character are read in ReadChar.
        if (rtype == 6) { U8(); return null; }   // EMBELL
        throw new Exception("Unknown MTEF record " + rtype);
    }

    private MtefLineNode ReadLine(byte opt) {
        // A null line reads no object list, so no END byte follows it and none is consumed.
        if ((opt & 0x01) != 0) return new MtefLineNode(new List<MtefNode>(), true);
        if ((opt & 0x04) != 0) U16();
        if ((opt & 0x02) != 0) SkipRuler();
        var items = ReadObjectList();
        return new MtefLineNode(items, false);
    }

    private MtefTextNode ReadChar(byte opt) {
        int tf   = SignedInt();
        int? tc  = null, sym = null;
        // The 16-bit character code is present unless bit 0x20 is set. For the symbol value, bit
        // 0x04 (one byte) takes precedence over bit 0x10 (two bytes).
        if ((opt & 0x20) == 0) tc  = U16();
        if ((opt & 0x04) != 0) sym = U8();
        else if ((opt & 0x10) != 0) sym = U16();

        string ch = "";
        // A non-zero character code wins; otherwise the symbol value is cast to a char. With
        // neither present, the text is empty. ConvertFromUtf32 throws for surrogate-range codes
        // such as 0xD800.
        if (tc.HasValue && tc.Value != 0) ch = char.ConvertFromUtf32(tc.Value);
        else if (sym.HasValue) ch = ((char)sym.Value).ToString();

        var embell = new List<int>();
        // Each embellishment is a record byte, an option byte for types outside NoOption (with a
        // nudge when 0x08 is set), and then one code byte, which is the only part stored. For
        // example, 06 00 02 00 stores [2], which EmbellLatex maps to \dot{...}, and the final 00
        // ends the list.
        if ((opt & 0x01) != 0) {
            while (!Eof()) {
                if (Peek() == 0x00) { U8(); break; }
                byte er = U8();
                if (!NoOption.Contains(er)) {
                    byte eo = U8();
                    if ((eo & 0x08) != 0) Nudge();
                }
                embell.Add(U8());
            }
        }
        return new MtefTextNode(ch, tf, embell, tc);
    }

    private MtefTmplNode ReadTmpl() {
        int sel = U8();
        int v1 = U8();
        // With the high bit clear, one byte is the variation. Otherwise its low 7 bits combine
        // with the next byte shifted left by 8. For example, 0x82 0x01 gives 2 | 256 = 258.
        int variation = (v1 & 0x80) != 0 ? (v1 & 0x7F) | (U8() << 8) : v1;
        int opt = U8();
        return new MtefTmplNode(sel, variation, opt, ReadObjectList());
    }

    private MtefPileNode ReadPile(byte opt) {
        // The alignment bytes are discarded; a ruler follows only when option bit 0x02 is set.
        U8();   // halign
        U8();   // valign
        if ((opt & 0x02) != 0) SkipRuler();
        return new MtefPileNode(ReadObjectList());
    }

    private MtefMatrixNode ReadMatrix() {
        U8();   // valign
        U8();   // h_just
        U8();   // v_just
        int rows = U8();
        int cols = U8();
        // Each bitset stores 2 bits for each of rows+1 (or cols+1) partitions, rounded up to whole
        // bytes. For example, rows=3 takes (8+7)/8 = 1 byte, and cols=4 takes (10+7)/8 = 2 bytes.
        Raw(((rows + 1) * 2 + 7) / 8);   // row_parts bitset
        Raw(((cols + 1) * 2 + 7) / 8);   // col_parts bitset
        return new MtefMatrixNode(rows, cols, ReadObjectList());
    }

    // Consume objects until the mandatory END record (0x00)
    private List<MtefNode> ReadObjectList() {
        // Stops at a zero byte, which it consumes, or at the end of the data. Null results from
        // non-content records are dropped, so they never take a slot position.
        var items = new List<MtefNode>();
        while (!Eof()) {
            if (Peek() == 0x00) { U8(); break; }
            var node = ReadRecord();
            if (node != null) items.Add(node);
        }
        return items;
    }

    // MTEF v5 equation-preferences block (spacing table, fence table bounds)
    private void ReadEqnPrefs() {
        // Two dimension arrays come first, then a counted list of entries, each an id followed by
        // one extra byte only when the id is non-zero.
        ReadDimArray();
        ReadDimArray();
        int n = U8();
        for (int i = 0; i < n; i++) {
            int id = UnsignedInt();
            if (id != 0) U8();
        }
    }

    // MTEF v5 nibble-packed dimension array (spacing / fence table)
    private void ReadDimArray() {
        int cnt = U8();
        int? pending = null;
        // Each byte supplies its high nibble, then its low nibble, held in pending. A low nibble
        // left over when the array ends is dropped with the closure, so the next array starts on a
        // byte boundary. For example, with cnt=1 and bytes 0x12 0x3F, the reads give sizekey 1,
        // then 2, 3 and F, which stops the loop.
        Func<int> nib = delegate() {
            int v;
            if (pending.HasValue) { v = pending.Value; pending = null; return v; }
            byte b = U8();
            pending = b & 0x0F;
            return (b >> 4) & 0x0F;
        };
        for (int b = 0; b < cnt; b++) {
            nib();   // sizekey
            int n;
            do { n = nib(); } while (n != 0x0F);   // dimension nibbles up to terminator
        }
    }

    private void SkipSize() {
        // The form byte is only peeked here; each branch consumes it as its first U8. The
        // predefined form is the form byte plus one more byte.
        byte form = Peek();
        if (form == 100) { U8(); U8(); U16(); return; }   // USERDEF: ht, depth, height
        if (form == 101) { U8(); U16(); return; }         // SYMBOL: percent
        U8(); U8();                                       // predefined: lp, sp
    }

    private void SkipColorDef(byte opt) {
        // Option bit 0x01 selects four 16-bit components; otherwise there are three.
        int n = (opt & 0x01) != 0 ? 4 : 3;   // CMYK or RGB component count
        for (int i = 0; i < n; i++) U16();
        if ((opt & 0x04) != 0) CString();    // color name
    }

    // RULER: u8(n_stops), stops * (u8(stop_type), u16(offset))
    private void SkipRuler() {
        int n = U8();
        for (int i = 0; i < n; i++) {
            U8();
            U16();
        }
    }
}
}
