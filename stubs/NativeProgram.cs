// Stand-in for the editor's native program support and Emscripten toolchain. The compiler toolchain can't be had,
// so the link action is a plain stand-in linker: it writes the outputs the real link would, from the real inputs
// and settings, with the compiler command line the settings stand for at the top of the JavaScript output.
using System;
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using Bee.Toolchain.Emscripten;
using NiceIO;

namespace Bee.NativeProgramSupport
{
    public enum CodeGen { Release }

    public class NativeProgramFormat
    {
        public string Name { get; }
        public NativeProgramFormat(string name) => Name = name;
        public override string ToString() => Name;
    }

    public class ToolChain
    {
        public NativeProgramFormat StaticLibraryFormat { get; } = new NativeProgramFormat("StaticLibrary");
        public NativeProgramFormat ExecutableFormat { get; } = new NativeProgramFormat("Executable");
    }

    public class NativeProgramConfiguration
    {
        public ToolChain ToolChain { get; }
        public NativeProgramConfiguration(CodeGen codeGen, ToolChain toolChain, bool lump) => ToolChain = toolChain;
    }

    public class ArtifactLocationPolicy
    {
        public static Func<NativeProgram, NativeProgramConfiguration, ArtifactLocationPolicy> Factory { get; set; }
        public NPath OutputDirectory { get; protected init; }
    }

    public class ShortPathArtifactLocationPolicy : ArtifactLocationPolicy
    {
        public ShortPathArtifactLocationPolicy(NPath artifacts, NativeProgram program, NativeProgramConfiguration configuration, bool unused) =>
            OutputDirectory = artifacts.Combine(program.Name);
    }

    public class Library
    {
        public NPath Path { get; }
        public Library(NPath path) => Path = path;
    }

    public class StaticLibrary : Library
    {
        public StaticLibrary(NPath path) : base(path) { }
    }

    public class BuiltNativeProgram
    {
        public NPath[] Paths { get; init; }
    }

    public class NativeProgram
    {
        public string Name { get; }
        public List<Library> Libraries { get; } = new List<Library>();
        readonly List<Func<EmscriptenDynamicLinker, EmscriptenDynamicLinker>> m_LinkerSettings = new List<Func<EmscriptenDynamicLinker, EmscriptenDynamicLinker>>();

        public NativeProgram(string name) => Name = name;

        public List<Func<EmscriptenDynamicLinker, EmscriptenDynamicLinker>> DynamicLinkerSettingsForEmscripten() => m_LinkerSettings;

        public BuiltNativeProgram SetupSpecificConfiguration(NativeProgramConfiguration configuration, NativeProgramFormat format)
        {
            var linker = m_LinkerSettings.Aggregate(new EmscriptenDynamicLinker(), (current, apply) => apply(current));
            var wasm = ((EmscriptenToolchain)configuration.ToolChain).Sdk.Architecture == EmscriptenArchitecture.Wasm;
            var dir = ArtifactLocationPolicy.Factory(this, configuration).OutputDirectory;
            var js = dir.Combine($"{Name}.js");
            var code = dir.Combine(wasm ? $"{Name}.wasm" : $"{Name}.asm.js");
            var paths = new List<NPath> { js, code };
            if (linker.MemoryInitFile || linker.Multithreading)
                paths.Add(dir.Combine($"{Name}.mem"));
            if (linker.SymbolMap)
                paths.Add(dir.Combine($"{Name}.js.symbols"));
            var targets = linker.Multithreading ? paths.Append(dir.Combine("pthread-main.js")) : paths;

            var libraries = Libraries.ToArray();
            var staticLibraries = libraries.OfType<StaticLibrary>().Select(l => l.Path).ToArray();
            Backend.Current.AddCSharpAction($"Link {Name}", targets.ToArray(), libraries.Select(l => l.Path).ToArray(), context =>
            {
                var commandLine = linker.Arguments
                    .Concat(libraries.OfType<PreJsLibrary>().Select(l => $"--pre-js {l.Path}"))
                    .Concat(libraries.OfType<JavascriptLibrary>().Select(l => $"--js-library {l.Path}"))
                    .Concat(staticLibraries.Select(l => l.ToString()));
                js.WriteAllText($"// emcc {string.Join(" ", commandLine)} -o {js}\n"
                    + string.Concat(libraries.OfType<PreJsLibrary>().Concat<Library>(libraries.OfType<JavascriptLibrary>()).Select(l => l.Path.ReadAllText() + "\n")));
                // The code file holds only the linked static libraries' file names, in the order
                // they were added, where emcc would write compiled WebAssembly or asm.js.
                code.WriteAllText($"linked from: {string.Join(" ", staticLibraries.Select(l => l.FileName))}\n");
                // Emscripten's symbol map lists the program's functions, but this stub writes one
                // made-up line per static library, lettered from a: GameAssembly.bc gives
                // a:_Z12GameAssemblyv. Other extra targets get a one-line placeholder.
                foreach (var path in targets.Skip(2))
                    path.WriteAllText(path.Extension == "symbols"
                        ? string.Concat(staticLibraries.Select((l, i) => $"{(char)('a' + i)}:_Z{Identifier(l).Length}{Identifier(l)}v\n"))
                        : $"{path.FileName} of {Name}\n");
            });
            return new BuiltNativeProgram { Paths = paths.ToArray() };
        }

