/*
 * Turns a parsed HttpRequest into an HttpRequestMessage, sends it through the injected HttpClient,
 * and returns the status code with the body read as a string. BuildRequestMessage chooses the
 * content. With a multipart/form-data Content-Type, BuildMultipartContent re-parses the raw body
 * into form parts; any other body is sent as string content. Headers other than Content-Type go on
 * the request, or on the content when the request refuses them.
 */
using System.Net.Http.Headers;
using System.Text;

namespace IntegratedTestsTool.Console.Core
{
    public sealed record HttpResult(int StatusCode, string Body);

    public class HttpClientInterop
    {
        /// <summary>
        /// Supplied by the caller and not disposed here.
        /// </summary>
        private HttpClient httpClient;

        public HttpClientInterop(HttpClient httpClient)
        {
            this.httpClient = httpClient;
        }

        /// <summary>
        /// Any status code is returned as a result rather than raised, and the body is read whole
        /// as text.
        /// </summary>
        public async Task<HttpResult> ExecuteAsync(
            HttpRequest request,
            CancellationToken cancellationToken = default)
        {
            using var message = BuildRequestMessage(request);
            using var response = await httpClient.SendAsync(message, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);

            return new HttpResult((int)response.StatusCode, body);
        }

        private static HttpRequestMessage BuildRequestMessage(
            HttpRequest request)
        {
            var message = new HttpRequestMessage(
                new HttpMethod(request.Method),
                request.Url);

            // With no body no content is created, so a declared Content-Type is dropped, because
            // the header loop below skips it.
            if (request.Body != null)
            {
                request.Headers.TryGetValue("Content-Type", out var contentType);

                if (contentType?.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) is true)
                {
                    message.Content = BuildMultipartContent(request.Body, contentType);
                }
                else
                {
                    // Falls back to application/octet-stream when no Content-Type header was
                    // declared. Parsed, so a declared charset or other parameter is kept; the
                    // UTF-8 charset is added only when none was declared.
                    var mediaType = MediaTypeHeaderValue.Parse(contentType ?? "application/octet-stream");
                    mediaType.CharSet ??= Encoding.UTF8.WebName;
                    message.Content = new StringContent(
                        request.Body,
                        Encoding.UTF8,
                        mediaType);
                }
            }

            foreach (var (headerName, headerValue) in request.Headers)
            {
                // Content-Type is already carried by the content built above, either as the parsed
                // media type or as the multipart boundary header.
                if (string.Equals(headerName, "Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Without validation, so values from the file are passed through as written. Other
                // content headers (Content-Language, ...) are refused here and go on the content.
                if (!message.Headers.TryAddWithoutValidation(headerName, headerValue))
                {
                    message.Content?.Headers.TryAddWithoutValidation(headerName, headerValue);
                }
            }

            return message;
        }

        /// <summary>
        /// Parses a raw multipart body (already split from the .http file) into a real
        /// MultipartFormDataContent. The boundary is extracted from the Content-Type header.
        /// </summary>
        private static MultipartFormDataContent BuildMultipartContent(string body, string contentType)
        {
            // Without a boundary parameter the body is discarded, and an empty multipart content
            // with a generated boundary is sent.
            var boundary = ExtractBoundary(contentType);

            if (boundary == null)
            {
                return [];
            }

            // This content writes its own Content-Type header carrying the boundary, in place of
            // the declared header that the header loop skips.
            var result = new MultipartFormDataContent(boundary);

            // Normalise line endings and split on the boundary separator.
            body = body.Replace("\r\n", "\n").Replace("\r", "\n");

            var separator = "--" + boundary;
            // With boundary X, a body made of '--X', a Content-Disposition line with name="a", a
            // blank line, 'hello' and '--X--' splits into three pieces: an empty preamble, one
            // part holding the header and 'hello', and a final '--', which is skipped below.
            var parts = body.Split(new[] { separator }, StringSplitOptions.None);

            foreach (var part in parts)
            {
                // Skip the preamble (before the first boundary) and the closing "--".
                var trimmed = part.Trim('\n');
                if (string.IsNullOrWhiteSpace(trimmed) || trimmed == "--")
                {
                    continue;
                }

                // Each part: headers block, blank line, content.
                var blankLineIdx = part.IndexOf("\n\n", StringComparison.Ordinal);
                if (blankLineIdx < 0)
                {
                    continue;
                }

                var headersBlock = part[..blankLineIdx].Trim('\n');
                var partContent = part[(blankLineIdx + 2)..].Trim('\n');

                // Parse part headers into a dictionary.
                var partHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var hLine in headersBlock.Split('\n'))
                {
                    var colon = hLine.IndexOf(':');
                    // Lines without a colon, or starting with one, are ignored; a repeated header
                    // keeps its last value.
                    if (colon > 0)
                    {
                        partHeaders[hLine[..colon].Trim()] = hLine[(colon + 1)..].Trim();
                    }
                }

                // Parts without Content-Disposition, or without a name parameter, are skipped.
                if (!partHeaders.TryGetValue("Content-Disposition", out var disposition))
                {
                    continue;
                }

                var name = ExtractDispositionParam(disposition, "name");
                var filename = ExtractDispositionParam(disposition, "filename");

                if (name == null)
                {
                    continue;
                }

                // All parts are added as StringContent, preserving Content-Type when present.
                var fileContent = new StringContent(partContent, Encoding.UTF8);
                // StringContent starts as text/plain with a UTF-8 charset. A part Content-Type
                // replaces that, and an invalid one makes Parse throw FormatException.
                if (partHeaders.TryGetValue("Content-Type", out var partType))
                {
                    fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse(partType);
                }

                if (filename != null)
                {
                    result.Add(fileContent, name, filename);
                }
                else
                {
                    result.Add(fileContent, name);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the first ';'-separated parameter that starts with boundary=, ignoring case and
        /// stripping quotes: 'multipart/form-data; boundary="abc"' gives abc. Returns null when
        /// there is none.
        /// </summary>
        private static string? ExtractBoundary(string contentType)
        {
            foreach (var part in contentType.Split(';'))
            {
                var trimmed = part.Trim();
                if (trimmed.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))
                {
                    return trimmed["boundary=".Length..].Trim('"');
                }
            }

            return null;
        }

        /// <summary>
        /// Same scan for Content-Disposition. For 'form-data; name="file"; filename="a.txt"', name
        /// gives file and filename gives a.txt. The filename parameter never matches the 'name='
        /// prefix, because each trimmed parameter is matched from its start.
        /// </summary>
        private static string? ExtractDispositionParam(string disposition, string paramName)
        {
            foreach (var part in disposition.Split(';'))
            {
                var trimmed = part.Trim();
                var prefix = paramName + "=";

                if (trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return trimmed[prefix.Length..].Trim('"');
                }
            }

            return null;
        }
    }
}
