namespace IntegratedTestsTool.Console.Core;

/// <summary>
/// Writes diagnostic lines to the console only when debug output is enabled.
/// </summary>
public static class DebugOutput
{
    public static bool IsEnabled { get; set; }

    /// <summary>
    /// Prints nothing until Main sets IsEnabled from --debug.
    /// </summary>
    public static void WriteLine(string value = "")
    {
        if (IsEnabled)
            System.Console.WriteLine(value);
    }
}
