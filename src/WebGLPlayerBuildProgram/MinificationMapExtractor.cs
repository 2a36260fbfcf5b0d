/*
 * Turns a colon-separated minification map into a JSON-style object sorted by value. Setup
 * registers this as a build action from the map file to the output file.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Bee.Core;
using NiceIO;

namespace WebGLPlayerBuildProgram
{
    class MinificationMapExtractor
    {
        private static Dictionary<string, string> ReadMinificationMap(NPath mapPath)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            // A missing map gives an empty dictionary, so the output is just an empty object; a
            // repeated key keeps its last value.
            if (mapPath.FileExists())
                foreach (var line in mapPath.ReadAllLines())
                {
                    string[] minMapping = line.Split(':');
                    result[minMapping[0]] = minMapping[1];
                }
            return result;
        }

        private static void Run(CSharpActionContext context)
        {
            var minMap = ReadMinificationMap(context.Inputs[0]).ToList();
            minMap.Sort((a, b) => string.Compare(a.Value, b.Value));

            using (var output = new StreamWriter(context.Targets[0].ToString()))
            {
                output.Write("{");
                bool firstKVP = true;
                foreach (var minMapping in minMap)
                {
                    // A comma goes before every entry except the first, so a line a:foo yields the
                    // entry "a": "foo" on its own line.
                    output.Write($"{(firstKVP ? "":",")}\n \"{minMapping.Key}\": \"{minMapping.Value}\"");
                    firstKVP = false;
                }
                output.Write("\n}");
            }
        }

        public static NPath Setup(
            NPath symbolsPath,
            NPath outputPath
        )
        {
            Backend.Current.AddCSharpAction("MinificationMapExtractor", new[] { outputPath }, new[] { symbolsPath }, Run);
            return outputPath;
        }
    }
}
