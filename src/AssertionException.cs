namespace IntegratedTestsTool.Console.Core;

/// <summary>
/// Thrown by the <c>Assert</c> helpers when an assertion fails.
/// </summary>
public sealed class AssertionException : Exception
{
    /// <summary>
    /// The runner counts this as FAILED and prints only the message.
    /// </summary>
    public AssertionException(string message) : base(message)
    {
    }
}
