using System.Diagnostics;

namespace IntegratedTestsTool.Console.Core
{
    /// <summary>
    /// Handle to a SQL Server LocalDB instance created for the run. Disposing it stops and deletes
    /// the instance, so each run starts from an empty database server.
    /// </summary>
    public sealed class SqlLocalDbHandle : IAsyncDisposable
    {
        private readonly string? instanceName;

        private SqlLocalDbHandle(string? instanceName, string? connectionString, string? environmentVariableName)
        {
            this.instanceName = instanceName;
            ConnectionString = connectionString;
            EnvironmentVariableName = environmentVariableName;
        }

        /// <summary>
        /// Null when no instance was configured, so nothing is injected into the application.
        /// </summary>
        public string? ConnectionString { get; }

        public string? EnvironmentVariableName { get; }

        /// <summary>
        /// Creates and starts the instance through the SqlLocalDB command. Without a section it
        /// returns a handle whose disposal does nothing, so Main can dispose the result
        /// unconditionally.
        /// </summary>
        public static async Task<SqlLocalDbHandle> StartIfConfiguredAsync(SqlLocalDbConfiguration? config, CancellationToken cancellationToken)
        {
            if (config is null)
            {
                return new SqlLocalDbHandle(null, null, null);
            }

            // A failed create ends the run: the application would otherwise start without its
            // database.
            var (exitCode, output) = await RunAsync(cancellationToken, "create", config.InstanceName!, "-s");
            if (exitCode != 0)
            {
                throw new InvalidOperationException($"SqlLocalDB create \"{config.InstanceName}\" failed with exit code {exitCode}: {output}");
            }

            DebugOutput.WriteLine($"SQL LocalDB instance '{config.InstanceName}' created and started.");

            return new SqlLocalDbHandle(
                config.InstanceName,
                $@"Server=(localdb)\{config.InstanceName};Database={config.DatabaseName};Integrated Security=true",
                config.EnvironmentVariableName);
        }

        public async ValueTask DisposeAsync()
        {
            if (instanceName == null)
            {
                return;
            }

            // Best effort, as for the application: a failure is reported but does not hide the
            // run's results.
            foreach (var verb in new[] { "stop", "delete" })
            {
                var (exitCode, output) = await RunAsync(CancellationToken.None, verb, instanceName);
                DebugOutput.WriteLine(exitCode == 0
                    ? $"SQL LocalDB instance '{instanceName}': {verb} done."
                    : $"SQL LocalDB instance '{instanceName}': {verb} failed with exit code {exitCode}: {output}");
            }
        }

        /// <summary>
        /// Arguments go through ArgumentList, so an instance name with spaces stays one argument.
        /// </summary>
        private static async Task<(int ExitCode, string Output)> RunAsync(CancellationToken cancellationToken, params string[] arguments)
        {
            var startInfo = new ProcessStartInfo("SqlLocalDB")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Failed to start SqlLocalDB.");

            // Both streams are read at once so a full pipe cannot block the command.
            var stdout = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var stderr = process.StandardError.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);

            return (process.ExitCode, ((await stdout) + (await stderr)).Trim());
        }
    }
}
