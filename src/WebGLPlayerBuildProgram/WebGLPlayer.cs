/*
 * Builds a WebGL player by setting up an Emscripten SDK from the build tools directory, linking
 * the IL2CPP static library with JavaScript libraries, engine modules and plugins, and turning
 * each linker output into a named, optionally compressed file under Build/. SetupPlayerBuild
 * concatenates iterator methods, so the executable, editor-output and data steps run, in that
 * order, after the base steps and before the loader and template step. Those earlier steps record
 * each final file path in m_BuildOutputFiles under an extension key. GetPreprocessorArguments then
 * reads those keys to tell the loader and the HTML template which files to load. Player data
 * outside StreamingAssets is gathered in m_DataFiles and packed into one data file instead of
 * being copied.
 */
using System.IO;
using NiceIO;
using PlayerBuildProgramLibrary;
using System.Collections.Generic;
using System.Linq;
using PlayerBuildProgramLibrary.Data;
using Unity.IL2CPP.Bee.BuildLogic;
using Unity.IL2CPP.Bee.BuildLogic.WebGL;
using Unity.IL2CPP.Api;
using WebGLPlayerBuildProgram.Data;
using Bee.Toolchain.Emscripten;
using Bee.NativeProgramSupport;
using Bee.Tools;
using System;
using Bee.Core;

namespace WebGLPlayerBuildProgram
{
    public class WebGLPlayer : PlayerBuildProgramBase
    {
        /// <summary>
        /// Root for everything the WebGL build reads from its tools: the Emscripten toolchains,
        /// lib, prejs, Brotli, Preprocess.js and Demangle.js; most commands below run after
        /// changing into it.
        /// </summary>
        private NPath WebGLBuildToolsDir => $"{PlatformBuildTargetDir}/BuildTools";
        protected override bool SupportsEngineStripping => true;

        /// <summary>
        /// IL2CPP resources are copied only when the configuration asks for embedded resources.
        /// </summary>
        protected override bool CopyIl2CppResources => WebGlConfig.useEmbeddedResources;
        /// <summary>
        /// From the IL2CPP etc tree, only paths ending in etc/mono/4.0/machine.config pass this
        /// filter.
        /// </summary>
        protected override Func<NPath, bool> CopyIl2CppEtcFilter => path => path.ToString().EndsWith("etc/mono/4.0/machine.config");

        protected override string ArtifactsSubFolderName => "WebGL";

        WebGLPlayerBuildConfig WebGlConfig { get; }
        /// <summary>
        /// Created once in the constructor and shared by the platform build logic and by the
        /// toolchain in SetupPlayerExecutable.
        /// </summary>
        EmscriptenSdk m_EmscriptenSDK;

        /// <summary>
        /// Reused for every file hashed when nameFilesAsHashes is set; each 16-byte digest becomes
        /// a 32-character lowercase hex name.
        /// </summary>
        System.Security.Cryptography.HashAlgorithm m_Hash = System.Security.Cryptography.MD5.Create();
        /// <summary>
        /// Maps a source file path to its relative path inside the packed data file; adding the
        /// same source again replaces its relative path.
        /// </summary>
        Dictionary<string, string> m_DataFiles = new Dictionary<string, string>();
        /// <summary>
        /// Final output path for each extension key, such as "data", "framework.js", "asm.js",
        /// "wasm", "mem" or "symbols.json". A later file with the same key overwrites the earlier
        /// entry.
        /// </summary>
        Dictionary<string, NPath> m_BuildOutputFiles = new Dictionary<string, NPath>();

