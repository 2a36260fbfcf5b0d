/*
 * Each test runs the whole program through Build.Run with some request settings changed, then
 * checks the files under the returned folder. These are the player in Game, intermediates under
 * artifacts/WebGL and editor data under Temp/EditorBuildOutput. Most runs disable compression so
 * the outputs can be read directly; the others decompress with Build.Gunzip or a BrotliStream.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

// Each job of the program, run as the README runs it.
public class JobTests
{
    const string Disabled = "Disabled";
    static readonly string Jslib = Path.Combine(Build.Example, "Plugins/Example.jslib");

    /// <summary>
    /// Replaces the request's whole plugin list. Start makes only the example's own plugin paths
    /// absolute, so the paths given here must already be absolute, as NewFile's and Jslib are.
    /// </summary>
    static JsonArray Plugins(params string[] paths) => new JsonArray(paths.Select(path => (JsonNode)new JsonObject { ["AssetPath"] = path }).ToArray());

    /// <summary>
    /// A fresh folder per file lets file names repeat. The extension, such as .jspre or .bc,
    /// decides how the program treats the file.
    /// </summary>
    static string NewFile(string name, string text)
    {
        var path = Path.Combine(Build.TempFolder(), name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void StartLoadsTheLibrariesFromTheFolderGivenAndWritesThePlayer()
    {
        // With no Stubs.dll beside the program, the libraries can come only from the folder
        // argument, and an empty folder there must make the run fail.
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(Build.Program), "Stubs.dll")));
        Assert.NotEqual(0, Build.Start(Build.TempFolder()).ExitCode);

        var folder = Build.Run();
        foreach (var file in new[] { "Game.loader.js", "Game.data.gz", "Game.framework.js.gz", "Game.wasm.gz" })
            Assert.True(File.Exists(Path.Combine(folder, "Game/Build", file)), file);
    }

    [Fact]
    public void DataArchiveHoldsThePlayerDataAndStreamingAssetsAreCopied()
    {
        var folder = Build.Run(("compressionFormat", Disabled));

        var archive = Build.ReadDataArchive(File.ReadAllBytes(Path.Combine(folder, "Game/Build/Game.data")));
        // The names are sorted ordinally because only the set of names is checked. The metadata
        // and resource copies sit under Il2CppData beside the staged files, while StreamingAssets
        // stays out of the archive and is copied next to Build.
        Assert.Equal(new[] { "Data/Resources/unity_builtin_extra", "Il2CppData/Metadata/global-metadata.dat", "Il2CppData/etc/mono/4.0/machine.config", "Resources/unity_default_resources", "level0" },
            archive.Select(entry => entry.Name).Order(StringComparer.Ordinal));
        Assert.Equal(File.ReadAllBytes(Path.Combine(Build.Example, "Staging/Data/level0")), archive.Single(entry => entry.Name == "level0").Contents);
        Assert.Equal(Build.Text(Build.Example, "Staging/Data/StreamingAssets/config.json"), Build.Text(folder, "Game/StreamingAssets/config.json"));
    }

    [Fact]
    public void FrameworkTakesTheJsprePluginsAndIsWrappedOrFollowedByTheThreadWorker()
    {
        // The plugin text has leading spaces, CRLF endings, a doubled semicolon and a missing one.
        // The framework must hold first();, second(); and third(); each on its own line, so every
        // statement is trimmed and ends in exactly one semicolon.
        var plugins = Plugins(NewFile("First.jspre", "  first();\r\nsecond();;\r\n"), NewFile("Second.jspre", "third()"));

        var framework = Build.Text(Build.Run(("compressionFormat", Disabled), ("Plugins", plugins)), "Game/Build/Game.framework.js");
        // Without threads the framework is wrapped in a unityFramework(Module) function whose
        // first line is the emcc command line.
        Assert.StartsWith("function unityFramework(Module) {\n// emcc ", framework);
        Assert.Contains("\nfirst();\nsecond();\nthird();\n", framework);
        Assert.EndsWith("\n}\n", framework);

        // With threads there is no wrapper; instead the pthread-main.js worker text is appended
        // inside a typeof importScripts check.
        var threaded = Build.Run(("compressionFormat", Disabled), ("threadsSupport", true));
        framework = Build.Text(threaded, "Game/Build/Game.framework.js");
        Assert.StartsWith("// emcc ", framework);
        Assert.EndsWith($"\nif (typeof importScripts == \"function\") {{\n{Build.Text(threaded, "artifacts/WebGL/build/pthread-main.js")}\n}}\n", framework);
    }

    [Fact]
    public void LinkGetsTheSettingsAndLibrariesTheRequestChooses()
    {
        var nativePlugin = NewFile("Native.bc", "native plugin");
        // This run leaves compression at its default yet reads the plain framework and asm.js
        // files, so a development build is expected to be written uncompressed.
        var folder = Build.Run(("useWasm", false), ("Development", true), ("exceptionMode", "None"), ("Plugins", Plugins(Jslib, nativePlugin)));
        // Index 1 is used because the wrapper's opening line comes before the command line. The
        // threaded build below has no wrapper, so there the command line is at index 0.
        var commandLine = Build.Text(folder, "Game/Build/Game.framework.js").Split('\n')[1];
        // asm.js brings --memory-init-file 1 and --separate-asm, and exception mode None gives
        // DISABLE_EXCEPTION_CATCHING=1. The development build adds assertions, demangling, the
        // ExceptionLogger.js pre-script and Core.bc from modules_development.
        foreach (var argument in new[] { "--memory-init-file 1 -O3 -g2 ", " --separate-asm ", "-s DISABLE_EXCEPTION_CATCHING=1 ", "-s TOTAL_MEMORY=268435456 ",
            "-s ASSERTIONS=1 ", "-s DEMANGLE_SUPPORT=1 ", "BuildTools/ExceptionLogger.js ", $"--js-library {Jslib} ", "BuildTools/lib/modules_development/Core.bc ", nativePlugin })
            Assert.Contains(argument, commandLine);
        Assert.Equal("linked from: GameAssembly.bc Core.bc Native.bc\n", Build.Text(folder, "Game/Build/Game.asm.js"));
        Assert.True(File.Exists(Path.Combine(folder, "Game/Build/Game.mem")));

        // Size optimization gives -Os, and threads give USE_PTHREADS, a pool of 8 and WASM_MEM_MAX
        // equal to TOTAL_MEMORY. FullWithStacktrace turns exception catching back on and sets the
        // converter's stack trace, null and bounds checks, which are read from the settings JSON
        // in GameAssembly.bc.
        folder = Build.Run(("compressionFormat", Disabled), ("optimizeForSize", true), ("threadsSupport", true), ("exceptionMode", "FullWithStacktrace"), ("modulesDirectory", "lib/modules"));
        commandLine = Build.Text(folder, "Game/Build/Game.framework.js").Split('\n')[0];
        foreach (var argument in new[] { "--memory-init-file 0 -Os -g0 ", "-s USE_PTHREADS=1 ", "-s DISABLE_EXCEPTION_CATCHING=0 ", "-s TOTAL_MEMORY=268435456 ",
            "-s PTHREAD_POOL_SIZE=8 ", "-s WASM_MEM_MAX=268435456", "BuildTools/lib/modules/Core.bc " })
            Assert.Contains(argument, commandLine);
        Assert.DoesNotContain("ExceptionLogger", commandLine);
        Assert.Contains("\"EnableStacktrace\":true,\"EmitNullChecks\":true,\"EnableArrayBoundsCheck\":true", Build.Text(folder, "artifacts/WebGL/il2cppOutput/build/GameAssembly.bc"));
        Assert.True(File.Exists(Path.Combine(folder, "Game/Build/Game.mem")));
    }

    [Fact]
    public void CompressionWritesMarkedGzipBrotliOrTheFallbackSuffix()
    {
        var folder = Build.Run();
        var gzip = File.ReadAllBytes(Path.Combine(folder, "Game/Build/Game.framework.js.gz"));
        // Byte 3 of a gzip header holds the flags, and 0x10 marks a comment. The zero-terminated
        // file name and comment are read as Latin-1, the encoding gzip uses for them.
        Assert.Equal(0x10, gzip[3] & 0x10);
        Assert.Contains("build.framework.js\0UnityWeb Compressed Content (gzip)\0", Encoding.Latin1.GetString(gzip));
        Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "artifacts/WebGL/build/build.framework.js")), Build.Gunzip(Path.Combine(folder, "Game/Build/Game.framework.js.gz")));

        folder = Build.Run(("compressionFormat", "Brotli"));
        using (var brotli = new BrotliStream(File.OpenRead(Path.Combine(folder, "Game/Build/Game.wasm.br")), CompressionMode.Decompress))
            Assert.Equal(Build.Text(folder, "artifacts/WebGL/build/build.wasm"), new StreamReader(brotli).ReadToEnd());

        // With the fallback, the default gzip output is named .unityweb instead of .gz, and the
        // loader is told which format it holds.
        folder = Build.Run(("decompressionFallback", true));
        Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "artifacts/WebGL/build/build.wasm")), Build.Gunzip(Path.Combine(folder, "Game/Build/Game.wasm.unityweb")));
        Assert.Contains("decompressionFallback: \"Gzip\"", Build.Text(folder, "Game/Build/Game.loader.js"));
    }

    [Fact]
    public void BuildFilesAndBackgroundImageAreWrittenUnderTheHashOfTheirContentCompressed()
    {
        // A copy, since the gzip step writes its intermediate file beside the image.
        var image = Path.Combine(Build.TempFolder(), "background.png");
        File.Copy(Path.Combine(Build.Example, "Template/thumbnail.png"), image);
        var folder = Build.Run(("backgroundImage", image), ("nameFilesAsHashes", true), ("useWasm", false));

        // The expected name is the lower-case hex MD5 of the uncompressed bytes, followed by the
        // original extension and .gz.
        var name = $"{Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(image)))}.png.gz";
        var loader = Build.Text(folder, "Game/Build/Game.loader.js");
        Assert.Contains($"background: \"{name}\"", loader);
        Assert.Equal(File.ReadAllBytes(image), Build.Gunzip(Path.Combine(folder, "Game/Build", name)));

        // The framework and the asm.js code are made by the build, and each gets the name of what it holds.
        foreach (var key in new[] { "framework", "code" })
        {
            // Takes the quoted name from a loader line such as framework: "name". Each name must
            // be the MD5 of that file's own uncompressed contents with a .js extension, since
            // without wasm the code is asm.js.
            var built = loader.Split('\n').Single(line => line.StartsWith($"{key}: ")).Split('"')[1];
            Assert.Equal($"{Convert.ToHexStringLower(MD5.HashData(Build.Gunzip(Path.Combine(folder, "Game/Build", built))))}.js.gz", built);
        }
    }

    [Fact]
    public void SymbolsMapIsDemangledAndOrderedByValue()
    {
        var folder = Build.Run(("compressionFormat", Disabled));

        // The stub linker writes a:_Z12GameAssemblyv and b:_Z4Corev for the two static libraries.
        // The program must turn these into a JSON object of demangled names indented by one space.
        Assert.Equal("{\n \"a\": \"GameAssembly()\",\n \"b\": \"Core()\"\n}", Build.Text(folder, "Game/Build/Game.symbols.json"));
        Assert.Contains("symbols: \"Game.symbols.json\"", Build.Text(folder, "Game/Build/Game.loader.js"));
    }

    [Fact]
    public void LoaderAndTemplateGetTheNamesAndSettings()
    {
        var customKeys = new JsonArray(new JsonObject { ["key"] = "WELCOME", ["value"] = "Hi 'you' \\ ü" });
        // The ampersand, quotes, backslash and non-ASCII letters check that the loader's header
        // comment and the page take the text without escaping.
        var folder = Build.Run(("compressionFormat", Disabled), ("CompanyName", "Fish & \"Chips\" Café"), ("templateCustomKeys", customKeys));

        var loader = Build.Text(folder, "Game/Build/Game.loader.js");
        foreach (var line in new[] { "\n// Fish & \"Chips\" Café Example Game 1.0 for 1.2.3\n", "\nloader: \"Game.loader.js\",\n", "\ndata: \"Game.data\",\n",
            "\nframework: \"Game.framework.js\",\n", "\ncode: \"Game.wasm\",\n", "\nmemory: \"\",\n", "\nwidth: 960, height: 600, totalMemory: 268435456,\n" })
            Assert.Contains(line, loader);
        var page = Build.Text(folder, "Game/index.html");
        Assert.Contains("\n    <title>Example Game</title>\n", page);
        Assert.Contains("<p>Hi 'you' \\ ü</p>", page);
        Assert.Equal(Build.Text(Build.Example, "Template/TemplateData/logo.svg"), Build.Text(folder, "Game/TemplateData/logo.svg"));
        Assert.False(File.Exists(Path.Combine(folder, "Game/thumbnail.png")));
        Assert.False(File.Exists(Path.Combine(folder, "Game/index.html.meta")));
    }

    [Fact]
    public void EditorGetsTheLinkerDataAndMethodMap()
    {
        var folder = Build.Run(("compressionFormat", Disabled));

        // The converter's LinkerToEditorData.json and method map are copied unchanged to the
        // editor's output folder. The map exists only if the program's conversion settings set
        // EmitMethodMap.
        Assert.Equal("{\"SupportsEngineStripping\":true}", Build.Text(folder, "Temp/EditorBuildOutput/LinkerToEditorData.json"));
        Assert.Equal(Build.Text(folder, "artifacts/WebGL/il2cppOutput/cpp/Symbols/MethodMap.tsv"), Build.Text(folder, "Temp/EditorBuildOutput/MethodMap.tsv"));
    }
}
