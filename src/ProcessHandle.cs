using System.Diagnostics;

namespace IntegratedTestsTool.Console.Core
{
    /// <summary>
    /// Handle to a started process. Disposing it stops the process (killing
    /// the whole process tree) and releases the underlying <see cref="Process"/>.
    /// </summary>
    public sealed class ProcessHandle : IAsyncDisposable
    {
        /// <summary>
        /// Shared handle with no process; disposing it does nothing.
        /// </summary>
        public static ProcessHandle None { get; } = new(null);

        private Process? process;

        public ProcessHandle(Process? process)
        {
            this.process = process;
        }

        public async ValueTask DisposeAsync()
        {
            var current = process;
            // An exited process needs no kill, but its Process object is still released.
            if (current == null || current.HasExited)
            {
                current?.Dispose();
                return;
            }

            try
            {
                // Kills child processes too, so tools started through a shell wrapper do not
                // linger.
                current.Kill(entireProcessTree: true);
                await current.WaitForExitAsync();

                DebugOutput.WriteLine($"Process {current.Id} stopped.");
            }
            catch
            {
                // Best effort: the process may already be gone or not accessible to this user.
            }
            finally
            {
                current.Dispose();
            }
        }
    }
}