        public WebGLPlayer(string[] args) : base(args)
        {
            // Assigned to a static factory, so every native program configured afterwards in this
            // process gets this policy with m_Artifacts.
            ArtifactLocationPolicy.Factory = (program, configuration) => new ShortPathArtifactLocationPolicy(m_Artifacts, program, configuration, false);

            WebGlConfig = m_Context.InputData.Get<WebGLPlayerBuildConfig>();

            // HostPlatform.Pick takes its values in the order Linux, Mac, Windows, so on a Mac
            // host the toolchain folder is BuildTools/Emscripten_FastComp_Mac.
            NPath emscriptenPlatformPath = HostPlatform.Pick("Linux", "Mac", "Win");
            NPath emscriptenPath = $"{WebGLBuildToolsDir}/Emscripten_FastComp_{emscriptenPlatformPath}";
            NPath emscriptenDependenciesPath = $"{WebGLBuildToolsDir}/Emscripten_{emscriptenPlatformPath}";

            // On Linux, /usr/bin/python2 is preferred when it exists; Mac always uses
            // /usr/bin/python, and Windows uses the Python bundled with the Emscripten
            // dependencies.
            var pythonExecutable = HostPlatform.Pick(
                File.Exists("/usr/bin/python2") ? "/usr/bin/python2" : "/usr/bin/python" ,
                "/usr/bin/python",
                $"{emscriptenDependenciesPath}/python/2.7.5.3_64bit/python.exe"
            );

            // Wasm or asm.js is chosen once here from useWasm, and the linker settings in
            // SetupPlayerExecutable branch on the same flag.
            m_EmscriptenSDK = new EmscriptenSdk(
                $"{WebGLBuildToolsDir}/Emscripten"                                                  /* The path to the toolchain */,
                emscriptenPath                                                                      /* The path to the emscripten toolchain (everything stored in emscripten sub-directory on a PlayerInstaller) */,
                pythonExecutable                                                                    /* The path to the Python executable (File.Exists() is used to detect whether or not the caller can/should use this) */,
                NodeExe                                                                             /* The path to the NodeJS executable used to run the emscripten toolchain */,
                WebGlConfig.useWasm ? EmscriptenArchitecture.Wasm : EmscriptenArchitecture.AsmJs              /* Whether or not to target webassembly */,
                new Version()                                                                       /* Version of NodeJS to use (unused) */,
                false                                                                               /* Whether to enable BTS backend (manual linker invocations) */,
                $"{emscriptenPath}/cache"                                                           /* The folder for the emscripten cache */,
                $"{m_Artifacts}/emscripten-config.py"                                               /* The location of the .emscripten config data file */
            );
        }

        /// <summary>
        /// Stem for every build file name: with DestinationPath /out/MyGame this is
        /// /out/MyGame/Build/MyGame, and outputs append ".extension" to it.
        /// </summary>
        NPath PlayerBuildFilesBasePath => $"{DestinationPath}/Build/{DestinationPath.FileName}";
        protected override NPath PlayerDataDir => new NPath(PlayerBuildConfig.DestinationPath);
        protected override NPath PlayerPluginsDir => null;
        protected override NPath PlayerBackupDir => null;
        protected override NPath PlayerIl2CppDataDir => new NPath("Il2CppData");
        protected override NPath PlayerLibDir => null;
        /// <summary>
        /// Always the development variation, whether or not the player itself is a development
        /// build.
        /// </summary>
        protected override NPath BaseLibDir => $"{PlatformBuildTargetDir}/Variations/development/";
        protected override NPath GeneratedCodeLibraryExtension => ".bc";

        protected override PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data) => new WebGLBuildLogic(data, m_EmscriptenSDK);
        /// <summary>
        /// IL2CPP code is built as a static library, which SetupPlayerExecutable links from
        /// Il2CppOutput/build/GameAssemblyName.
        /// </summary>
        protected override NativeProgramFormat Il2CppNativeProgramFormatFor(ToolChain toolchain) => toolchain.StaticLibraryFormat;

        protected override string Il2CppPlatformName => "WebGL";
        protected override string LinkerArchitecture => "EmscriptenJavaScript";

        /// <summary>
        /// Files under StreamingAssets take the base path. Every other file only gets an
        /// m_DataFiles entry and yields no path here, because SetupAssembleData packs it later.
        /// </summary>
        protected override IEnumerable<NPath> SetupPlayerDataFile(NPath dataRelativePath, NPath srcFile)
        {
            // WebGL does not support on-demand content.
            // All this data will be bundled in the one big data js file and made available as a simple MEMFS.
            if (!dataRelativePath.IsChildOf("StreamingAssets"))
            {
                m_DataFiles[srcFile.ToString()] = dataRelativePath.ToString();
                return Array.Empty<NPath>();
            }

            return base.SetupPlayerDataFile(dataRelativePath, srcFile);
        }

        private NPath NodeExe => new NPath($"{EditorConfig.EditorContentsPath}/Tools/nodejs/{HostPlatform.Pick("bin/node", "bin/node", "node.exe")}");

        /// <summary>
        /// The exception mode sets the generated-code checks: None turns off stack traces, null
        /// checks and bounds checks. Any mode ordered at or above Full turns on null and bounds
        /// checks, and only FullWithStacktrace also turns on stack traces.
        /// </summary>
        protected override ConversionSettings CreateConversionSettings()
        {
            ConversionSettings conversionSettings = base.CreateConversionSettings();

            // SetupEditorBuildOutput copies a MethodMap.tsv from the IL2CPP output for the editor.
            conversionSettings.EmitMethodMap = true;
            conversionSettings.EnableStacktrace = WebGlConfig.exceptionMode == WebGLExceptionSupport.FullWithStacktrace;
            conversionSettings.EmitNullChecks = WebGlConfig.exceptionMode >= WebGLExceptionSupport.Full;
            conversionSettings.EnableArrayBoundsCheck = WebGlConfig.exceptionMode >= WebGLExceptionSupport.Full;

            return conversionSettings;
        }

