// Stand-in for the editor's player build host and its code converter: reads the build request, runs the
// platform's build steps through the overrides of PlayerBuildProgramBase, and has the backend run the actions.
// The converter's output is a plain text file naming the settings it was given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bee.Core;
using Bee.Tools;
using Bee.NativeProgramSupport;
using Bee.Toolchain.Emscripten;
using NiceIO;
using PlayerBuildProgramLibrary.Data;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;

namespace PlayerBuildProgramLibrary.Data
{
    public class PlayerBuildConfig
    {
        public string DestinationPath;
        public string StagingArea;
        public bool Development;
        public string CompanyName;
        public string ProductName;
    }

    public class EditorConfig
    {
        public string EditorContentsPath;
        public string UnityVersion;
        public string PlatformBuildTargetDir;
    }

    public class Plugin
    {
        public string AssetPath;
    }

    public class PluginsData
    {
        public Plugin[] Plugins;
    }
}

namespace PlayerBuildProgramLibrary
{
    // The build request: one JSON object with a member per input type, named by its class.
    public class InputData
    {
        static readonly JsonSerializerOptions s_Options = new JsonSerializerOptions { IncludeFields = true, Converters = { new JsonStringEnumConverter() } };
        readonly JsonElement m_Request;

        public InputData(string requestFile) =>
            m_Request = JsonDocument.Parse(Environment.ExpandEnvironmentVariables(File.ReadAllText(requestFile))).RootElement;

        public T Get<T>() => m_Request.TryGetProperty(typeof(T).Name, out var member)
            ? member.Deserialize<T>(s_Options)
            : throw new InvalidDataException($"The build request has no member '{typeof(T).Name}'");
    }

    public class BuildContext
    {
        public InputData InputData { get; init; }
    }

    public abstract class PlayerBuildProgramBase : IDisposable
    {
        protected readonly BuildContext m_Context;
        protected readonly NPath m_Artifacts;
        protected PlayerBuildConfig PlayerBuildConfig { get; }
        protected EditorConfig EditorConfig { get; }
        protected NPath PlatformBuildTargetDir => EditorConfig.PlatformBuildTargetDir;
        protected NPath DestinationPath => PlayerBuildConfig.DestinationPath;
        protected NPath Il2CppOutput => m_Artifacts.Combine("il2cppOutput");
        protected NPath GameAssemblyName => $"GameAssembly{GeneratedCodeLibraryExtension}";
        protected NPath LinkerToEditorData => m_Artifacts.Combine("LinkerToEditorData.json");

        protected PlayerBuildProgramBase(string[] args)
        {
            m_Context = new BuildContext { InputData = new InputData(args[1]) };
            PlayerBuildConfig = m_Context.InputData.Get<PlayerBuildConfig>();
            EditorConfig = m_Context.InputData.Get<EditorConfig>();
            m_Artifacts = $"artifacts/{ArtifactsSubFolderName}";
        }

        protected abstract bool SupportsEngineStripping { get; }
        protected abstract bool CopyIl2CppResources { get; }
        protected abstract Func<NPath, bool> CopyIl2CppEtcFilter { get; }
        protected abstract string ArtifactsSubFolderName { get; }
        protected abstract NPath PlayerDataDir { get; }
        protected abstract NPath PlayerPluginsDir { get; }
        protected abstract NPath PlayerBackupDir { get; }
        protected abstract NPath PlayerIl2CppDataDir { get; }
        protected abstract NPath PlayerLibDir { get; }
        protected abstract NPath BaseLibDir { get; }
        protected abstract NPath GeneratedCodeLibraryExtension { get; }
        protected abstract string Il2CppPlatformName { get; }
        protected abstract string LinkerArchitecture { get; }
        protected abstract PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data);
        protected abstract NativeProgramFormat Il2CppNativeProgramFormatFor(ToolChain toolchain);
        protected abstract IEnumerable<NPath> SetupCopyPlugin(NPath pluginPath, NPath pluginDest);

        protected virtual ConversionSettings CreateConversionSettings() => new ConversionSettings();

