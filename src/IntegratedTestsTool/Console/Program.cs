/*
 * Runs a command-line test session: it parses the arguments, loads an optional JSON configuration,
 * expands a file path or glob into .http files grouped by directory, and runs each file through a
 * Runtime built on one shared HttpClient. Before any test runs, it can start a SQL LocalDB handle
 * and an application process, passing the database connection string to the process through an
 * environment variable. Each file is reported as OK, INCONCLUSIVE or failed with its duration, and
 * a summary of counts, percentages and times closes the run. The application and database handles
 * are disposed when Main exits.
 */
using System.Diagnostics;
using IntegratedTestsTool.Console.Core;
using Microsoft.Extensions.FileSystemGlobbing;

namespace IntegratedTestsTool.Console;

public static class Program
{
    private static async Task Main(string[] args)
    {
        if (args.Contains("--readme") || args.Contains("readme"))
        {
            System.Console.Out.WriteLine(EmbeddedReadme.Load());
            return;
        }

        var debug = args.Contains("--debug");
        // The --debug flag is stripped here so that --config and the pattern are found by position
        // in what remains.
        var remaining = args.Where(a => a != "--debug").ToArray();

        TestConfiguration? config = null;
        var configIdx = Array.IndexOf(remaining, "--config");
        if (configIdx >= 0)
        {
            if (configIdx + 1 >= remaining.Length)
            {
                System.Console.Error.WriteLine("--config requires a file path argument.");
                Environment.Exit(1);
            }

            config = await TestConfiguration.LoadAsync(remaining[configIdx + 1], CancellationToken.None);
            remaining = remaining.Where((_, i) => i != configIdx && i != configIdx + 1).ToArray();
        }

        if (remaining.Length == 0)
        {
            System.Console.Error.WriteLine("Usage: IntegratedTestsTool.Console.exe [--debug] [--config <config.json>] <pattern|file.http>");
            System.Console.Error.WriteLine("       IntegratedTestsTool.Console.exe --readme    (print the embedded README)");
            Environment.Exit(1);
        }

        // Debug output is enabled only after argument checks, so config loading and usage errors
        // always print regardless of the flag.
        DebugOutput.IsEnabled = debug;

        var filesByDirectory = ResolveFiles(remaining[0]);
        // A path without glob characters always produces one entry, so an empty result can only
        // come from a glob with no matches.
        if (filesByDirectory.Count == 0)
        {
            System.Console.Error.WriteLine("No .http files matched: " + remaining[0]);
            Environment.Exit(1);
        }

        using var httpClient = new HttpClient();
        var runtime = new Runtime(new HttpClientInterop(httpClient), new DotnetScriptInterop());

        // Using declarations dispose in reverse order, so the application process is stopped
        // before the LocalDB handle, and the HttpClient is disposed last.
        await using var sqlLocalDb = await SqlLocalDbHandle.StartIfConfiguredAsync(config?.Application?.SqlLocalDb, CancellationToken.None);
        await using var appProcess = await LaunchApplicationAsync(config, sqlLocalDb);

        var successCount = 0;
        var failCount = 0;
        var inconclusiveCount = 0;
        var testDurations = new List<TimeSpan>();
        var totalStopwatch = Stopwatch.StartNew();

        foreach (var (directory, files) in filesByDirectory)
        {
            // For example, from a current directory of C:\repo, the directory C:\repo\tests\api
            // prints as "./tests/api/".
            var relativeDirectory = Path.GetRelativePath(Directory.GetCurrentDirectory(), directory)
                .Replace("\\", "/")
                .TrimStart('/');
            System.Console.WriteLine("./" + relativeDirectory + "/");

            foreach (var file in files)
            {
                System.Console.Write("    " + Path.GetFileName(file) + " ...");
                var testStopwatch = Stopwatch.StartNew();
                try
                {
                    // Only ScriptExecutionException is caught below; any other exception ends the
                    // whole run.
                    await runtime.RunFileAsync(file, CancellationToken.None);
                    testStopwatch.Stop();
                    testDurations.Add(testStopwatch.Elapsed);
                    successCount++;
                    System.Console.WriteLine($" OK ({testStopwatch.Elapsed.TotalMilliseconds:F0}ms)");
                }
                catch (ScriptExecutionException ex) when (ex.ThrowedException is InconclusiveException)
                {
                    testStopwatch.Stop();
                    testDurations.Add(testStopwatch.Elapsed);
                    inconclusiveCount++;
                    System.Console.WriteLine($" INCONCLUSIVE: {ex.ThrowedException.Message} ({testStopwatch.Elapsed.TotalMilliseconds:F0}ms)");
                }
                catch (ScriptExecutionException ex)
                {
                    testStopwatch.Stop();
                    testDurations.Add(testStopwatch.Elapsed);
                    failCount++;
                    System.Console.WriteLine($" [{ex.ThrowedException.GetType().Name}] {ex.ThrowedException.Message} ({testStopwatch.Elapsed.TotalMilliseconds:F0}ms)");
                    // The response body is printed after a failure to show what the script was
                    // checking.
                    System.Console.WriteLine(ex.HttpResult.Body);
                }
            }
        }

        totalStopwatch.Stop();

        var totalCount = successCount + failCount + inconclusiveCount;
        // Average throws on an empty sequence, so the zero-test case falls back to TimeSpan.Zero.
        var average = totalCount > 0
            ? TimeSpan.FromMilliseconds(testDurations.Average(d => d.TotalMilliseconds))
            : TimeSpan.Zero;

        string Percent(int count)
            => totalCount > 0 ? $" ({100d * count / totalCount:F0}%)" : "";

        System.Console.WriteLine();
        System.Console.WriteLine("─────────────────────────────────────────");
        System.Console.WriteLine($"  Tests : {totalCount}   OK : {successCount}{Percent(successCount)}   FAILED : {failCount}{Percent(failCount)}   INCONCLUSIVE : {inconclusiveCount}{Percent(inconclusiveCount)}");
        System.Console.WriteLine("  Total : " + FormatDuration(totalStopwatch.Elapsed) + "   Average : " + FormatDuration(average));
        System.Console.WriteLine("─────────────────────────────────────────");
    }