        /// <summary>
        /// Yields nothing, so no plugin is copied: jslib, bc and a plugins are linked in
        /// SetupPlayerExecutable, and jspre plugins go to SetupAssembleFramework.
        /// </summary>
        protected override IEnumerable<NPath> SetupCopyPlugin(NPath pluginPath, NPath pluginDest)
        {
            // Ignore any plugin - if it's a JSLib it will be added when setting up the player build.
            yield break;
        }

        /// <summary>
        /// Iterator: none of this runs until the caller enumerates it. It declares the linked
        /// program and its linker settings, then post-processes each output path and yields the
        /// final path.
        /// </summary>
        IEnumerable<NPath> SetupPlayerExecutable()
        {
            NPath webGLLibDir = $"{WebGLBuildToolsDir}/lib";
            NPath webGLPreJsDir = $"{WebGLBuildToolsDir}/prejs";

            NPath webGLModulesDir;
            // With no configured directory, the name is built from flags: a development build with
            // threads uses modules_development_mt, and a release build that optimizes for size
            // without threads uses modules_optsize. Development and _optsize never combine.
            if (string.IsNullOrEmpty(WebGlConfig.modulesDirectory))
            {
                string moduleSuffix = "";
                if (PlayerBuildConfig.Development) moduleSuffix += "_development";
                if (WebGlConfig.threadsSupport) moduleSuffix += "_mt";
                if (!PlayerBuildConfig.Development && WebGlConfig.optimizeForSize) moduleSuffix += "_optsize";
                webGLModulesDir = $"{webGLLibDir}/modules{moduleSuffix}/";
            }
            else
            {
                webGLModulesDir = WebGlConfig.modulesDirectory;
                // A relative configured directory is resolved under BuildTools; an absolute one is
                // used as given.
                if (webGLModulesDir.IsRelative)
                    webGLModulesDir = $"{WebGLBuildToolsDir}/{webGLModulesDir}";
            }

            IEnumerable<NPath> pluginPaths = m_Context.InputData.Get<PluginsData>().Plugins.Select(plugin => plugin.AssetPath.ToNPath());
            // NPath.Extension has no leading dot, so "jslib" matches Foo.jslib; bitcode and
            // archive plugins are linked as static libraries.
            NPath[] jslibPlugins = pluginPaths.Where(pluginPath => pluginPath.Extension == "jslib").ToArray();
            NPath[] staticLibPlugins = pluginPaths.Where(pluginPath => pluginPath.Extension == "bc" || pluginPath.Extension == "a").ToArray();

            // The placeholder pre-js is listed before the prejs directory files. The IL2CPP
            // library comes before the engine modules and the plugins.
            var playerExecutable = new NativeProgram("build")
            {
                Libraries =
                {
                    webGLLibDir.FilesIfExists("*.js").Select(path => new JavascriptLibrary(path)),
                    new PreJsLibrary($"{WebGLBuildToolsDir}/UserJsprePlaceholder.js"),
                    webGLPreJsDir.FilesIfExists("*.js").Select(path => new PreJsLibrary(path)),                    
                    new StaticLibrary($"{Il2CppOutput}/build/{GameAssemblyName}"),
                    webGLModulesDir.FilesIfExists("*.bc").Select(path => new StaticLibrary(path)),
                    jslibPlugins.Select(path => new JavascriptLibrary(path)),
                    staticLibPlugins.Select(path => new StaticLibrary(path))
                }
            };

            // Only when exceptions are off is ExceptionLogger.js added, which matches
            // DISABLE_EXCEPTION_CATCHING being "1" below.
            if (WebGlConfig.exceptionMode == WebGLExceptionSupport.None)
                playerExecutable.Libraries.Add(new PreJsLibrary($"{WebGLBuildToolsDir}/ExceptionLogger.js"));

            // Optimization is "s" only for release builds that optimize for size, otherwise "3".
            // Only one of the symbol map and profiling can be on, since both test the single
            // debugSymbolMode value in release. Wasm without threads starts at a fixed 32MB; every
            // other case uses totalMemory.
            playerExecutable.DynamicLinkerSettingsForEmscripten().Add(linker => linker
                .WithMemoryInitFile(!WebGlConfig.useWasm)
                .WithOptLevel(!PlayerBuildConfig.Development && WebGlConfig.optimizeForSize ? "s" : "3")
                .WithDebugLevel(PlayerBuildConfig.Development ? "2" : "0")
                .WithOutputEol(EmscriptenLineEndingsMode.LF)
                .WithNoExitRuntime(true)
                .WithEmitSymbolMap(!PlayerBuildConfig.Development && WebGlConfig.debugSymbolMode == WebGLDebugSymbolMode.Full)
                .WithEnableProfiling(!PlayerBuildConfig.Development && WebGlConfig.debugSymbolMode == WebGLDebugSymbolMode.ProfilerWithoutSymbols)
                .WithExtraExportedRuntimeMethods("addRunDependency", "removeRunDependency", "FS_createPath", "FS_createDataFile", "ccall", "cwrap", "stackTrace")
                .WithMultithreading_Linker(WebGlConfig.threadsSupport ? EmscriptenMultithreadingMode.Enabled : EmscriptenMultithreadingMode.Disabled)
                .WithEmscriptenSetting("FULL_ES3", "1")
                .WithEmscriptenSetting("DISABLE_EXCEPTION_CATCHING", WebGlConfig.exceptionMode != WebGLExceptionSupport.None ? "0" : "1")
                .WithEmscriptenSetting("TOTAL_MEMORY", WebGlConfig.useWasm && !WebGlConfig.threadsSupport ? "32MB" : $"{WebGlConfig.totalMemory}")
                .WithEmscriptenSetting("ASSERTIONS", PlayerBuildConfig.Development ? "1" : "0")
            );

            // Development builds also demangle names and fail linking on undefined symbols.
            if (PlayerBuildConfig.Development)
            {
                playerExecutable.DynamicLinkerSettingsForEmscripten().Add(linker => linker
                    .WithEmscriptenSetting("DEMANGLE_SUPPORT", "1")
                    .WithEmscriptenSetting("ERROR_ON_UNDEFINED_SYMBOLS", "1")
                );
            }

            // PROXY_TO_PTHREAD is "1" only when modulesDirectory is exactly the string
            // "lib/modules_testing_mt". A suffix-derived directory never matches, because it is
            // only built when modulesDirectory is empty.
            if (WebGlConfig.threadsSupport)
            {
                playerExecutable.DynamicLinkerSettingsForEmscripten().Add(linker => linker
                    .WithEmscriptenSetting("PTHREAD_POOL_SIZE", "8")
                    .WithEmscriptenSetting("PTHREAD_HINT_NUM_CORES", "4")
                    .WithEmscriptenSetting("TEXTDECODER", "0")
                    .WithEmscriptenSetting("MODULARIZE", "1")
                    .WithEmscriptenSetting("EXPORT_NAME", "{unityFramework}")
                    .WithEmscriptenSetting("PROXY_TO_PTHREAD", WebGlConfig.modulesDirectory == "lib/modules_testing_mt" ? "1" : "0")
                );
            }

            if (WebGlConfig.useWasm)
            {
                // Wasm may grow its heap, which is why it can start at the fixed 32MB set above.
                playerExecutable.DynamicLinkerSettingsForEmscripten().Add(linker => linker
                    .WithEmscriptenSetting("ALLOW_MEMORY_GROWTH", "1")
                    .WithEmscriptenSetting("BINARYEN_TRAP_MODE", "clamp")
                );
            }
            else
            {
                // Asm.js output is written as a separate asm file; its name ending in asm.js is
                // what the output loops below key on.
                playerExecutable.DynamicLinkerSettingsForEmscripten().Add(linker => linker
                    .WithSeparateAsm(true)
                    .WithEmscriptenSetting("ASM_MODULE_NAME", "\\\"var UnityAsmCode\\\"")
                );
            }

            // Threaded wasm caps memory at totalMemory, the same value used for its TOTAL_MEMORY.
            if (WebGlConfig.useWasm && WebGlConfig.threadsSupport)
            {
                playerExecutable.DynamicLinkerSettingsForEmscripten().Add(linker => linker
                    .WithEmscriptenSetting("WASM_MEM_MAX", $"{WebGlConfig.totalMemory}")
                );
            }

            var toolchain = new EmscriptenToolchain(m_EmscriptenSDK);

            // Release code generation with lumping is used even for development builds; debug
            // differences come only from the linker settings above.
            var playerDeployed = playerExecutable.SetupSpecificConfiguration(
                new NativeProgramConfiguration(CodeGen.Release, toolchain, lump: true),
                toolchain.ExecutableFormat
            );

            // Routing by file name: build.asm.js reports extension "js" but is forced to "asm.js"
            // so it skips framework assembly. Plain .js goes through the framework assembler,
            // symbol files through stripping, and everything else straight to naming and
            // compression.
            foreach (var path in playerDeployed.Paths)
            {
                string extension = path.Extension;
                if (path.FileName.EndsWith("asm.js"))
                    extension = "asm.js";

                if (path.FileName.EndsWith("js.symbols") || path.FileName.EndsWith("js.symbols.stripped"))
                {
                    yield return SetupPostProcessBuildFile(SetupSymbolStripping(path));
                }
                else if (extension == "js")
                {
                    yield return SetupPostProcessBuildFile(SetupAssembleFramework(path));
                }
                else
                {
                    yield return SetupPostProcessBuildFile(path);
                }
            }
        }

