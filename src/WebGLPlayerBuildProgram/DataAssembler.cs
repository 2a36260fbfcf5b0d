/*
 * Packs a set of files into one data file: a header lists each file's offset, size and internal
 * path, and the contents of all files follow in the same order. Setup registers the packing as a
 * build action whose inputs are the on-disk paths, and Run writes the output when the action
 * executes.
 */
using System.Collections.Generic;
using NiceIO;
using System.Linq;
using System.Text;
using System.IO;
using Bee.Core;

namespace WebGLPlayerBuildProgram
{
    class DataAssembler
    {
        /// <summary>
        /// The internal path is stored as UTF-8 bytes, with backslashes turned into forward
        /// slashes.
        /// </summary>
        struct DataFile
        {
            public string path;
            public long length;
            public byte[] internalPath;
            public DataFile(string path, string internalPath)
            {
                this.path = path;
                this.length = new FileInfo(path).Length;
                this.internalPath = Encoding.UTF8.GetBytes(internalPath.Replace('\\', '/'));
            }
        }

        static void Run(CSharpActionContext context, Dictionary<string, string> inputFiles)
        {
            // context.Inputs contains all input data files, context.Targets[0] is the output .data
            List<DataFile> dataFiles = new List<DataFile>();
            foreach (var file in inputFiles)
            {
                // Keys are on-disk paths and values are internal paths; a key whose file does not
                // exist is left out of both the table and the contents.
                if (file.Key.ToNPath().Exists())
                    dataFiles.Add(new DataFile(file.Key, file.Value));
            }

            var magicData = Encoding.UTF8.GetBytes("UnityWebData1.0\0");
            // The header size is 16 magic bytes plus a 4-byte size field, plus three 4-byte fields
            // and the path bytes per file. For one file with a 3-byte path this gives 20 + 15 =
            // 35, which is where that file's content begins.
            long offset = magicData.Length + 4;
            foreach (var dataFile in dataFiles)
                offset += 4 + 4 + 4 + dataFile.internalPath.Length;

            using (var dataOutput = new BinaryWriter(File.Open(context.Targets[0].ToString(), FileMode.Create)))
            {
                dataOutput.Write(magicData);
                dataOutput.Write((uint)offset);
                foreach (var dataFile in dataFiles)
                {
                    dataOutput.Write((uint)offset);
                    dataOutput.Write((uint)dataFile.length);
                    dataOutput.Write((uint)dataFile.internalPath.Length);
                    dataOutput.Write(dataFile.internalPath);
                    // Each entry's offset is the previous one plus the previous length, which
                    // matches the contents being written back to back in list order.
                    offset += dataFile.length;
                }
                foreach (var dataFile in dataFiles)
                    dataOutput.Write(File.ReadAllBytes(dataFile.path));
            }
        }

        public NPath Setup(
            NPath output,
            Dictionary<string, string> inputFiles
        )
        {
            // The dictionary keys become the action's inputs so it reruns when they change, and
            // the whole dictionary is passed on to Run.
            Backend.Current.AddCSharpAction("Assemble WebGL Data", new[] { output }, inputFiles.Keys.ToNPaths().ToArray(), Run, inputFiles);
            return output;
        }
    }
}
