using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace IntegratedTestsTool.Console.Tests;

/// <summary>
/// Runs the built program as its users do (<c>dotnet IntegratedTestsTool.Console.dll …</c>) in a
/// working directory of the test's own.
/// </summary>
internal static class Cli
{
    public static readonly string RepositoryRoot = FindRoot();

    public static (int ExitCode, string Output, string Error) Run(string workDir, Dictionary<string, string>? environment, params string[] args)
    {
        var startInfo = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = workDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "IntegratedTestsTool.Console.dll"));
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);
        foreach (var (name, value) in environment ?? [])
            startInfo.Environment[name] = value;

        using var process = Process.Start(startInfo)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    /// <summary>
    /// A new temporary folder holding the given files; names may include subfolders.
    /// </summary>
    public static string Folder(params (string Name, string Text)[] files)
    {
        var dir = Directory.CreateTempSubdirectory("itt-").FullName;
        foreach (var (name, text) in files)
        {
            var path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }
        return dir;
    }

    /// <summary>
    /// A killed process that is only a zombie still has a /proc entry, so its state is read.
    /// </summary>
    public static bool IsAlive(int pid)
        => File.Exists($"/proc/{pid}/stat") && File.ReadAllText($"/proc/{pid}/stat").Split(") ")[1][0] != 'Z';

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "README.md")))
            dir = dir.Parent!;
        return dir.FullName;
    }
}

/// <summary>
/// The API under test: an HttpListener on a free 127.0.0.1 port that records each request and
/// answers a fixed JSON user, or 404 for paths under /missing.
/// </summary>
internal sealed class TestApi : IDisposable
{
    public const string User = """{"id":7,"name":"Ada","active":true,"tags":["a","b"]}""";

    private readonly HttpListener listener = new();

    public TestApi()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        BaseUrl = $"http://127.0.0.1:{port}";
        listener.Prefixes.Add(BaseUrl + "/");
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    public List<(string Method, string Url, WebHeaderCollection Headers, string Body)> Requests { get; } = [];

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }

            using var reader = new StreamReader(context.Request.InputStream);
            var body = await reader.ReadToEndAsync();
            lock (Requests)
                Requests.Add((context.Request.HttpMethod, context.Request.RawUrl!, (WebHeaderCollection)context.Request.Headers, body));

            context.Response.StatusCode = context.Request.RawUrl!.StartsWith("/missing") ? 404 : 200;
            context.Response.ContentType = "application/json";
            var bytes = System.Text.Encoding.UTF8.GetBytes(User);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}