        private string PreprocessorArgument(string variable, string value)
        {
            const string backslash = "\\";

            var sb = new System.Text.StringBuilder();

            foreach (char c in value)
            {
                bool isAllowedUnescaped =
                    (c >= '0' && c <= '9') ||
                    (c >= 'A' && c <= 'Z') ||
                    (c >= 'a' && c <= 'z') ||
                    c == ' ' ||
                    c == '.' ||
                    c == '/';

                if (isAllowedUnescaped)
                    sb.Append(c);
                else
                    sb.Append(backslash + (c < 256 ? "x" : "u") + ((int)c).ToString(c < 256 ? "x2" : "x4"));
            }

            // The result begins with a space and wraps the value in single quotes inside double
            // quotes, so the results can be appended one after another into one argument string.
            return $" \"{variable}='{sb}'\"";
        }

        /// <summary>
        /// Booleans and integers are passed unquoted, as literal true/false or digits.
        /// </summary>
        private string PreprocessorArgument(string variable, bool value)
        {
            return " \"" + variable + "=" + (value ? "true" : "false") + "\"";
        }

        private string PreprocessorArgument(string variable, int value)
        {
            return $" \"{variable}={value}\"";
        }

        /// <summary>
        /// The action changes into BuildTools before running node. The output path is made absolute
        /// so it still points at the right place, while the input is passed as given and a relative
        /// input is resolved from there. The whole arguments string is one element and already
        /// starts with a space.
        /// </summary>
        private NPath SetupPreprocessJSFile(NPath source, NPath destination, bool minify, string arguments)
        {
            Backend.Current.AddAction(
                "PreprocessJS",
                targetFiles: new NPath[] { destination },
                inputs: new NPath[] { source },
                $"cd {WebGLBuildToolsDir.InQuotes(SlashMode.Forward)} && " + NodeExe.InQuotes(SlashMode.Forward),
                new string[]
                {
                    $"{WebGLBuildToolsDir}/Preprocess.js".InQuotes(),
                    PreprocessorArgument("locals.inputPath", source.ToString()),
                    PreprocessorArgument("locals.outputPath", destination.MakeAbsolute().ToString()),
                    PreprocessorArgument("locals.minifyOutput", minify),
                    arguments
                }
            );
            return destination;
        }

