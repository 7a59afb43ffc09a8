namespace IntegratedTestsTool.Console.Core;

/// <summary>
/// Thrown by <c>Assert.Inconclusive()</c> to signal that a test had
/// insufficient data to pass or fail.  The runner reports it as
/// INCONCLUSIVE rather than OK or FAILED.
/// </summary>
public sealed class InconclusiveException : Exception
{
    /// <summary>
    /// The runner's handler for this must precede its general failure handler.
    /// </summary>
    public InconclusiveException(string message) : base(message)
    {
    }
}
