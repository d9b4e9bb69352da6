/*
 * Models the inputs and outputs of a script update. A compiler response file is parsed line by
 * line into references, defines, source files, output path and unsafe flag, which feed an updater
 * that returns changed sources. Each line not starting with '-' is a source file. Options are
 * split at the first colon into a name and an unquoted value, and unknown options are ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using APIUpdater.Framework.Util;

namespace APIUpdater.Framework.Core
{
    public class CompilerResponseFile
    {
        public List<AssemblyReference> References { get; } = new();
        public List<string> SourceFiles { get; } = new();
        public List<string> Defines { get; } = new();
        public string OutputAssemblyPath { get; set; }
        public bool Unsafe { get; set; }
    }

    public static class CompilerResponseFileParser
    {
        public static CompilerResponseFile Parse(TextReader reader)
        {
            var result = new CompilerResponseFile();
            for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
            {
                // Trimming first lets indented options match and turns whitespace-only lines into
                // blanks that are skipped.
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                if (line[0] != '-')
                {
                    result.SourceFiles.Add(line.Unquote());
                    continue;
                }
                var colon = line.IndexOf(':');
                // An option without a colon, such as -unsafe+, gets an empty value.
                var value = colon < 0 ? "" : line.Substring(colon + 1).Unquote();
                switch (colon < 0 ? line : line.Substring(0, colon))
                {
                    case "-r":
                    case "-reference":
                        // For "-reference:E,F=Y.dll" the part before '=' gives aliases E and F,
                        // and "Y.dll" is the path; without '=', the index is -1, so the whole
                        // value is the path and aliases stay null.
                        var equals = value.IndexOf('=');
                        result.References.Add(new AssemblyReference(value.Substring(equals + 1).Unquote(), equals < 0 ? null : value.Substring(0, equals).Split(',').ToList()));
                        break;
                    case "-d":
                    case "-define":
                        // Both ';' and ',' separate symbols and empty pieces are dropped, so "A;B"
                        // and "C,D" give four defines.
                        result.Defines.AddRange(value.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries));
                        break;
                    case "-out":
                        result.OutputAssemblyPath = value;
                        break;
                    // Only these two spellings set the flag; "-unsafe-" matches no case and leaves
                    // it false.
                    case "-unsafe":
                    case "-unsafe+":
                        result.Unsafe = true;
                        break;
                }
            }
            return result;
        }
    }

    public record AssemblyReference(string AssemblyPath, List<string> Aliases = null)
    {
        public static AssemblyReference FromPath(string path) => new(path);
    }

    public record SourceFile(string FileName, string Text)
    {
        public static SourceFile For(string path) => new(path, File.ReadAllText(path));

        public void WriteTo(string path)
        {
            // GetFullPath gives a bare file name a parent folder, since an empty directory name
            // cannot be created.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, Text);
        }

        /// <summary>
        /// FileName is combined under the output folder, so a relative name like
        /// "example/Assets/Enemy.cs" keeps its folders there.
        /// </summary>
        public void Write(string outputFolder) => WriteTo(Path.Combine(outputFolder, FileName));
    }

    public record UpdaterParameters(string OutputAssemblyPath, IEnumerable<string> Defines, IEnumerable<AssemblyReference> References, Dictionary<string, string> Options);

    public interface IScriptUpdater
    {
        IEnumerable<SourceFile> Update(SourceFile[] sources, UpdaterParameters parameters);
    }
}