        /// <summary>
        /// Two fixed resource files join the collected player data, and all of it is packed into
        /// webgl.data in the artifacts folder. That file then gets the extension key "data", which
        /// GetPreprocessorArguments requires.
        /// </summary>
        IEnumerable<NPath> SetupAssembleData()
        {
            m_DataFiles[$"{WebGLBuildToolsDir}/Data/unity_default_resources"] = "Resources/unity_default_resources";

            m_DataFiles[$"{PlayerBuildConfig.StagingArea}/Data/Resources/unity_builtin_extra"] = "Data/Resources/unity_builtin_extra";

            var dataTmp = new DataAssembler().Setup($"{m_Artifacts}/webgl.data", m_DataFiles);
            yield return SetupPostProcessBuildFile(dataTmp);
        }

        /// <summary>
        /// Only the Brotli executable for the host is used, and the compressed output carries a
        /// fixed comment string as its marker.
        /// </summary>
        NPath SetupCompressAndMarkBrotli(NPath input, NPath output)
        {
            NPath brotli = $"{WebGLBuildToolsDir}/Brotli/{HostPlatform.Pick("linux_x86_64", "macos", "win_x86_64")}/brotli{HostPlatform.Exe}";
            Backend.Current.AddAction(
                "Brotli",
                new[] { output },
                new[] { input },
                brotli.InQuotes(SlashMode.Forward),
                new string[]
                {
                "-o", output.InQuotes(SlashMode.Forward), "-i", input.InQuotes(SlashMode.Forward),
                "--comment", "\"UnityWeb Compressed Content (brotli)\""
                },
                false, null, null, true, false, false, null, null, null, null, true
            );
            return output;
        }

