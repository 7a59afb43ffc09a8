using System.Text;
using System.Text.RegularExpressions;

namespace IntegratedTestsTool.Console.Core
{
    /// <summary>
    /// A single request parsed out of an .http file, including any embedded file scripts.
    /// </summary>
    public sealed class HttpRequest
    {
        public string Name { get; }

        public string Method { get; }

        public string Url { get; }

        public IReadOnlyDictionary<string, string> Headers { get; }

        public string? Body { get; }

        public string? Script { get; }

        public string? ScriptLanguage { get; }

        internal HttpRequest(
            string name,
            string method,
            string url,
            Dictionary<string, string> headers,
            string? body,
            string? script,
            string? scriptLanguage)
        {
            Name = name;
            Method = method;
            Url = url;
            Headers = headers;
            Body = body;
            Script = script;
            ScriptLanguage = scriptLanguage;
        }

        /// <summary>
        /// Unnamed requests show only method and URL.
        /// </summary>
        public override string ToString()
            => string.IsNullOrEmpty(Name) ? $"{Method} {Url}" : $"{Method} {Url} ({Name})";
    }

    public sealed class HttpFileParser
    {
        /// <summary>
        /// Parses an .http file into a sequence of requests. Each request may carry an embedded
        /// file script (a fenced block following the request) and declared headers.
        /// </summary>
        public IReadOnlyList<HttpRequest> Parse(string source)
        {
            ArgumentNullException.ThrowIfNull(source);

            var lines = source.Split('\n');
            var requests = new List<HttpRequest>();

            var i = 0;
            while (i < lines.Length)
            {
                // Lines are split on '\n' only, so each line's trailing '\r' from CRLF files is
                // removed before matching.
                var line = lines[i].TrimEnd('\r');

                // Skip blank lines and request separators outside a request definition.
                if (string.IsNullOrWhiteSpace(line) || SeparatorRegex.IsMatch(line))
                {
                    i++;
                    continue;
                }

                // Optional request name comment: "### name". The comment always precedes a request.
                var requestName = string.Empty;
                var nameMatch = NameRegex.Match(line);
                if (nameMatch.Success)
                {
                    requestName = nameMatch.Groups["name"].Value.Trim();
                    // A name comment at end of file yields no request.
                    i++;

                    // Blank lines may separate the comment from the request line.
                    while (i < lines.Length && string.IsNullOrWhiteSpace(lines[i].TrimEnd('\r')))
                    {
                        i++;
                    }

                    if (i >= lines.Length)
                    {
                        break;
                    }

                    line = lines[i].TrimEnd('\r');
                }

                var requestMatch = RequestLineRegex.Match(line);
                // Lines that are not request lines, including unknown methods, are skipped one at
                // a time.
                if (!requestMatch.Success)
                {
                    i++;
                    continue;
                }

                var method = requestMatch.Groups["method"].Value.ToUpperInvariant();
                var url = requestMatch.Groups["url"].Value;

                i++;

                // Headers.
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                while (i < lines.Length)
                {
                    var headerLine = lines[i].TrimEnd('\r');

                    // The first blank line, a separator or a name comment ends headers; lines
                    // without a colon are ignored, and a repeated header keeps its last value.
                    if (string.IsNullOrWhiteSpace(headerLine) || SeparatorRegex.IsMatch(headerLine) || NameRegex.IsMatch(headerLine))
                    {
                        break;
                    }

                    var headerMatch = HeaderRegex.Match(headerLine);
                    if (headerMatch.Success)
                    {
                        headers[headerMatch.Groups["name"].Value.Trim()] = headerMatch.Groups["value"].Value.Trim();
                    }

                    i++;
                }

                // Body: everything up to the next separator, name comment or the start of a file
                // script block.
                // A file script is a fenced block that appears on a line of its own.
                if (i < lines.Length && string.IsNullOrWhiteSpace(lines[i].TrimEnd('\r')))
                {
                    i++;
                }

                var body = ConsumeBody(lines, ref i);

                string? script = null;
                var scriptLanguage = string.Empty;

                // A file script is a fenced block that appears on a line of its own, following the
                // request. Skip any blank lines, then check for a fence opener.
                var scanIdx = i;

                while (scanIdx < lines.Length && string.IsNullOrWhiteSpace(lines[scanIdx].TrimEnd('\r')))
                {
                    scanIdx++;
                }

                if (scanIdx < lines.Length)
                {
                    var fenceMatch = FenceOpenRegex.Match(lines[scanIdx].TrimEnd('\r'));
                    if (fenceMatch.Success)
                    {
                        // The cursor moves only when a fence is found, so blank lines before a
                        // non-fence line are left for the outer loop to skip.
                        i = scanIdx;

                        var consumed = ConsumeScript(lines, ref i, fenceMatch);
                        script = consumed.Script;
                        scriptLanguage = consumed.Language;
                    }
                }

                // Two separators in a row or a trailing separator produce no empty request because
                // blank and separator lines are skipped first.
                requests.Add(new HttpRequest(requestName, method, url, headers, body, script, scriptLanguage));
            }

            return requests;
        }

