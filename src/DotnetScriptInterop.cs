/*
 * Compiles C# script text with Roslyn and runs it in memory, either as a post-response script
 * given a ScriptGlobals instance or as a bare expression whose value comes back as text. Both
 * public methods go through RunAsync. RunAsync parses the code, compiles it against a shared
 * reference list, emits it to a memory stream, loads the image into its own AssemblyLoadContext
 * and invokes the script's entry point by reflection. The reference list is built once, on first
 * use, from the assemblies loaded in the process plus the platform's trusted assembly list.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using System.Reflection;
using System.Reflection.Metadata;
using System.Runtime.Loader;

namespace IntegratedTestsTool.Console.Core
{
    public class DotnetScriptInterop
    {
        /// <summary>
        /// Built during the first compilation and reused after that; assemblies loaded into the
        /// process later are not added.
        /// </summary>
        private static readonly Lazy<IReadOnlyList<MetadataReference>> _refs = new(CollectReferences);

        private static readonly CSharpParseOptions _parseOptions = new(
            kind: SourceCodeKind.Script,
            languageVersion: LanguageVersion.Preview);

        /// <summary>
        /// Scripts get System, System.Collections.Generic and System.Linq without writing using
        /// directives.
        /// </summary>
        private static readonly CSharpCompilationOptions _compileOptions = new CSharpCompilationOptions(
            outputKind: OutputKind.DynamicallyLinkedLibrary,
            usings: ["System", "System.Collections.Generic", "System.Linq"],
            optimizationLevel: OptimizationLevel.Debug);

        /// <summary>
        /// Incremented atomically so concurrent compilations get distinct names: the first run is
        /// DynamicScript_1, loaded in context Script_1.
        /// </summary>
        private static int _scriptCount;

        public async Task ExecuteAsync(
            string script,
            HttpResult response,
            Dictionary<string, string> environment,
            CancellationToken cancellationToken = default)
        {
            var globals = new ScriptGlobals(response, environment);

            await RunAsync(script, globals, cancellationToken);
        }

        /// <summary>
        /// Compiled with no globals type, so the expression cannot reference response or
        /// environment members. A script's trailing expression is its result: '1 + 2' yields 3,
        /// returned as "3". A null result becomes an empty string.
        /// </summary>
        public async Task<string> EvaluateExpressionAsync(string expression, CancellationToken cancellationToken = default)
        {
            var result = await RunAsync(expression, globals: null, cancellationToken);

            return result?.ToString() ?? string.Empty;
        }

        private static async Task<object?> RunAsync(string code, ScriptGlobals? globals, CancellationToken cancellationToken)
        {
            var id = Interlocked.Increment(ref _scriptCount);

            var tree = CSharpSyntaxTree.ParseText(code, _parseOptions, cancellationToken: cancellationToken);

            var compilation = CSharpCompilation.CreateScriptCompilation(
                assemblyName: $"DynamicScript_{id}",
                syntaxTree: tree,
                references: _refs.Value,
                options: _compileOptions,
                globalsType: globals != null ? typeof(ScriptGlobals) : null);

            using var ms = new MemoryStream();
            
            var emit = compilation.Emit(ms, cancellationToken: cancellationToken);
            
            // Only the first error-level message is reported; if no diagnostic has error severity,
            // the generic text is used.
            if (!emit.Success)
            {
                var first = emit.Diagnostics
                    .Where(d => d.Severity == DiagnosticSeverity.Error)
                    .Select(d => d.GetMessage())
                    .FirstOrDefault();
                throw new InvalidOperationException(first ?? "Compilation failed.");
            }

            // Emit leaves the stream positioned at its end, so it is rewound before loading.
            ms.Seek(0, SeekOrigin.Begin);
            
            var alc = new AssemblyLoadContext($"Script_{id}", isCollectible: true);
            var asm = alc.LoadFromStream(ms);

            // The entry point is a Roslyn symbol, so its containing type and method are found in
            // the loaded assembly by metadata name; a missing one raises
            // InvalidOperationException.
            var entry = compilation.GetEntryPoint(cancellationToken)
                ?? throw new InvalidOperationException("Compiled script has no entry point.");
            
            var typeName = entry.ContainingType.MetadataName;
            var type = asm.GetType(typeName)
                ?? throw new InvalidOperationException($"Entry type '{typeName}' not found in compiled assembly.");
            
            var methodName = entry.MetadataName;
            
            var invokeMethod = type.GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)
                ?? throw new InvalidOperationException($"Entry method '{methodName}' not found.");

            // The entry method takes one object array: slot 0 carries the globals instance (null
            // for expressions) and slot 1 is left null.
            var invokeArgs = new object?[] { globals, null };
            
            var task = (Task)invokeMethod.Invoke(null, new object[] { invokeArgs })!;

            await task;

            // The returned task is awaited as a plain Task, so its value is read through the
            // Result property by reflection; a task type without that property yields null.
            var resultProperty = task.GetType().GetProperty("Result");
                
            return resultProperty?.GetValue(task);
        }

        /// <summary>
        /// Collects all loaded assemblies as metadata references.
        /// </summary>
        private static List<MetadataReference> CollectReferences()
        {
            // Keyed by simple assembly name, ignoring case, so each name contributes a single
            // reference.
            var refs = new Dictionary<string, MetadataReference>(StringComparer.OrdinalIgnoreCase);
            
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.IsDynamic) continue;
                
                var name = asm.GetName().Name;
                if (name == null) continue;

                // An assembly loaded from a stream has no file Location, so its in-memory metadata
                // is used instead. If neither works, the assembly is skipped.
                var reference = TryFromFile(asm) ?? TryFromRawMetadata(asm);

                if (reference is not null)
                {
                    refs[name] = reference;
                }
            }

            // Trusted platform assemblies only fill in names that no loaded assembly supplied;
            // TryAdd keeps a reference already taken from a loaded assembly.
            if (AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") is string tpa)
            {
                foreach (var path in tpa.Split(Path.PathSeparator))
                {
                    if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    {
                        continue;
                    }

                    var key = Path.GetFileNameWithoutExtension(path);
                    refs.TryAdd(key, MetadataReference.CreateFromFile(path));
                }
            }

            DebugOutput.WriteLine($"[DotnetScriptInterop] {refs.Count} metadata references collected.");
            
            return [.. refs.Values];
        }

        private static MetadataReference? TryFromFile(Assembly asm)
        {
            var loc = asm.Location;
            
            if (string.IsNullOrEmpty(loc) || !File.Exists(loc))
            {
                return null;
            }

            return MetadataReference.CreateFromFile(loc);
        }

        private static unsafe MetadataReference? TryFromRawMetadata(Assembly asm)
        {
            // Any failure while reading raw metadata leaves this assembly out instead of stopping
            // the whole collection.
            try
            {
                if (!asm.TryGetRawMetadata(out var blob, out var len))
                {
                    return null;
                }

                var module = ModuleMetadata.CreateFromMetadata((IntPtr)blob, len);
                
                var assemblyMetadata = AssemblyMetadata.Create(module);

                return assemblyMetadata.GetReference();
            }
            catch
            {
                return null;
            }
        }
    }
}