        /// <summary>
        /// Two steps: 7z writes input.unmarked, and GzipMarker turns that into the final output.
        /// For example, build.wasm goes through build.wasm.unmarked before reaching the named
        /// output path.
        /// </summary>
        NPath SetupCompressAndMarkGzip(NPath input, NPath output)
        {
            var archiver = new NPath($"{EditorConfig.EditorContentsPath}/Tools/{HostPlatform.Pick("7za", "7za", "7z.exe")}");

            var archiverOut = new NPath($"{input}.unmarked");
            Backend.Current.AddAction(
                "7z",
                new[] { archiverOut },
                new[] { input },
                archiver.InQuotes(SlashMode.Forward),
                new string[]
                {
                    "a", "-tgzip", archiverOut.InQuotes(SlashMode.Forward), input.InQuotes(SlashMode.Forward)
                },
                false, null, null, true, false, false, null, null, null, null, true
                );
            return GzipMarker.Setup(archiverOut, output);
        }

        /// <summary>
        /// Compression happens only in release builds with Brotli or Gzip; development builds and
        /// every other format get a plain copy to the output path. The extensions from
        /// GetBuildExtension match these cases.
        /// </summary>
        NPath SetupCompression(NPath input, NPath output)
        {
            if (!PlayerBuildConfig.Development && WebGlConfig.compressionFormat == WebGLCompressionFormat.Brotli)
                return SetupCompressAndMarkBrotli(input, output);
            else if (!PlayerBuildConfig.Development && WebGlConfig.compressionFormat == WebGLCompressionFormat.Gzip)
                return SetupCompressAndMarkGzip(input, output);

            return CopyTool.Instance().Setup(output, input);
        }

        /// <summary>
        /// decompressionFallback takes precedence over the format-specific extension, so a release
        /// Gzip build gets ".unityweb" with fallback and ".gz" without it. Any format not handled
        /// here throws.
        /// </summary>
        private string GetBuildExtension()
        {
            if (PlayerBuildConfig.Development || WebGlConfig.compressionFormat == WebGLCompressionFormat.Disabled)
                return "";
            else if (WebGlConfig.decompressionFallback)
                return ".unityweb";
            else if (WebGlConfig.compressionFormat == WebGLCompressionFormat.Gzip)
                return ".gz";
            else if (WebGlConfig.compressionFormat == WebGLCompressionFormat.Brotli)
                return ".br";

            throw new InvalidDataException($"Unknown WebGL compression format: '{WebGlConfig.compressionFormat}'");
        }

        /// <summary>
        /// The extension key is derived in order, and later matches win: names ending asm.js,
        /// framework.js or symbols.json keep those compound keys. For example, build.framework.js
        /// becomes MyGame.framework.js under Build/, plus the compression extension.
        /// </summary>
        private NPath GetOutputFilePath(NPath path)
        {
            string extension = path.Extension;
            if (path.FileName.EndsWith("asm.js"))
                extension = "asm.js";

            if (path.FileName.EndsWith("framework.js"))
                extension = "framework.js";

            if (path.FileName.EndsWith("symbols.json"))
                extension = "symbols.json";

            NPath outputPath = $"{PlayerBuildFilesBasePath}.{extension}";
            if (WebGlConfig.nameFilesAsHashes)
            {
                // The actions set up so far are run first, so the hash is taken from the content
                // that the build gives the input, not from whatever was there at setup.
                Backend.Current.Run();
                // A file that does not exist after the run is hashed as zero bytes.
                byte[] data = path.Exists() ? path.ReadAllBytes() : Array.Empty<byte>();
                string hash = string.Join(string.Empty, Array.ConvertAll(m_Hash.ComputeHash(data), b => b.ToString("x2")));
                // The hashed name uses only the last extension, so build.framework.js becomes
                // <hash>.js, while the key stays "framework.js".
                outputPath = $"{outputPath.Parent}/{hash}.{path.Extension}";
            }

            outputPath = $"{outputPath}{GetBuildExtension()}";

            // The entry is recorded before any compression action runs, so later readers see the
            // final, compressed name.
            m_BuildOutputFiles[extension] = outputPath;

            return outputPath;
        }

        /// <summary>
        /// Naming always happens before compression, so nameFilesAsHashes hashes the uncompressed
        /// content.
        /// </summary>
        private NPath SetupPostProcessBuildFile(NPath path)
        {
            NPath outputPath = GetOutputFilePath(path);
            return SetupCompression(path, outputPath);
        }

