/*
 * Reads the README.md resource embedded in the running assembly and returns its full text,
 * throwing InvalidOperationException when the resource is absent.
 */
using System.Reflection;

namespace IntegratedTestsTool.Console.Core
{
    public static class EmbeddedReadme
    {
        public static string Load()
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("README.md") ?? throw new InvalidOperationException("Embedded README.md not found in the assembly.");
            using var reader = new StreamReader(stream);

            return reader.ReadToEnd();
        }
    }
}