        private static string? ConsumeBody(string[] lines, ref int i)
        {
            var bodyBuilder = new StringBuilder();

            while (i < lines.Length)
            {
                var line = lines[i].TrimEnd('\r');

                // A fence line or the next request's name comment ends the body, so a body cannot
                // contain a line starting with three backticks or "###".
                if (SeparatorRegex.IsMatch(line) || FenceOpenRegex.IsMatch(line) || NameRegex.IsMatch(line))
                {
                    break;
                }

                if (bodyBuilder.Length > 0)
                {
                    bodyBuilder.AppendLine();
                }

                bodyBuilder.Append(line);
                i++;
            }

            var body = bodyBuilder.ToString().Trim();

            // A whitespace-only body is treated as no body.
            return body.Length > 0 ? body : null;
        }

        /// <summary>
        /// Reads fenced code-block content, supporting fences longer than three backticks so content
        /// that itself contains ``` markers does not terminate the block early.
        /// </summary>
        private static (string? Script, string Language) ConsumeScript(string[] lines, ref int i, Match openMatch)
        {
            var fence = openMatch.Groups["fence"].Value;
            var language = openMatch.Groups["lang"].Value;

            var scriptBuilder = new StringBuilder();

            // Skip the opening fence line.
            i++;

            while (i < lines.Length)
            {
                var line = lines[i].TrimEnd('\r');
                var trimmed = line.Trim();

                // A closing line is backticks only and at least as long as the opener; a
                // four-backtick fence is not closed by three.
                if (trimmed.Length >= fence.Length && trimmed == new string('`', trimmed.Length))
                {
                    i++;

                    break;
                }

                if (scriptBuilder.Length > 0)
                {
                    scriptBuilder.AppendLine();
                }

                scriptBuilder.Append(line);
                i++;
            }

            var script = scriptBuilder.ToString().Trim();

            // An unclosed fence takes everything to end of file as the script.
            return (script.Length > 0 ? script : null, language);
        }

        // ---------------------------------------------------------------------------------------
        // Compiled regexes.
        // ---------------------------------------------------------------------------------------

        private static readonly Regex NameRegex = new Regex(
            @"^###\s*(?<name>.*)$",
            RegexOptions.Compiled);

        private static readonly Regex RequestLineRegex = new Regex(
            @"^(?<method>GET|POST|PUT|DELETE|PATCH|HEAD|OPTIONS)\s+(?<url>\S+)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private static readonly Regex HeaderRegex = new Regex(
            @"^(?<name>[^:]+):\s*(?<value>.*)$",
            RegexOptions.Compiled);

        /// <summary>
        /// The language is the first word after the fence; any text after it is ignored.
        /// </summary>
        private static readonly Regex FenceOpenRegex = new Regex(
            @"^(?<fence>`{3,})\s*(?<lang>[^\s`]*).*$",
            RegexOptions.Compiled);

        private static readonly Regex SeparatorRegex = new Regex(
            @"^\s*---\s*$",
            RegexOptions.Compiled);
    }
}
