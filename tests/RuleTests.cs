/*
 * Tests that run three build steps end to end: each writes input into a shared temp folder, calls
 * the step's Setup, runs the current backend and then checks the output file. They cover putting a
 * comment into a gzip header, turning a symbol file into a JSON map, and packing files into a data
 * archive.
 */
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using Bee.Core;
using WebGLPlayerBuildProgram;
using Xunit;

// The rules the jobs rest on, through each step's Setup and the backend that runs it.
public class RuleTests
{
    /// <summary>
    /// All tests share this folder, so files with the same name overwrite each other.
    /// </summary>
    static readonly string Folder = Build.TempFolder();

    static string WriteFile(string name, byte[] contents)
    {
        var path = Path.Combine(Folder, name);
        File.WriteAllBytes(path, contents);
        return path;
    }

    static byte[] Mark(params byte[][] parts)
    {
        var output = Path.Combine(Folder, "marked.gz");
        // The parts are joined into one input file, so a test can build a gzip stream piece by
        // piece.
        GzipMarker.Setup(WriteFile("input.gz", parts.SelectMany(part => part).ToArray()), output);
        Backend.Current.Run();
        return File.ReadAllBytes(output);
    }

    static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

    /// <summary>
    /// This is a ten-byte gzip header with magic 1f 8b, method 8 and the given flags byte, where
    /// 0x04 is an extra field, 0x08 a name and 0x10 a comment.
    /// </summary>
    static byte[] Header(byte flags) => new byte[] { 0x1f, 0x8b, 8, flags, 0, 0, 0, 0, 0, 3 };

    static readonly byte[] Comment = Bytes("UnityWeb Compressed Content (gzip)\0");
    static readonly byte[] Payload = { 1, 2, 3 };

    [Fact]
    public void GzipMarkerPutsTheCommentAfterExtraFieldAndNameReplacingAnOldOne()
    {
        byte[] extra = { 2, 0, 7, 7 }, name = Bytes("name\0");
        // With no flags set, the marker sets 0x10 and adds the comment. With 0x1c set, it keeps
        // the flags and puts the new comment in place of "old".
        Assert.Equal(Header(0x10).Concat(Comment).Concat(Payload), Mark(Header(0), Payload));
        Assert.Equal(Header(0x1c).Concat(extra).Concat(name).Concat(Comment).Concat(Payload), Mark(Header(0x1c), extra, name, Bytes("old\0"), Payload));
    }

    [Fact]
    public void GzipMarkerRejectsAShortOrCutFile()
    {
        // Four bytes are shorter than the header, the extra field claims 9 bytes but has 1, and
        // the name and comment lack their zero terminator.
        Assert.Throws<InvalidDataException>(() => Mark(new byte[] { 0x1f, 0x8b, 8, 0 }));
        Assert.Throws<InvalidDataException>(() => Mark(Header(0x04), new byte[] { 9, 0, 1 }));
        Assert.Throws<InvalidDataException>(() => Mark(Header(0x08), Bytes("unterminated")));
        Assert.Throws<InvalidDataException>(() => Mark(Header(0x10), Bytes("unterminated")));
    }

    [Fact]
    public void MinificationMapIsOrderedByValueWithTheLastOfARepeatedKey()
    {
        var output = Path.Combine(Folder, "map.json");
        MinificationMapExtractor.Setup(WriteFile("map.symbols", Bytes("b:zeta\na:alpha\nc:mid\na:beta\n")), output);
        Backend.Current.Run();
        // Key a keeps its last value, beta, and the entries are sorted by value: beta, mid, zeta.
        Assert.Equal("{\n \"a\": \"beta\",\n \"c\": \"mid\",\n \"b\": \"zeta\"\n}", File.ReadAllText(output));

        MinificationMapExtractor.Setup(Path.Combine(Folder, "missing.symbols"), output);
        Backend.Current.Run();
        Assert.Equal("{\n}", File.ReadAllText(output));
    }

    [Fact]
    public void DataArchiveSkipsAMissingInputAndKeepsItsOffsets()
    {
        var output = Path.Combine(Folder, "test.data");
        var inputs = new Dictionary<string, string> { [WriteFile("one", Bytes("first"))] = "a/one", [Path.Combine(Folder, "missing")] = "b", [WriteFile("two", Bytes("second"))] = "two" };
        new DataAssembler().Setup(output, inputs);
        Backend.Current.Run();

        var archive = Build.ReadDataArchive(File.ReadAllBytes(output));
        // The missing input "b" leaves no gap, so "two" starts 5 bytes after "a/one", the length
        // of "first".
        Assert.Equal(new[] { ("a/one", 20u + 17 + 15, "first"), ("two", 20u + 17 + 15 + 5, "second") },
            archive.Select(entry => (entry.Name, entry.Offset, Encoding.UTF8.GetString(entry.Contents))));
    }
}
