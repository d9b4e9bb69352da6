/*
 * End-to-end tests run the program's Main on the example project and the stub engine assembly,
 * capturing console output and the exit code. They check the written files, the log text, the
 * dumped and verified configuration, and the response file parser. Each test first moves to the
 * directory holding "example" and "stubs" so relative paths resolve. Obsoletes<T> supplies upgrade
 * marks whose replacements do not exist.
 */
using System;
using System.IO;
using System.Linq;
using APIUpdater.Framework.Core;
using Xunit;

namespace ScriptUpdater.Tests
{
    /// <summary>
    /// Nothing named Missing exists beside Run, and no type Gone is nested here, so both marks are
    /// invalid.
    /// </summary>
    public class Obsoletes<T>
    {
        [Obsolete("(UnityUpgradable) -> Missing")]
        public void Run(T value) { }

        [Obsolete("(UnityUpgradable) -> Gone")]
        internal class Nested { }
    }

    public class ProgramTests
    {
        const string Engine = "stubs/Data/Managed/UnityEngine.dll";
        /// <summary>
        /// The test assembly itself serves as an assembly with invalid marks and as a file passed
        /// where an output folder goes.
        /// </summary>
        static readonly string TestAssembly = typeof(ProgramTests).Assembly.Location;

        /// <summary>
        /// xUnit creates a new instance per test, so this runs before each one, five levels up from
        /// the build output.
        /// </summary>
        public ProgramTests() => Directory.SetCurrentDirectory(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

        static (int, string) Run(params string[] args)
        {
            var output = new StringWriter();
            // Each call gets a fresh writer, so the returned text holds only that call's output.
            Console.SetOut(output);
            return (Program.Main(args), output.ToString());
        }

        static (int, string) Update(string output, string filter, string responseFile = "example/Assembly-CSharp.rsp") =>
            Run("cs", "stubs/Data", output, filter, "example/PathMappings.txt", responseFile);

        [Fact]
        public void UpdateWritesChangedScriptsToTheirMappedOrOwnPath()
        {
            var output = Directory.CreateTempSubdirectory().FullName;
            // Debug level puts every rename in the log; clearing the variable afterwards restores
            // the Warning default for other tests.
            Environment.SetEnvironmentVariable("APIUPDATER_LOG_LEVEL", "debug");
            var (result, log) = Update(output, "UnityEngine");
            Environment.SetEnvironmentVariable("APIUPDATER_LOG_LEVEL", null);

            Assert.Equal(0, result);
            // Player and Enemy change while Score does not, hence two of three files.
            Assert.Contains("(2/3 files)", log);
            // Splitting yields one more piece than there are markers, so eleven pieces means ten
            // debug lines.
            Assert.Equal(11, log.Split("Debug:").Length);
            // Only the Send with "OnEditorStart" is expected to change, so the example's defines
            // select that branch and the UNITY_SERVER branch stays as written.
            var player = File.ReadAllText("example/Assets/Player.cs").Replace("RigidBody", "Rigidbody").Replace(".active", ".enabled").Replace("Send(\"OnE", "SendMessage(\"OnE");
            Assert.Equal(player, File.ReadAllText(Path.Combine(output, "Assets/Scripts/Player.cs")));
            Assert.Equal(File.ReadAllText("example/Assets/Enemy.cs").Replace("Send(", "SendMessage("), File.ReadAllText(Path.Combine(output, "example/Assets/Enemy.cs")));
            // Unchanged files are not written at all.
            Assert.False(File.Exists(Path.Combine(output, "example/Assets/Score.cs")));
        }

        [Fact]
        public void UpdateSkipsUnmatchedOrAliasedAssembliesAndReportsErrors()
        {
            var aliased = Path.Combine(Directory.CreateTempSubdirectory().FullName, "A.rsp");
            // Rewriting -r:"stubs/Data/Managed..." as -r:global="..." gives the engine references
            // the alias global, so the updater applies no rename.
            File.WriteAllText(aliased, File.ReadAllText("example/Assembly-CSharp.rsp").Replace("-r:\"stubs/Data/Managed", "-r:global=\"stubs/Data/Managed"));
            var (_, log) = Update("out", "UnityEngine", aliased);
            Assert.Contains("with aliases will not be applied", log);
            Assert.Contains("(0/3 files)", log);
            // A filter naming no known assembly updates nothing.
            Assert.Contains("(0/3 files)", Update("out", "NoSuchAssembly").Item2);
            // A file path as the output argument makes Main return 131.
            Assert.Equal(131, Update(TestAssembly, "UnityEngine").Item1);
            // Only two arguments make Main return 129.
            Assert.Equal(129, Run("cs", "stubs/Data").Item1);
        }

        [Fact]
        public void DumpConfigListsEachUpgradableMark()
        {
            // Reset is missing because its Obsolete message has no marker.
            Assert.Equal((0, "M:UnityEngine.Component.Send(System.String) -> SendMessage\nP:UnityEngine.Component.active -> enabled\nT:UnityEngine.RigidBody -> Rigidbody\n"), Run("--dump-config", Engine));
        }

        [Fact]
        public void VerifyConfigReportsMarksWhoseReplacementDoesNotExist()
        {
            Assert.Equal((0, "configuration is OK!\n"), Run("--verify-config", Engine));
            // The internal Nested type is reported as well, and the run returns -2.
            Assert.Equal((-2, "2 invalid configuration found:\nM:ScriptUpdater.Tests.Obsoletes`1.Run(`0) -> Missing\nT:ScriptUpdater.Tests.Obsoletes`1.Nested -> Gone\n"), Run("--verify-config", TestAssembly));
            Assert.Equal(129, Run("--verify-config").Item1);
        }

        [Fact]
        public void ParsesResponseFileOptionsReferencesAndSourceFiles()
        {
            // -target is ignored, the blank line skipped, 'A.dll' unquoted, and "A B.cs" keeps its
            // space once its quotes are removed.
            var responseFile = CompilerResponseFileParser.Parse(new StringReader("-target:library\n\n-out:'A.dll'\n-d:A;B\n-define:C,D\n-unsafe+\n-r:\"X.dll\"\n-reference:E,F=Y.dll\n\"A B.cs\"\nC.cs"));
            Assert.Equal(("A.dll", true), (responseFile.OutputAssemblyPath, responseFile.Unsafe));
            Assert.Equal(new[] { "A", "B", "C", "D" }, responseFile.Defines);
            Assert.Equal(new[] { "X.dll", "Y.dll" }, responseFile.References.Select(r => r.AssemblyPath));
            Assert.Equal(new[] { null, "E,F" }, responseFile.References.Select(r => r.Aliases == null ? null : string.Join(",", r.Aliases)));
            Assert.Equal(new[] { "A B.cs", "C.cs" }, responseFile.SourceFiles);
        }
    }
}
