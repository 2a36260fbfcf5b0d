/*
 * Runs the built program end to end for the tests and reads back what it writes. Start copies the
 * example request into a fresh temporary folder, with absolute paths and a test's settings
 * applied, and runs the program there with dotnet. It returns the exit code, folder and combined
 * output, and Run adds the check that the program succeeded. ReadDataArchive, Gunzip and Text read
 * the results.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

// Runs the built program as the README does, on the example's request with the settings a test changes.
static class Build
{
    static readonly string Root = FindRoot(AppContext.BaseDirectory);
    /// <summary>
    /// The same relative output folder under src and stubs selects their builds of the same
    /// configuration.
    /// </summary>
    static readonly string BinFolder = Path.GetRelativePath(Path.Combine(Root, "tests"), AppContext.BaseDirectory);
    public static readonly string Program = Path.Combine(Root, "src", BinFolder, "WebGLPlayerBuildProgram.dll");
    public static readonly string Libraries = Path.Combine(Root, "stubs", BinFolder);
    public static readonly string Example = Path.Combine(Root, "example");

    /// <summary>
    /// TrimEnd is needed because BaseDirectory ends with a separator, and for such a path
    /// GetDirectoryName returns the same folder. With no README.md up to the root, Path.Combine
    /// gets null and throws.
    /// </summary>
    static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "README.md")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));

    public static string TempFolder() => Directory.CreateTempSubdirectory("webgl-build-").FullName;

    // Each setting replaces the member of that name in whichever input type of the request has it.
    public static (int ExitCode, string Folder, string Output) Start(string libraries, params (string Key, JsonNode Value)[] settings)
    {
        var folder = TempFolder();
        var request = JsonNode.Parse(File.ReadAllText(Path.Combine(Example, "request.json")).Replace("%PWD%", Example));
        // Made absolute, as the plugin paths are, because the program runs with the temporary
        // folder as its working directory.
        request["PlayerBuildConfig"]["StagingArea"] = Path.Combine(Example, "Staging");
        foreach (var plugin in request["PluginsData"]["Plugins"].AsArray())
            plugin["AssetPath"] = Path.Combine(Example, (string)plugin["AssetPath"]);
        foreach (var (key, value) in settings)
            request.AsObject().Select(input => input.Value.AsObject()).First(input => input.ContainsKey(key))[key] = value;
        File.WriteAllText(Path.Combine(folder, "request.json"), request.ToJsonString());

        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { Program, libraries, "request.json" })
            start.ArgumentList.Add(argument);
        using var process = System.Diagnostics.Process.Start(start);
        // Standard error is drained in the background while standard output is read, so a full
        // pipe can't stall the child. The two outputs are joined, not interleaved.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd() + error.Result;
        process.WaitForExit();
        return (process.ExitCode, folder, output);
    }

    public static string Run(params (string Key, JsonNode Value)[] settings)
    {
        var (exitCode, folder, output) = Start(Libraries, settings);
        Assert.True(exitCode == 0, output);
        return folder;
    }

    public static byte[] Gunzip(string file)
    {
        using var gzip = new GZipStream(File.OpenRead(file), CompressionMode.Decompress);
        using var result = new MemoryStream();
        gzip.CopyTo(result);
        return result.ToArray();
    }

    public static string Text(string folder, string file) => File.ReadAllText(Path.Combine(folder, file));

    // The data archive: header tag, offset of the contents, then offset, length and name per file.
    public static (string Name, uint Offset, byte[] Contents)[] ReadDataArchive(byte[] data)
    {
        Assert.Equal("UnityWebData1.0\0", Encoding.UTF8.GetString(data, 0, 16));
        using var reader = new BinaryReader(new MemoryStream(data, 16, data.Length - 16));
        // Offsets count from the start of data while the reader starts at byte 16, so Position +
        // 16 is the file offset. Each name is preceded by its byte length as a uint32, and the
        // loop stops once the table reaches the contents offset.
        var tableEnd = reader.ReadUInt32();
        var entries = new System.Collections.Generic.List<(string, uint, byte[])>();
        while (reader.BaseStream.Position + 16 < tableEnd)
        {
            uint offset = reader.ReadUInt32(), length = reader.ReadUInt32();
            var name = Encoding.UTF8.GetString(reader.ReadBytes((int)reader.ReadUInt32()));
            entries.Add((name, offset, data.Skip((int)offset).Take((int)length).ToArray()));
        }
        Assert.Equal(tableEnd, (uint)reader.BaseStream.Position + 16);
        return entries.ToArray();
    }
}
