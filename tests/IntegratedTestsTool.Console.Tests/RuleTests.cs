/*
 * Tests the runner's parts directly, without starting the program. Covered are HttpFileParser on a
 * crafted source, JqContext lookups on missing, null and non-JSON input, and ScriptGlobals status
 * checks and assertions. Also covered are the body HttpClientInterop sends, read through a
 * capturing handler, and DotnetScriptInterop compiling scripts and evaluating expressions.
 */
using System.Net;
using IntegratedTestsTool.Console.Core;
using Xunit;

namespace IntegratedTestsTool.Console.Tests;

/// <summary>
/// The rules that the jobs rest on: the parser, the jq lookups, the script assertions, the
/// multipart body and script compilation.
/// </summary>
public class RuleTests
{
    [Fact]
    public void ParserSplitsRequestsHeadersBodiesAndFencedScripts()
    {
        // Lines are joined with CRLF so Windows line endings are parsed. The first line comes
        // before any request and is dropped, and each ### line names the request after it.
        var source = string.Join("\r\n",
            "this line is not a request", "### first", "", "post http://h/a", "X-A: 1", "no colon", "x-a: 2", "",
            "line 1", "", "line 2", "````cs ignored words", "var s = \"```\";", "```", "````", "---",
            "GET http://h/b", "", "---", "---", "GET http://h/c", "---", "GET http://h/d", "", "### e", "GET http://h/e");

        var requests = new HttpFileParser().Parse(source);

        // Five requests result: two --- lines with nothing between them add none, and ### e starts
        // the last request without a separator.
        Assert.Equal(5, requests.Count);
        var first = requests[0];
        // The method is upper-cased from post, and the name comes from the ### line.
        Assert.Equal(("first", "POST", "http://h/a"), (first.Name, first.Method, first.Url));
        // Header names match without case, so x-a: 2 replaces X-A: 1, and the line without a colon
        // is skipped.
        Assert.Equal("2", Assert.Single(first.Headers).Value);
        // The body keeps its inner blank line; the blank line after the headers is not part of it.
        Assert.Equal("line 1\n\nline 2", first.Body!.ReplaceLineEndings("\n"));
        // A four-backtick fence closes only on four backticks, so the inner ``` line stays in the
        // script. The language is the first word after the fence.
        Assert.Equal(("cs", "var s = \"```\";\n```"), (first.ScriptLanguage, first.Script!.ReplaceLineEndings("\n")));
        var second = requests[1];
        // A request with no ### line has an empty name, and one with no body or script has null
        // for both.
        Assert.Equal(("", "GET", null, null), (second.Name, second.Method, second.Body, second.Script));
        Assert.Equal(["http://h/c", "http://h/d", "http://h/e"], requests.Skip(2).Select(r => r.Url));
        Assert.Equal((null, "e"), (requests[3].Body, requests[4].Name));
    }

