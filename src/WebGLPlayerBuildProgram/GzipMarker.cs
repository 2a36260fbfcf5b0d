/*
 * Copies a gzip file and replaces its comment with a fixed marker, following the gzip header
 * layout: a fixed 10-byte header, then the optional extra field and file name, then the comment.
 * Run walks past the optional fields to find where the comment belongs, drops any existing
 * comment, and writes the marker there. Setup registers this as a build action from one input file
 * to one output file.
 */
using System.IO;
using Bee.Core;
using NiceIO;
using System.Text;

namespace WebGLPlayerBuildProgram
{
    class GzipMarker
    {
        private static void Run(CSharpActionContext context)
        {
            NPath inputFile = context.Inputs[0];
            string exceptionReason = $"Cannot add gzip comment to {inputFile}. Unexpected gzip file format.";

            byte[] data = inputFile.ReadAllBytes();
            int commentStart = 10;
            int commentLength = 0;

            if (commentStart > data.Length)
                throw new InvalidDataException();

            // Skip over Extra fields after the header
            byte flag = data[3];
            if ((flag & 0x04) != 0)
            {
                if (commentStart + 2 > data.Length)
                    throw new InvalidDataException(exceptionReason);

                // The extra field starts with a little-endian 2-byte length, so the bytes 5 and 0
                // move commentStart from 10 to 17.
                commentStart += 2 + data[commentStart] + (data[commentStart + 1] << 8);

                if (commentStart > data.Length)
                    throw new InvalidDataException(exceptionReason);
            }

            // Skip over File name
            if ((flag & 0x08) != 0)
            {
                while (commentStart < data.Length && data[commentStart] != 0)
                    ++commentStart;

                if (commentStart + 1 > data.Length)
                    throw new InvalidDataException(exceptionReason);

                // Steps past the name's zero terminator, so a one-character name moves
                // commentStart from 10 to 12.
                ++commentStart;
            }
            // At previous comment, to be overwritten
            if ((flag & 0x10) != 0)
            {
                while (commentStart + commentLength < data.Length && data[commentStart + commentLength] != 0)
                    ++commentLength;

                if (commentStart + commentLength + 1 > data.Length)
                    throw new InvalidDataException(exceptionReason);

                // Counts the terminator as well, so the old comment is dropped whole; the new
                // marker carries its own zero byte.
                ++commentLength;
            }

            using (var output = new BinaryWriter(File.Open(context.Targets[0].ToString(), FileMode.Create)))
            {
                // The comment flag is set in the array before the header bytes are copied, so the
                // output declares the inserted comment.
                data[3] |= 0x10;
                output.Write(data, 0, commentStart);
                output.Write(Encoding.UTF8.GetBytes("UnityWeb Compressed Content (gzip)\0"));
                output.Write(data, commentStart + commentLength, data.Length - commentStart - commentLength);
            }
        }

        public static NPath Setup(
            NPath inputPath,
            NPath outputPath
        )
        {
            Backend.Current.AddCSharpAction("GzipMarker", new[] { outputPath }, new[] { inputPath }, Run);
            return outputPath;
        }
    }
}