        static string Identifier(NPath library) => new string(library.FileNameWithoutExtension.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
    }
}

namespace Bee.Toolchain.Emscripten
{
    using Bee.NativeProgramSupport;

    public enum EmscriptenArchitecture { Wasm, AsmJs }
    public enum EmscriptenLineEndingsMode { LF }
    public enum EmscriptenMultithreadingMode { Enabled, Disabled }

    public class JavascriptLibrary : Library
    {
        public JavascriptLibrary(NPath path) : base(path) { }
    }

    public class PreJsLibrary : Library
    {
        public PreJsLibrary(NPath path) : base(path) { }
    }

    public class EmscriptenSdk
    {
        public EmscriptenArchitecture Architecture { get; }

        // Only the architecture matters to the stand-in linker; the tool paths and options are taken and left unused.
        public EmscriptenSdk(NPath root, NPath emscriptenPath, NPath python, NPath node, EmscriptenArchitecture architecture,
            Version nodeVersion, bool useBts, NPath cachePath, NPath configFile) => Architecture = architecture;
    }

    public class EmscriptenToolchain : ToolChain
    {
        public EmscriptenSdk Sdk { get; }
        public EmscriptenToolchain(EmscriptenSdk sdk) => Sdk = sdk;
    }

    // The linker settings: each With… call records the compiler arguments it stands for.
    public class EmscriptenDynamicLinker
    {
        public List<string> Arguments { get; } = new List<string>();
        public bool MemoryInitFile { get; private set; }
        public bool SymbolMap { get; private set; }
        public bool Multithreading { get; private set; }

        EmscriptenDynamicLinker With(params string[] arguments)
        {
            Arguments.AddRange(arguments);
            return this;
        }

        public EmscriptenDynamicLinker WithMemoryInitFile(bool enabled)
        {
            MemoryInitFile = enabled;
            return With("--memory-init-file", enabled ? "1" : "0");
        }

        public EmscriptenDynamicLinker WithEmitSymbolMap(bool enabled)
        {
            SymbolMap = enabled;
            return enabled ? With("--emit-symbol-map") : this;
        }

        public EmscriptenDynamicLinker WithMultithreading_Linker(EmscriptenMultithreadingMode mode)
        {
            Multithreading = mode == EmscriptenMultithreadingMode.Enabled;
            return WithEmscriptenSetting("USE_PTHREADS", Multithreading ? "1" : "0");
        }

        public EmscriptenDynamicLinker WithOptLevel(string level) => With($"-O{level}");
        public EmscriptenDynamicLinker WithDebugLevel(string level) => With($"-g{level}");
        public EmscriptenDynamicLinker WithOutputEol(EmscriptenLineEndingsMode mode) => With("--output_eol", "linux");
        public EmscriptenDynamicLinker WithNoExitRuntime(bool enabled) => WithEmscriptenSetting("NO_EXIT_RUNTIME", enabled ? "1" : "0");
        public EmscriptenDynamicLinker WithEnableProfiling(bool enabled) => enabled ? With("--profiling-funcs") : this;
        public EmscriptenDynamicLinker WithSeparateAsm(bool enabled) => enabled ? With("--separate-asm") : this;
        public EmscriptenDynamicLinker WithEmscriptenSetting(string name, string value) => With("-s", $"{name}={value}");

        public EmscriptenDynamicLinker WithExtraExportedRuntimeMethods(params string[] methods) =>
            WithEmscriptenSetting("EXTRA_EXPORTED_RUNTIME_METHODS", $"[{string.Join(",", methods.Select(m => $"'{m}'"))}]");
    }
}
