// Stand-in for the NiceIO path library: a path kept with '/' separators, on System.IO.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NiceIO
{
    public enum SlashMode { Forward, Native }

    public class NPath
    {
        readonly string m_Path;

        public NPath(string path)
        {
            m_Path = path.Replace('\\', '/');
            if (m_Path.Length > 1 && m_Path.EndsWith("/"))
                m_Path = m_Path.TrimEnd('/');
        }

        public static implicit operator NPath(string path) => new NPath(path);

        public override string ToString() => m_Path;

        /// <summary>
        /// Joins the two strings as they are, with no check or resolving of the second, whereas
        /// NiceIO throws for a second path that is not relative.
        /// </summary>
        public NPath Combine(string path) => new NPath($"{m_Path}/{path}");
        public NPath Parent => new NPath(m_Path.Contains('/') ? m_Path.Substring(0, m_Path.LastIndexOf('/')) : ".");
        public string FileName => m_Path.Substring(m_Path.LastIndexOf('/') + 1);
        public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(FileName);
        public string Extension => Path.GetExtension(FileName).TrimStart('.');
        public bool IsRelative => !Path.IsPathRooted(m_Path);

        public bool Exists() => File.Exists(m_Path) || Directory.Exists(m_Path);
        public bool FileExists() => File.Exists(m_Path);
        public string ReadAllText() => File.ReadAllText(m_Path);
        public string[] ReadAllLines() => File.ReadAllLines(m_Path);
        public byte[] ReadAllBytes() => File.ReadAllBytes(m_Path);

        public void WriteAllText(string text)
        {
            Directory.CreateDirectory(Parent.ToString());
            File.WriteAllText(m_Path, text);
        }

        public NPath MakeAbsolute() => new NPath(Path.GetFullPath(m_Path));
        public NPath RelativeTo(NPath basePath) => new NPath(Path.GetRelativePath(basePath.MakeAbsolute().m_Path, MakeAbsolute().m_Path));
        public bool IsChildOf(NPath parent) => MakeAbsolute().m_Path.StartsWith(parent.MakeAbsolute().m_Path + "/");

        public IEnumerable<NPath> FilesIfExists(string pattern) =>
            Directory.Exists(m_Path) ? Directory.GetFiles(m_Path, pattern).Order().ToNPaths() : Array.Empty<NPath>();

        public IEnumerable<NPath> Files(bool recurse) =>
            Directory.GetFiles(m_Path, "*", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).Order().ToNPaths();

        public string InQuotes(SlashMode slashMode) =>
            (slashMode == SlashMode.Native ? m_Path.Replace('/', Path.DirectorySeparatorChar) : m_Path).InQuotes();
    }

    public static class NPathExtensions
    {
        public static NPath ToNPath(this string path) => new NPath(path);
        public static IEnumerable<NPath> ToNPaths(this IEnumerable<string> paths) => paths.Select(p => new NPath(p));
        public static string InQuotes(this string text) => $"\"{text}\"";

        public static void Add<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
                collection.Add(item);
        }
    }
}