        /// <summary>
        /// The minification map is extracted next to the symbols file, copied to a .symbols.json
        /// path, and then demangled in place by Demangle.js. Copy and cd use native slashes, while
        /// node gets forward-slash absolute paths because it runs from BuildTools.
        /// </summary>
        private NPath SetupSymbolStripping(NPath symbolsPath)
        {
            NPath minificationMapPath = MinificationMapExtractor.Setup(symbolsPath, $"{symbolsPath}.minificationMap");
            NPath outputPath = $"{symbolsPath.Parent}/{symbolsPath.FileNameWithoutExtension}.symbols.json";

            NPath demangler = $"{WebGLBuildToolsDir}/Demangle.js";

            // The copy command is chosen by host because the action runs through the shell.
            string copyCommand = HostPlatform.IsWindows ? "copy" : "cp";
            Backend.Current.AddAction(
                actionName: "Demangle",
                targetFiles: new[] { outputPath },
                inputs: new[] { demangler, minificationMapPath },
                $"{copyCommand} {minificationMapPath.InQuotes(SlashMode.Native)} {outputPath.InQuotes(SlashMode.Native)} && cd {WebGLBuildToolsDir.InQuotes(SlashMode.Native)} && " + NodeExe.InQuotes(SlashMode.Native),
                new[] { demangler.InQuotes(SlashMode.Forward), outputPath.MakeAbsolute().InQuotes(SlashMode.Forward) }
            );

            return outputPath;
        }

        private NPath SetupAssembleFramework(NPath source)
        {
            // For example, build.js becomes build.framework.js, which gives GetOutputFilePath the
            // "framework.js" key.
            NPath destination = $"{source.Parent}/{source.FileNameWithoutExtension}.framework.js";
            var jsPreFiles = m_Context.InputData.Get<PluginsData>().Plugins.Select(plugin => plugin.AssetPath.ToNPath()).Where(pluginPath => pluginPath.Extension == "jspre").ToArray();
            // Only jspre plugins are passed in, alongside the linked source and the threads flag.
            return FrameworkAssembler.Setup(WebGlConfig.threadsSupport, destination, source, jsPreFiles);
        }

        public override IEnumerable<NPath> SetupPlayerBuild()
        {
            // The order matters: Concat enumerates lazily, so SetupLoaderAndTemplate begins only
            // after the executable and data sequences are exhausted and m_BuildOutputFiles holds
            // the keys it reads.
            return base.SetupPlayerBuild()
                .Concat(SetupPlayerExecutable())
                .Concat(SetupEditorBuildOutput())
                .Concat(SetupAssembleData())
                .Concat(SetupLoaderAndTemplate());
        }

        private IEnumerable<NPath> SetupLoaderAndTemplate()
        {
            NPath loaderPath = $"{PlayerBuildFilesBasePath}.loader.js";

            // Runs on the first enumeration step, after the earlier sequences have filled
            // m_BuildOutputFiles.
            string preprocessorArguments = GetPreprocessorArguments(loaderPath);

            // The loader is minified in release builds and is written uncompressed next to the
            // other build files.
            yield return SetupPreprocessJSFile("UnityLoader/UnityLoader.js".ToNPath(), loaderPath, !PlayerBuildConfig.Development, preprocessorArguments);

            var templateDir = new NPath(WebGlConfig.templatePath);

            // Template files keep their relative folders under DestinationPath; preprocessed text
            // files are not minified.
            foreach (var sourceFile in templateDir.Files(true))
            {
                var relativePath = sourceFile.RelativeTo(templateDir);
                string dest = $"{DestinationPath}/{relativePath}";

                if (sourceFile.FileName == "thumbnail.png")
                {
                    //Skip player build thumbnails
                    continue;
                }

                switch (sourceFile.Extension)
                {
                    case "meta":
                        // skip meta
                        break;
                    case "html":
                    case "php":
                    case "css":
                    case "js":
                    case "json":
                        // preprocess script file
                        yield return SetupPreprocessJSFile(sourceFile, dest, false, preprocessorArguments);
                        break;
                    default:
                        // just copy file
                        yield return CopyTool.Instance().Setup(dest, sourceFile);
                        break;
                }
            }
        }

