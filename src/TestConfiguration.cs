using Newtonsoft.Json;

namespace IntegratedTestsTool.Console.Core;

/// <summary>
/// The file passed with --config. It tells the runner which application to start before the
/// tests, so a run can test an API that is not already up.
/// </summary>
public sealed class TestConfiguration
{
    /// <summary>
    /// Null when the file has no Application section; the runner then starts nothing.
    /// </summary>
    public ApplicationConfiguration? Application { get; set; }

    /// <summary>
    /// Read with Newtonsoft.Json, which the scripts' jq helper already uses, so property names
    /// match case-insensitively.
    /// </summary>
    public static async Task<TestConfiguration?> LoadAsync(string path, CancellationToken cancellationToken)
    {
        var json = await File.ReadAllTextAsync(path, cancellationToken);
        return JsonConvert.DeserializeObject<TestConfiguration>(json);
    }
}

/// <summary>
/// The application under test: how it is started and how the runner knows it is ready.
/// </summary>
public sealed class ApplicationConfiguration
{
    /// <summary>
    /// The program to start; an empty path starts nothing.
    /// </summary>
    public string? Path { get; set; }

    public string? Arguments { get; set; }

    /// <summary>
    /// Relative paths are taken from the runner's current directory.
    /// </summary>
    public string? WorkingDirectory { get; set; }

    /// <summary>
    /// Added to the application's inherited environment, name to value.
    /// </summary>
    public Dictionary<string, string>? EnvironmentVariables { get; set; }

    /// <summary>
    /// Text on stdout or stderr that means the application accepts requests; when empty the
    /// runner does not wait for it.
    /// </summary>
    public string? ReadyWhenOutputContains { get; set; }

    /// <summary>
    /// Defaults to 30 so a file that leaves it out still waits for the ready text.
    /// </summary>
    public int StartupTimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// A LocalDB instance started before the application, whose connection string the
    /// application receives.
    /// </summary>
    public SqlLocalDbConfiguration? SqlLocalDb { get; set; }
}

/// <summary>
/// The LocalDB instance to create for the run and where its connection string goes.
/// </summary>
public sealed class SqlLocalDbConfiguration
{
    /// <summary>
    /// The instance is created at start and deleted at the end, so it should not be one in use.
    /// </summary>
    public string? InstanceName { get; set; }

    public string? DatabaseName { get; set; }

    /// <summary>
    /// The application's environment variable that receives the connection string.
    /// </summary>
    public string? EnvironmentVariableName { get; set; }
}
