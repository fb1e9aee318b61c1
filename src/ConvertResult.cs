/*
 * Holds the outcome of one conversion and renders it as a JSON object string. A failure carries
 * only the error text; a success carries both counts, their sum, the full output path and its bare
 * file name.
 */
namespace QuaveNia.MathConverter
{
    internal class ConvertResult
    {
        public bool Success;
        public string OutputFile = "";
        public int MathtypeCount;
        public int LatexCount;
        public string Error = "";

        public int TotalCount => MathtypeCount + LatexCount;

        public string ToJson()
        {
            if (!Success)
                return "{\"success\":false,\"error\":" + Program.JsonEscape(Error) + "}";
            // The file name is the last path segment, or an empty string when OutputFile is empty.
            string name = string.IsNullOrEmpty(OutputFile) ? "" : System.IO.Path.GetFileName(OutputFile);
            return "{\"success\":true"
                   + ",\"count\":" + TotalCount
                   + ",\"mathtype_count\":" + MathtypeCount
                   + ",\"latex_count\":" + LatexCount
                   + ",\"output_file\":" + Program.JsonEscape(OutputFile)
                   + ",\"filename\":" + Program.JsonEscape(name) + "}";
        }
    }
}