    [Fact]
    public void JqTellsMissingFromNullAndFlattensArrays()
    {
        var jq = new JqContext("""{"a":null,"n":5,"b":true,"items":[1,2],"when":"2024-05-01T10:00:00Z"}""");

        // A key present with null gives null, while a missing key throws.
        Assert.Null(jq.getString("a"));
        Assert.Throws<KeyNotFoundException>(() => jq.getString("missing"));
        Assert.Equal(["1", "2"], jq.getStringArray("items"));
        // items and items[*] both flatten the array into strings, and a missing array gives an
        // empty one.
        Assert.Equal(["1", "2"], jq.getStringArray("items[*]"));
        Assert.Empty(jq.getStringArray("missing"));
        // getInt and getBool return null for a missing key, but getBoolean throws.
        Assert.Equal((5, (int?)null), (jq.getInt("n"), jq.getInt("missing")));
        Assert.Equal((true, (bool?)null), (jq.getBool("b"), jq.getBool("missing")));
        Assert.Throws<KeyNotFoundException>(() => jq.getBoolean("missing"));
        Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc), jq.getDateTime("when"));
        // Non-JSON text does not fail at construction; a lookup on it throws KeyNotFoundException
        // like a missing key.
        Assert.Throws<KeyNotFoundException>(() => new JqContext("<html>not json</html>").getString("a"));
    }

    [Fact]
    public void StatusChecksAndAssertionsThrowTheExceptionsTheRunnerReports()
    {
        // Status checks need only the status code, so each case uses an empty body and
        // environment.
        ScriptGlobals Globals(int status) => new(new HttpResult(status, ""), []);

        // The success range is 200 to 299: 299 passes, while 199 and 300 throw.
        Globals(299).EnsureHttpSucceeded();
        Assert.Throws<AssertionException>(() => Globals(300).EnsureHttpSucceeded());
        Assert.Throws<AssertionException>(() => Globals(199).EnsureHttpSucceeded());
        Assert.Throws<AssertionException>(() => Globals(201).EnsureHttpStatusEqual(200));
        var assert = Globals(200).Assert;
        // Contains takes the expected text first and compares case-sensitively. Its default
        // message quotes both values, and a custom message replaces it.
        Assert.Equal("Expected <ok> to contain <OK>.", Assert.Throws<AssertionException>(() => assert.Contains("OK", "ok")).Message);
        Assert.Equal("custom", Assert.Throws<AssertionException>(() => assert.IsTrue(false, "custom")).Message);
        Assert.Throws<InconclusiveException>(() => assert.Inconclusive());
    }

    /// <summary>
    /// Captures what HttpClientInterop sends, so the multipart body is read without a server.
    /// </summary>
    private sealed class CapturingHandler : HttpMessageHandler
    {
        /// <summary>
        /// Both fields hold what the last request sent.
        /// </summary>
        public string? ContentType;
        public string Body = "";

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            ContentType = request.Content?.Headers.ContentType?.ToString();
            Body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{}") };
        }
    }

    /// <summary>
    /// Builds one POST through the parser, whose body is the text after the blank line, and sends
    /// it to the capturing handler instead of the network.
    /// </summary>
    private static async Task<CapturingHandler> SendAsync(string contentType, string body)
    {
        var handler = new CapturingHandler();
        var request = Assert.Single(new HttpFileParser().Parse($"POST http://h/\nContent-Type: {contentType}\n\n{body}"));
        await new HttpClientInterop(new HttpClient(handler)).ExecuteAsync(request);
        return handler;
    }

    [Fact]
    public async Task BodiesKeepTheirDeclaredContentTypeAndMultipartNeedsABoundary()
    {
        Assert.Equal("application/json; charset=utf-8", (await SendAsync("application/json; charset=utf-8", "{}")).ContentType);

        // The first part has a filename but no name, and is expected to be dropped.
        var body = "--B\nContent-Disposition: form-data; filename=\"nameless.txt\"\n\ndropped\n" +
                   "--B\nContent-Disposition: form-data; name=\"kept\"\n\nvalue\n--B--";

        // A quoted boundary is accepted and kept as written in the header.
        var quoted = await SendAsync("multipart/form-data; boundary=\"B\"", body);
        Assert.Equal("multipart/form-data; boundary=\"B\"", quoted.ContentType);
        Assert.DoesNotContain("dropped", quoted.Body);
        Assert.Contains("name=kept\r\n\r\nvalue\r\n--B--", quoted.Body);

        // Without a boundary, even the kept part's value is not sent.
        var withoutBoundary = await SendAsync("multipart/form-data", body);
        Assert.DoesNotContain("value", withoutBoundary.Body);
    }

    [Fact]
    public async Task ScriptCompileErrorGivesTheFirstErrorAndExpressionsGiveText()
    {
        var interop = new DotnetScriptInterop();

        // A compile error surfaces as InvalidOperationException carrying the compiler's message.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => interop.ExecuteAsync("int x = \"text\";", new HttpResult(200, ""), []));
        Assert.Contains("Cannot implicitly convert type 'string' to 'int'", error.Message);
        // A null string result comes back as empty text, and a non-string result becomes its text:
        // 6 for the sum.
        Assert.Equal("", await interop.EvaluateExpressionAsync("(string)null"));
        Assert.Equal("6", await interop.EvaluateExpressionAsync("new[] { 1, 2, 3 }.Sum()"));
    }
}