        protected virtual IEnumerable<NPath> SetupPlayerDataFile(NPath dataRelativePath, NPath srcFile)
        {
            yield return FilesHelper.SetupCopyFile(PlayerDataDir.Combine(dataRelativePath.ToString()), srcFile);
        }

        public virtual IEnumerable<NPath> SetupPlayerBuild()
        {
            NPath dataDir = $"{PlayerBuildConfig.StagingArea}/Data";
            foreach (var file in dataDir.Files(true))
                foreach (var output in SetupPlayerDataFile(file.RelativeTo(dataDir), file))
                    yield return output;

            foreach (var plugin in m_Context.InputData.Get<PluginsData>().Plugins)
                foreach (var output in SetupCopyPlugin(plugin.AssetPath, PlayerPluginsDir?.Combine(plugin.AssetPath.ToNPath().FileName)))
                    yield return output;

            var settings = CreateConversionSettings();
            var format = Il2CppNativeProgramFormatFor(MakePlatformBuildLogic(new EnvironmentData()).ToolChain);
            NPath code = $"{Il2CppOutput}/build/{GameAssemblyName}";
            NPath metadata = $"{Il2CppOutput}/Data/Metadata/global-metadata.dat";
            NPath methodMap = $"{Il2CppOutput}/cpp/Symbols/MethodMap.tsv";
            var targets = new List<NPath> { code, metadata, LinkerToEditorData };
            if (settings.EmitMethodMap)
                targets.Add(methodMap);
            Backend.Current.AddCSharpAction("Convert managed code", targets.ToArray(), Array.Empty<NPath>(), context =>
            {
                code.WriteAllText($"platform: {Il2CppPlatformName}\narchitecture: {LinkerArchitecture}\nformat: {format}\n{JsonSerializer.Serialize(settings)}\n");
                metadata.WriteAllText($"metadata of {GameAssemblyName}\n");
                LinkerToEditorData.WriteAllText(JsonSerializer.Serialize(new { SupportsEngineStripping }));
                if (settings.EmitMethodMap)
                    methodMap.WriteAllText($"{GameAssemblyName}\t0\n");
            });
            yield return code;

            var metadataFiles = new[] { (PlayerIl2CppDataDir.Combine("Metadata/global-metadata.dat"), metadata) };
            NPath resources = $"{EditorConfig.EditorContentsPath}/Il2CppResources";
            var resourceFiles = CopyIl2CppResources
                ? resources.Files(true).Where(CopyIl2CppEtcFilter).Select(file => (PlayerIl2CppDataDir.Combine(file.RelativeTo(resources).ToString()), file))
                : Enumerable.Empty<(NPath, NPath)>();
            foreach (var (relativePath, file) in metadataFiles.Concat(resourceFiles))
                foreach (var output in SetupPlayerDataFile(relativePath, file))
                    yield return output;
        }

        public void RunBuildProgram()
        {
            var outputs = SetupPlayerBuild().ToList();
            Backend.Current.Run();
            foreach (var output in outputs)
                Console.WriteLine($"Built {output}");
        }

        public void Dispose() { }
    }
}

namespace Unity.IL2CPP.Api
{
    public class EnvironmentData { }

    public class ConversionSettings
    {
        public bool EmitMethodMap { get; set; }
        public bool EnableStacktrace { get; set; }
        public bool EmitNullChecks { get; set; }
        public bool EnableArrayBoundsCheck { get; set; }
    }
}

namespace Unity.IL2CPP.Bee.BuildLogic
{
    public class PlatformBuildLogic
    {
        public ToolChain ToolChain { get; }
        public PlatformBuildLogic(ToolChain toolChain) => ToolChain = toolChain;
    }
}

namespace Unity.IL2CPP.Bee.BuildLogic.WebGL
{
    public class WebGLBuildLogic : PlatformBuildLogic
    {
        public WebGLBuildLogic(EnvironmentData data, EmscriptenSdk sdk) : base(new EmscriptenToolchain(sdk)) { }
    }
}