        private string GetPreprocessorArguments(NPath loaderPath)
        {
            // Each lookup throws if its key was never recorded. "mem" is read for asm.js and for
            // threaded wasm, and "symbols.json" only for release builds with full debug symbols.
            string dataFileName = m_BuildOutputFiles["data"].FileName;
            string frameworkCodeName = m_BuildOutputFiles["framework.js"].FileName;
            string architecture = WebGlConfig.useWasm ? "wasm" : "asm.js";
            string architectureCodeName = m_BuildOutputFiles[architecture].FileName;
            string memFileName = WebGlConfig.useWasm && !WebGlConfig.threadsSupport ? "" :  m_BuildOutputFiles["mem"].FileName;
            string symbolsMapFile = !PlayerBuildConfig.Development && WebGlConfig.debugSymbolMode == WebGLDebugSymbolMode.Full ? m_BuildOutputFiles["symbols.json"].FileName : "";
            // Sets the background image up under Build/, named and compressed like the other build
            // files, and registers it under its own extension key in m_BuildOutputFiles.
            string backgroundImageFileName = !string.IsNullOrEmpty(WebGlConfig.backgroundImage) ? SetupPostProcessBuildFile(WebGlConfig.backgroundImage).FileName : "";
            string arguments = "";
            arguments += PreprocessorArgument("COMPANY_NAME", PlayerBuildConfig.CompanyName);
            arguments += PreprocessorArgument("PRODUCT_NAME", PlayerBuildConfig.ProductName);
            arguments += PreprocessorArgument("PRODUCT_VERSION", WebGlConfig.bundleVersion);
            arguments += PreprocessorArgument("WIDTH", WebGlConfig.defaultWebScreenWidth);
            arguments += PreprocessorArgument("HEIGHT", WebGlConfig.defaultWebScreenHeight);
            arguments += PreprocessorArgument("SPLASH_SCREEN_STYLE", WebGlConfig.splashScreenStyle);
            arguments += PreprocessorArgument("BACKGROUND_COLOR", WebGlConfig.backgroundColor);
            arguments += PreprocessorArgument("DATA_FILENAME", dataFileName);
            arguments += PreprocessorArgument("FRAMEWORK_FILENAME", frameworkCodeName);
            arguments += PreprocessorArgument("CODE_FILENAME", architectureCodeName);
            arguments += PreprocessorArgument("MEMORY_FILENAME", memFileName);
            arguments += PreprocessorArgument("SYMBOLS_FILENAME", symbolsMapFile);
            arguments += PreprocessorArgument("BACKGROUND_FILENAME", backgroundImageFileName);
            arguments += PreprocessorArgument("USE_WASM", WebGlConfig.useWasm);
            arguments += PreprocessorArgument("USE_THREADS", WebGlConfig.threadsSupport);
            arguments += PreprocessorArgument("USE_WEBGL_1_0", WebGlConfig.useWebGL10);
            arguments += PreprocessorArgument("USE_WEBGL_2_0", WebGlConfig.useWebGL20);
            arguments += PreprocessorArgument("USE_DATA_CACHING", WebGlConfig.dataCaching);
            // In release builds with fallback, the format is passed as its enum name, such as
            // "Gzip"; otherwise it is passed as an empty string.
            arguments += PreprocessorArgument("DECOMPRESSION_FALLBACK", !PlayerBuildConfig.Development && WebGlConfig.decompressionFallback ? $"{WebGlConfig.compressionFormat}" : "");
            arguments += PreprocessorArgument("TOTAL_MEMORY", WebGlConfig.totalMemory);
            arguments += PreprocessorArgument("DEVELOPMENT_PLAYER", PlayerBuildConfig.Development);
            arguments += PreprocessorArgument("UNITY_VERSION", EditorConfig.UnityVersion);

            // Custom template keys follow the built-in ones. Their values are escaped like every
            // other string, but the key names are inserted as given.
            foreach (var templateCustomKey in WebGlConfig.templateCustomKeys)
                arguments += PreprocessorArgument(templateCustomKey.key, templateCustomKey.value);

            // Some input arguments will reference the output files, so the loader file has to come last
            arguments += PreprocessorArgument("LOADER_FILENAME", loaderPath.FileName);

            return arguments;
        }

        /// <summary>
        /// Iterator that copies two files into Temp/EditorBuildOutput, keeping their original file
        /// names.
        /// </summary>
        private IEnumerable<NPath> SetupEditorBuildOutput()
        {
            // Both of these files are needed by the editor.
            // For performance reasons we create them here and hand them over.

            yield return FilesHelper.SetupCopyFile("Temp/EditorBuildOutput/".ToNPath().Combine(LinkerToEditorData.FileName), LinkerToEditorData); // For debugging ScriptsPlaceholder in the editor

            var symbolMapFile = $"{Il2CppOutput}/cpp/Symbols/MethodMap.tsv".ToNPath();
            yield return FilesHelper.SetupCopyFile("Temp/EditorBuildOutput/".ToNPath().Combine(symbolMapFile.FileName), symbolMapFile); // For debugging stack traces in the editor
        }
    }
}
