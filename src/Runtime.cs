/*
 * Runs every request of an .http file in order. For each one it resolves placeholders in the URL,
 * body and header values, sends the request, and runs any C#-tagged script attached to it against
 * the response. One case-insensitive environment dictionary lives for the whole file. It is handed
 * to each script and read by later {{env:...}} placeholders, so entries added during one step
 * reach the following steps. A script failure stops the run with a ScriptExecutionException that
 * carries the response.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace IntegratedTestsTool.Console.Core
{
    public class Runtime
    {
        /// <summary>
        /// Fence languages that select the C# script runner; scripts with any other tag, or none,
        /// are not run.
        /// </summary>
        private static readonly HashSet<string> DotnetLanguages = new(StringComparer.OrdinalIgnoreCase)
        {
            "csharp", "cs", "dotnet"
        };

        /// <summary>
        /// Matches {{env:NAME}} and {{code:EXPR}}; the captured value cannot contain '}'.
        /// </summary>
        private static readonly Regex TemplateRegex = new Regex(@"\{\{(?<kind>env|code):(?<value>[^}]+)\}\}", RegexOptions.Compiled);

        private HttpClientInterop httpClient;
        private DotnetScriptInterop scriptInterop;

        public Runtime(
            HttpClientInterop httpClient,
            DotnetScriptInterop scriptInterop)
        {
            this.httpClient = httpClient;
            this.scriptInterop = scriptInterop;
        }

        public async Task RunFileAsync(
            string filePath,
            CancellationToken cancellationToken = default)
        {
            var source = await File.ReadAllTextAsync(filePath, cancellationToken);
            var parser = new HttpFileParser();

            IReadOnlyList<HttpRequest> requests = parser.Parse(source);
            var environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            
            int stepId = 0;
            
            foreach (var request in requests)
            {
                DebugOutput.WriteLine("------------------------------------------------------------------");
                DebugOutput.WriteLine($"Executing step: {++stepId}");

                var resolvedUrl = await ResolveAsync(request.Url, environment, cancellationToken);
                var resolvedBody = request.Body == null ? null : await ResolveAsync(request.Body, environment, cancellationToken);
                var resolvedHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                
                foreach (var (headerName, headerValue) in request.Headers)
                {
                    resolvedHeaders[headerName] = await ResolveAsync(headerValue, environment, cancellationToken);
                }

                // Scripts are passed on unresolved; only the URL, body and header values have
                // placeholders replaced.
                var resolvedRequest = new HttpRequest(
                    request.Name,
                    request.Method,
                    resolvedUrl,
                    resolvedHeaders,
                    resolvedBody,
                    request.Script,
                    request.ScriptLanguage);
                
                DebugOutput.WriteLine($"RestApi call: [{resolvedRequest.Method}] {resolvedRequest.Url}");

                if (!string.IsNullOrEmpty(resolvedRequest.Body))
                {
                    DebugOutput.WriteLine($"Request: {resolvedRequest.Body}");
                }

                var result = await httpClient.ExecuteAsync(resolvedRequest, cancellationToken);

                DebugOutput.WriteLine($"Response: {result.Body}");

                // Only script failures are wrapped; an error while sending the request propagates
                // unchanged.
                try
                {
                    if (request.Script is not null && DotnetLanguages.Contains(request.ScriptLanguage))
                    {
                        await scriptInterop.ExecuteAsync(request.Script, result, environment, cancellationToken);
                    }
                }
                catch(Exception ex)
                {
                    throw new ScriptExecutionException()
                    {
                        HttpResult = result,
                        ThrowedException = ex
                    };
                }

                DebugOutput.WriteLine("");
            }

            // Reached only when every step succeeded, since any exception leaves the loop.
            if (environment.Count > 0)
            {
                DebugOutput.WriteLine("Environment: ");
                foreach (var kv in environment.OrderBy(e => e.Key))
                {
                    DebugOutput.WriteLine($"  {kv.Key}={kv.Value}");
                }
            }
            
            DebugOutput.WriteLine("");
        }

        /// <summary>
        /// Copies the text between matches and substitutes each match in order. For 'a{{env:x}}b'
        /// with x=1, the match starts at 1 with length 9: 'a' is copied, then '1', last becomes 10,
        /// and the tail 'b' gives 'a1b'. An unknown env name leaves the placeholder text as
        /// written, and each code placeholder compiles and runs a separate script.
        /// </summary>
        private async Task<string> ResolveAsync(string text, Dictionary<string, string> environment, CancellationToken cancellationToken)
        {
            var matches = TemplateRegex.Matches(text);
            if (matches.Count == 0)
            {
                return text;
            }

            var sb = new StringBuilder();

            var last = 0;
            foreach (Match match in matches)
            {
                sb.Append(text, last, match.Index - last);

                var kind = match.Groups["kind"].Value;
                var value = match.Groups["value"].Value;

                var replacement = kind switch
                {
                    "env" => environment.TryGetValue(value, out var v) ? v : match.Value,
                    "code" => await scriptInterop.EvaluateExpressionAsync(value, cancellationToken),
                    _ => match.Value
                };

                sb.Append(replacement);
                last = match.Index + match.Length;
            }

            sb.Append(text, last, text.Length - last);

            return sb.ToString();
        }
    }

    /// <summary>
    /// Carries the response of the step whose script failed, together with the exception the script
    /// raised.
    /// </summary>
    public class ScriptExecutionException : Exception
    {
        public required Exception ThrowedException { get; set; }

        public required HttpResult HttpResult { get; set; }
    }
}
