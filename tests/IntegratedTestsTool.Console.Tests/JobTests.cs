/*
 * Runs the built program end to end through Cli.Run against a TestApi listener, in a fresh
 * temporary folder per test made by Cli.Folder, and checks the exit code, stdout and stderr text,
 * and the requests the listener recorded. The .http files cover splitting requests with ### and
 * ---, fenced C# scripts using jq and env, templates, multipart bodies, glob patterns and --debug
 * output. The --config tests start /bin/sh as the application and read files it writes. Those
 * files show which environment and working directory it got, and that it and its children are gone
 * after the run.
 */
using Xunit;

namespace IntegratedTestsTool.Console.Tests;

/// <summary>
/// One test a job of the program, each through the built program as its users run it.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Fence lines open and close scripts; only the csharp and cs fences below are run as C#.
    /// </summary>
    private const string Fence = "```";

    [Fact]
    public void RunsOneFileRequestByRequestAndReportsOk()
    {
        using var api = new TestApi();
        // Three requests share one file. The first script reads the fixed user through jq and
        // writes a Faker name to env. The second request's JSON body gets its braces from
        // interpolations, because a single-$ raw string treats a bare brace as a hole. The third
        // request's js fence must be ignored rather than compiled.
        var dir = Cli.Folder(("one.http", $"""
            ### read
            GET {api.BaseUrl}/users/7

            {Fence}csharp
            EnsureHttpSucceeded();
            Assert.AreEqual("Ada", jq.getString("name"));
            Assert.AreEqual(7, jq.getInt("id"));
            env["name"] = Faker.Name.FirstName();
            {Fence}
            ---
            POST {api.BaseUrl}/users
            Content-Type: application/json

            {"{"}"n":1{"}"}
            {Fence}cs
            EnsureHttpStatusEqual(200);
            {Fence}
            ---
            DELETE {api.BaseUrl}/users/7

            {Fence}js
            not C#, so never compiled
            {Fence}
            """));

        // Run returns the exit code, stdout and stderr; stderr is not needed here.
        var (exitCode, output, _) = Cli.Run(dir, null, "one.http");

        Assert.Equal(0, exitCode);
        // Each file is reported on an indented line ending in its time in parentheses, so only the
        // text up to the opening parenthesis is matched.
        Assert.Contains("    one.http ... OK (", output);
        Assert.Contains("  Tests : 1   OK : 1 (100%)   FAILED : 0 (0%)   INCONCLUSIVE : 0 (0%)", output);
        Assert.Contains("  Total : ", output);
        // The recorded order shows the requests are sent one after another in file order; RawUrl
        // holds only the path, so no host appears.
        Assert.Equal(["GET /users/7", "POST /users", "DELETE /users/7"], api.Requests.Select(r => r.Method + " " + r.Url));
        Assert.Equal("""{"n":1}""", api.Requests[1].Body);
    }

    [Fact]
    public void GlobGroupsFilesByDirectoryAndCountsEachOutcome()
    {
        using var api = new TestApi();
        // Files are created with z before y and b before a. The expected report order, a then b
        // and y before z, is therefore not creation order.
        var dir = Cli.Folder(
            ("b/z.http", $"GET {api.BaseUrl}/missing\n\n{Fence}csharp\nAssert.AreEqual(1, 2);\n{Fence}\n"),
            ("b/y.http", $"GET {api.BaseUrl}/users\n\n{Fence}csharp\nAssert.Inconclusive(\"no data\");\n{Fence}\n"),
            ("a/x.http", $"GET {api.BaseUrl}/users\n\n{Fence}csharp\nEnsureHttpSucceeded();\n{Fence}\n"));

        // A failed test and an inconclusive test still leave exit code 0, while a pattern matching
        // no file gives 1.
        var (exitCode, output, _) = Cli.Run(dir, null, "**/*.http");

        Assert.Equal(0, exitCode);
        // Timing suffixes such as " (12ms)" are cut from each line so lines compare exactly. Lines
        // are taken from "./a/" on, because other output may come before it.
        var lines = output.Split('\n').Select(l => System.Text.RegularExpressions.Regex.Replace(l, @" \(\d+ms\)$", "")).ToList();
        var first = lines.IndexOf("./a/");
        // A failing assertion prints its exception type and message. The line after it is the
        // response body, TestApi.User, because /missing answers 404 with the same JSON.
        Assert.Equal(
            ["./a/", "    x.http ... OK", "./b/", "    y.http ... INCONCLUSIVE: no data",
             "    z.http ... [AssertionException] Expected: <1> but was: <2>", TestApi.User],
            lines.Skip(first).Take(6));
        // One of three shows as 33%, the same under rounding down or to nearest.
        Assert.Contains("  Tests : 3   OK : 1 (33%)   FAILED : 1 (33%)   INCONCLUSIVE : 1 (33%)", output);

        // A pattern that matches nothing is reported on stderr with exit code 1, not as an empty
        // run with zero tests.
        var none = Cli.Run(dir, null, "c/*.http");
        Assert.Equal(1, none.ExitCode);
        Assert.Contains("No .http files matched: c/*.http", none.Error);
    }

    [Fact]
    public void TemplatesTakeEnvValuesAndCodeInUrlHeadersAndBody()
    {
        using var api = new TestApi();
        // With $$$, only {{{…}}} are holes, so {{env:…}} and {{code:…}} reach the file as literal
        // template text for the runner to fill.
        var dir = Cli.Folder(("t.http", $$$"""
            GET {{{api.BaseUrl}}}/users/7

            {{{Fence}}}csharp
            env["who"] = jq.getString("name");
            {{{Fence}}}
            ---
            PUT {{{api.BaseUrl}}}/items/{{env:who}}?sum={{code:1+2}}
            X-Who: {{env:WHO}}
            Content-Type: text/plain

            {{code:"x".ToUpper()}} {{env:who}} {{env:unknown}}
            """));

        var (exitCode, output, _) = Cli.Run(dir, null, "t.http");

        Assert.Equal(0, exitCode);
        Assert.Contains("t.http ... OK", output);
        // The second request is the PUT. Its url has env:who replaced by Ada from the first script
        // and code:1+2 evaluated to 3.
        var (_, url, headers, body) = api.Requests[1];
        Assert.Equal("/items/Ada?sum=3", url);
        // X-Who used {{env:WHO}} yet got Ada, so env names in templates match regardless of case.
        Assert.Equal("Ada", headers["X-Who"]);
        // An env name that was never set stays as its literal template text rather than becoming
        // empty.
        Assert.Equal("X Ada {{env:unknown}}", body);
    }

    [Fact]
    public void MultipartBodyIsSentAsFormParts()
    {
        using var api = new TestApi();
        // A hand-written multipart body with boundary XYZ; the runner is expected to rebuild it as
        // form parts, not send the text as is.
        var dir = Cli.Folder(("m.http", $"""
            POST {api.BaseUrl}/upload
            Content-Type: multipart/form-data; boundary=XYZ

            --XYZ
            Content-Disposition: form-data; name="title"

            Hello
            --XYZ
            Content-Disposition: form-data; name="file"; filename="a.txt"
            Content-Type: text/plain

            file text
            --XYZ--
            """));

        var (exitCode, _, _) = Cli.Run(dir, null, "m.http");

        Assert.Equal(0, exitCode);
        var (_, _, headers, body) = Assert.Single(api.Requests);
        Assert.StartsWith("multipart/form-data; boundary=", headers["Content-Type"]);
        // Splitting on the declared boundary gives the preamble, two parts and the closing "--":
        // four pieces, which shows XYZ is kept as the boundary.
        var parts = body.Split("--XYZ").Select(p => p.Trim()).ToArray();
        Assert.Equal(4, parts.Length);
        // The text part gains a text/plain; charset=utf-8 header ahead of Content-Disposition, and
        // the name loses its quotes, so parts are re-serialized rather than copied.
        Assert.StartsWith("Content-Type: text/plain; charset=utf-8\r\nContent-Disposition: form-data; name=title\r\n\r\nHello", parts[1]);
        Assert.Contains("Content-Type: text/plain\r\nContent-Disposition: form-data; name=file; filename=a.txt", parts[2]);
        // The file part keeps its own Content-Type and filename, and its text follows the blank
        // line.
        Assert.EndsWith("\r\n\r\nfile text", parts[2]);
        Assert.Equal("--", parts[3]);
    }

    [Fact]
    public void DebugPrintsStepsCallsBodiesAndTheEnvironment()
    {
        using var api = new TestApi();
        // The script sets b before a, so the listing below, a then b, shows the environment
        // printed sorted by name.
        var dir = Cli.Folder(("d.http", $"POST {api.BaseUrl}/users\n\nhello\n{Fence}csharp\nenv[\"b\"] = \"2\"; env[\"a\"] = \"1\";\n{Fence}\n"));

        var (_, output, _) = Cli.Run(dir, null, "d.http", "--debug");

        Assert.Contains("Executing step: 1", output);
        Assert.Contains($"RestApi call: [POST] {api.BaseUrl}/users", output);
        Assert.Contains("Request: hello", output);
        Assert.Contains("Response: " + TestApi.User, output);
        // The environment dump is a header line followed by one indented name=value line per
        // entry.
        Assert.Contains("Environment: \n  a=1\n  b=2\n", output);
    }

    [Fact]
    public void ReadmePrintsTheEmbeddedReadme()
    {
        // README.md in the repository root is the text the program must print, followed by one
        // newline.
        var readme = File.ReadAllText(Path.Combine(Cli.RepositoryRoot, "README.md"));

        Assert.Equal(readme + "\n", Cli.Run(Cli.RepositoryRoot, null, "--readme").Output);
        // The bare word readme also prints it, even next to a pattern that matches no file.
        Assert.Equal(readme + "\n", Cli.Run(Cli.RepositoryRoot, null, "no-such.http", "readme").Output);
    }

    [Fact]
    public void ConfigStartsTheApplicationWithItsEnvironmentAndStopsItAndItsChildren()
    {
        using var api = new TestApi();
        // The app folder exists only through .keep. The shell writes child.pid and greeting.txt
        // there, which shows WorkingDirectory was applied. It prints "app is ready" while the
        // config waits for "IS READY".
        var dir = Cli.Folder(
            ("app/.keep", ""),
            ("ok.http", $"GET {api.BaseUrl}/users\n"),
            ("config.json", """
                { "Application": {
                    "Path": "/bin/sh",
                    "Arguments": "-c \"sleep 300 & echo $! > child.pid; echo $GREETING > greeting.txt; echo app is ready; wait\"",
                    "WorkingDirectory": "app",
                    "EnvironmentVariables": { "GREETING": "hi" },
                    "ReadyWhenOutputContains": "IS READY" } }
                """));

        var (exitCode, output, _) = Cli.Run(dir, null, "--debug", "--config", "config.json", "ok.http");

        Assert.Equal(0, exitCode);
        // In debug mode, application output is echoed with an [app] prefix. The ready text matched
        // despite differing case, so the match ignores case.
        Assert.Contains("  [app] app is ready", output);
        Assert.Contains("Tests : 1   OK : 1 (100%)", output);
        Assert.Equal("hi", File.ReadAllText(Path.Combine(dir, "app", "greeting.txt")).Trim());
        // The background sleep started by the shell must be gone too, so stopping the application
        // reaches its child processes; IsAlive counts a zombie as dead.
        Assert.False(Cli.IsAlive(int.Parse(File.ReadAllText(Path.Combine(dir, "app", "child.pid")))));
    }

    [Fact]
    public void ApplicationWithoutReadyTextEndsTheRunAfterTheTimeoutAndIsStopped()
    {
        // No TestApi is needed: the port-1 url is never called, because the run must stop while
        // waiting for "never".
        var dir = Cli.Folder(
            ("ok.http", "GET http://127.0.0.1:1/\n"),
            ("config.json", """
                { "Application": { "Path": "/bin/sh", "Arguments": "-c \"sleep 300 & echo $! > child.pid; wait\"",
                  "ReadyWhenOutputContains": "never", "StartupTimeoutSeconds": 1 } }
                """));

        var (exitCode, output, error) = Cli.Run(dir, null, "--config", "config.json", "ok.http");

        Assert.NotEqual(0, exitCode);
        // The timeout message goes to stderr and no test file is reported.
        Assert.Contains("Application did not output \"never\" within 1s.", error);
        Assert.DoesNotContain("ok.http", output);
        // The shell's background child is still stopped when startup fails.
        Assert.False(Cli.IsAlive(int.Parse(File.ReadAllText(Path.Combine(dir, "child.pid")))));
    }

    /// <summary>
    /// The application here writes the DB variable to cs.txt and the output of SqlLocalDB info
    /// Tests to info.txt, then prints ready.
    /// </summary>
    private static (string Dir, Dictionary<string, string> Environment) LocalDbSetup(string url)
    {
        var dir = Cli.Folder(
            ("ok.http", $"GET {url}/users\n"),
            ("config.json", """
                { "Application": { "Path": "/bin/sh",
                    "Arguments": "-c \"echo \\\"$DB\\\" > cs.txt; SqlLocalDB info Tests > info.txt; echo ready; sleep 300\"",
                    "ReadyWhenOutputContains": "ready",
                    "SqlLocalDb": { "InstanceName": "Tests", "DatabaseName": "Shop", "EnvironmentVariableName": "DB" } } }
                """));
        // The repository's stubs folder goes first on PATH, so the SqlLocalDB command resolves
        // there before any installed one. TMPDIR is the test folder, where the tests look for the
        // instance's folder.
        var path = Path.Combine(Cli.RepositoryRoot, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        return (dir, new() { ["PATH"] = path, ["TMPDIR"] = dir });
    }

    [Fact]
    public void SqlLocalDbInstanceRunsForTheApplicationAndIsDeletedAfterIt()
    {
        using var api = new TestApi();
        var (dir, environment) = LocalDbSetup(api.BaseUrl);

        var (exitCode, output, _) = Cli.Run(dir, environment, "--config", "config.json", "ok.http");

        Assert.Equal(0, exitCode);
        Assert.Contains("ok.http ... OK", output);
        // The connection string built from instance Tests and database Shop reaches the
        // application under the configured variable DB.
        Assert.Equal(@"Server=(localdb)\Tests;Database=Shop;Integrated Security=true", File.ReadAllText(Path.Combine(dir, "cs.txt")).Trim());
        // The instance was running while the application ran, and its folder is gone afterwards,
        // matching the stop and delete done on disposal.
        Assert.Contains("State:              Running", File.ReadAllText(Path.Combine(dir, "info.txt")));
        Assert.False(Directory.Exists(Path.Combine(dir, "SqlLocalDB-stand-in", "Tests")));
    }

    [Fact]
    public void SqlLocalDbFailureEndsTheRunWithTheCommandsMessage()
    {
        var (dir, environment) = LocalDbSetup("http://127.0.0.1:1");
        // Creating the instance's folder beforehand makes the create command fail. The run must
        // then end before the application starts, as the missing cs.txt shows.
        Directory.CreateDirectory(Path.Combine(dir, "SqlLocalDB-stand-in", "Tests"));

        var (exitCode, output, error) = Cli.Run(dir, environment, "--config", "config.json", "ok.http");

        Assert.NotEqual(0, exitCode);
        // The exception carries the command's own output, so that text reaches stderr.
        Assert.Contains("failed: the instance already exists.", error);
        Assert.False(File.Exists(Path.Combine(dir, "cs.txt")));
        Assert.DoesNotContain("ok.http", output);
    }

    [Fact]
    public void UsageErrorsExitWithOne()
    {
        // Options without a pattern print usage to stderr and exit 1.
        var noPattern = Cli.Run(Cli.RepositoryRoot, null, "--debug");
        Assert.Equal(1, noPattern.ExitCode);
        Assert.StartsWith("Usage: IntegratedTestsTool.Console.exe [--debug] [--config <config.json>] <pattern|file.http>", noPattern.Error);

        // A --config with no path after it gets its own one-line error and exit code 1.
        var noConfigPath = Cli.Run(Cli.RepositoryRoot, null, "x.http", "--config");
        Assert.Equal(1, noConfigPath.ExitCode);
        Assert.Equal("--config requires a file path argument.", noConfigPath.Error.Trim());
    }
}