    /// <summary>
    /// Picks the unit by size: 125 s prints "2m 05s", 1.5 s prints "1.50s" and 0.4 s prints
    /// "400ms".
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        if (duration.TotalMinutes >= 1)
            return $"{(int)duration.TotalMinutes}m {duration.Seconds:D2}s";
        if (duration.TotalSeconds >= 1)
            return $"{duration.TotalSeconds:F2}s";
        return $"{duration.TotalMilliseconds:F0}ms";
    }

    /// <summary>
    /// Returns ProcessHandle.None when no application path is configured; otherwise it starts the
    /// process, optionally waits for a ready line in its output, and then waits one more second.
    /// </summary>
    private static async Task<ProcessHandle> LaunchApplicationAsync(TestConfiguration? config, SqlLocalDbHandle sqlLocalDb)
    {
        var app = config?.Application;
        if (app is null || string.IsNullOrWhiteSpace(app.Path))
            return ProcessHandle.None;

        var startInfo = new ProcessStartInfo
        {
            FileName = app.Path,
            Arguments = app.Arguments ?? string.Empty,
            WorkingDirectory = ResolveWorkingDirectory(app.WorkingDirectory),
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };

        if (app.EnvironmentVariables is { Count: > 0 })
        {
            foreach (var (name, value) in app.EnvironmentVariables)
            {
                // Configured variables are written first, so the LocalDB variable set below
                // replaces any configured variable with the same name.
                startInfo.Environment[name] = value;
                DebugOutput.WriteLine("Injected env var '" + name + "' into application environment.");
            }
        }

        if (sqlLocalDb.ConnectionString is not null && !string.IsNullOrWhiteSpace(sqlLocalDb.EnvironmentVariableName))
        {
            startInfo.Environment[sqlLocalDb.EnvironmentVariableName] = sqlLocalDb.ConnectionString;
            DebugOutput.WriteLine("Injected '" + sqlLocalDb.EnvironmentVariableName + "' into application environment.");
        }

        var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Failed to start process: " + app.Path);
        DebugOutput.WriteLine($"Started '{app.Path}' (PID {process.Id}).");

        // The ready signal is created only when a marker text is configured;
        // RunContinuationsAsynchronously keeps the awaiting code from running on the thread that
        // reads output.
        var readySignal = string.IsNullOrWhiteSpace(app.ReadyWhenOutputContains)
            ? null
            : new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        void OnOutputLine(string? line)
        {
            if (line is null)
                return;

            DebugOutput.WriteLine("  [app] " + line);
            // Both stdout and stderr lines are matched without regard to case, and TrySetResult
            // ignores matches after the first.
            if (readySignal is not null && line.Contains(app.ReadyWhenOutputContains!, StringComparison.OrdinalIgnoreCase))
                readySignal.TrySetResult(true);
        }

        process.OutputDataReceived += (_, e) => OnOutputLine(e.Data);
        process.ErrorDataReceived += (_, e) => OnOutputLine(e.Data);
        // Both redirected streams are read continuously, so the child process does not stall on a
        // full output pipe.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        if (readySignal is not null)
        {
            DebugOutput.WriteLine($"Waiting for \"{app.ReadyWhenOutputContains}\" (timeout {app.StartupTimeoutSeconds}s)...");
            // On timeout the wait faults with TimeoutException, which stops the application and
            // ends the run. If the signal arrives first, TrySetException does nothing.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(app.StartupTimeoutSeconds));
            cts.Token.Register(() => readySignal.TrySetException(
                new TimeoutException($"Application did not output \"{app.ReadyWhenOutputContains}\" within {app.StartupTimeoutSeconds}s.")));
            try
            {
                await readySignal.Task;
            }
            catch (TimeoutException)
            {
                // The process is wrapped and disposed before rethrowing, because the caller never
                // receives a handle to clean up.
                await new ProcessHandle(process).DisposeAsync();
                throw;
            }
            DebugOutput.WriteLine("Ready signal received.");
        }

        // This fixed one-second pause runs whether or not a ready marker was awaited.
        await Task.Delay(TimeSpan.FromSeconds(1));
        return new ProcessHandle(process);
    }

    /// <summary>
    /// Returns the current directory when nothing is configured and resolves relative paths against
    /// it; for example, "app" under C:\repo becomes C:\repo\app, while rooted paths are returned
    /// unchanged.
    /// </summary>
    private static string ResolveWorkingDirectory(string? configured)
    {
        if (string.IsNullOrWhiteSpace(configured))
            return Directory.GetCurrentDirectory();
        if (!Path.IsPathRooted(configured))
            return Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), configured));
        return configured;
    }

    /// <summary>
    /// Results are grouped by parent directory, the groups are sorted by directory, and each
    /// group's files are sorted by path.
    /// </summary>
    private static Dictionary<string, List<string>> ResolveFiles(string pattern)
    {
        IEnumerable<string> files;
        if (!IsGlobPattern(pattern))
        {
            // A literal path is made absolute without checking whether the file exists.
            files = [Path.GetFullPath(pattern)];
        }
        else
        {
            var matcher = new Matcher(StringComparison.OrdinalIgnoreCase);
            matcher.AddInclude(pattern);
            files = matcher.GetResultsInFullPath(Directory.GetCurrentDirectory()).Order();
        }

        return files
            .GroupBy(f => Path.GetDirectoryName(f)!)
            .OrderBy(g => g.Key)
            .ToDictionary(g => g.Key, g => g.Order().ToList());
    }

    private static bool IsGlobPattern(string path)
        => path.Contains('*') || path.Contains('?') || path.Contains('[');
}
