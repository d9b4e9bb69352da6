/*
 * Rewrites C# source files listed in a compiler response file and saves the results to an output
 * folder, with two extra modes that print or check the updater configuration read from one
 * assembly. In normal mode, Main reads six positional arguments and parses the response file. It
 * builds a configuration provider from the referenced assemblies whose paths match a regex, then
 * runs the C# updater on every source file. Only the files the updater returns are written, and
 * their target paths come from a mapping file. Main's return value is used as the exit code,
 * usually one of the ReturnValues constants.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Configuration.Validator;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using CSharpUpdater;
using Mono.Cecil;

namespace ScriptUpdater
{
    class Program
    {
        /// <summary>
        /// Exit codes returned by Main. The verify-config mode can also return a negative count,
        /// which is not one of these constants.
        /// </summary>
        public struct ReturnValues
        {
            public const byte Success = 0;
            public const byte AccessDenied = 2;
            public const byte InvalidCommandLineArguments = 129;
            public const byte InternalError = 130;
            public const byte ErrorSavingScript = 131;
        }

        /// <summary>
        /// Positions of the normal-mode arguments. Only a count below six is rejected, so any
        /// arguments after the sixth are ignored.
        /// </summary>
        const byte LanguageToUpdateArgumentIndex = 0;
        const byte UnityDataPathArgumentIndex = 1;
        const byte OutputPathArgumentIndex = 2;
        const byte ConfigurationSourcesFilterArgumentIndex = 3;
        const byte PathMappingsFilePathArgumentIndex = 4;
        const byte ResponseFileArgumentIndex = 5;
        const byte ExpectedArgumentCount = 6;

        internal static int Main(string[] args)
        {
            // Dump mode needs exactly two arguments. With any other count it falls through, and
            // then usually fails the count check below.
            if (args.Length == 2 && args[0] == "--dump-config")
            {
                DumpConfiguration(args[1]);
                return ReturnValues.Success;
            }

            // FirstOrDefault gives null for an empty array, so no arguments reaches the count
            // check instead of throwing.
            if (args.FirstOrDefault() == "--verify-config")
                return ValidateConfigurationFromAttributes(args);

            if (args.Length < ExpectedArgumentCount)
            {
                Console.Error.WriteLine("Too few arguments provided to ScriptUpdater. Expected 5 (source extension, unity editor path, output path, configuration sources regex filter, file path mapping path and response file path ) got {0} ({1})",
                    args.Length,
                    string.Join(",", args));
                return ReturnValues.InvalidCommandLineArguments;
            }

            // The response file, regex, provider and updater are all built before the try block.
            // Any failure here, such as a missing response file, a bad regex or a language other
            // than "cs", leaves Main as an exception instead of returning InternalError.
            var responseFile = CompilerResponseFileParser.Parse(new StreamReader(args[ResponseFileArgumentIndex].Unquote()));

            IAPIUpdaterListener logger = Utils.ConsoleListenerWithLogLevelFromEnvironmentVarFor("Script Updater");
            var configurationSourceFilter = new Regex(args[ConfigurationSourcesFilterArgumentIndex].Unquote(), RegexOptions.Compiled);
            ConfigurationProvider configurationProvider = ConfigurationProviderFor(responseFile, configurationSourceFilter, logger);
            IScriptUpdater updater = ScriptUpdaterFor(args[LanguageToUpdateArgumentIndex], configurationProvider, logger);

            var outputPath = args[OutputPathArgumentIndex].Unquote();
            // Exceptions thrown while updating, and any raised while reading the mapping file, are
            // reported and mapped to InternalError. Errors while writing a file are handled inside
            // SaveUpdatedSources.
            try
            {
                return UpdateLanguage(updater, responseFile, args[UnityDataPathArgumentIndex].Unquote(), args[PathMappingsFilePathArgumentIndex].Unquote(), outputPath);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("{0}{1}", Environment.NewLine, ex);
                return ReturnValues.InternalError;
            }
        }

        static void DumpConfiguration(string assemblyPath)
        {
            var factory = new ObsoleteAttributeBasedConfigurationFactory(assemblyPath, true, new string[0]);
            // The current colour is saved so the console goes back to it after the yellow listing.
            var previous = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Yellow;
            foreach(var config in factory.Configuration.All)
            {
                Console.WriteLine(config);
            }
            Console.ForegroundColor = previous;
        }

        static int ValidateConfigurationFromAttributes(string[] args)
        {
            // Only the first argument after the flag is used, and any others are ignored.
            var assemblyArguments = args.Skip(1);
            if (!assemblyArguments.Any())
            {
                Console.Error.WriteLine("Invalid arguments. Usage: ScriptUpdater --verify-config {path of assembly to check}");
                return ReturnValues.InvalidCommandLineArguments;
            }

            var pathToAssemblyToCheck = assemblyArguments.ElementAt(0);
            var factory = new ObsoleteAttributeBasedConfigurationFactory(pathToAssemblyToCheck, true, new string[0]);
            // The validator gets the configuration read from the assembly, an empty list of
            // assembly definitions, and the path of that same assembly.
            var validator = new ConfigurationValidator(factory.Configuration, new List<AssemblyDefinition>(), new[] { pathToAssemblyToCheck });
            if (validator.IsValid())
            {
                Console.WriteLine("configuration is OK!");
                return ReturnValues.Success;
            }
            Console.WriteLine("{0} invalid configuration found:", validator.InvalidEntries.Count());
            var previous = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Yellow;
            foreach(var invalid in validator.InvalidEntries)
                Console.WriteLine(invalid);
            Console.ForegroundColor = previous;
            // The exit code is the negated number of invalid entries, so three invalid entries
            // give -3. This cannot be mistaken for Success, which is 0.
            return -validator.InvalidEntries.Count();
        }

        static IScriptUpdater ScriptUpdaterFor(string targetLanguage, ConfigurationProvider configProvider, IAPIUpdaterListener logger)
        {
            if ("cs" == targetLanguage)
                return new CSharpUpdater.CSharpUpdater(configProvider, logger: logger);
            throw new Exception("Unsupported language specified to script updater: " + targetLanguage);
        }

        static ConfigurationProvider ConfigurationProviderFor(CompilerResponseFile responseFile, Regex configSourceFilter, IAPIUpdaterListener logger)
        {
            var assemblies = responseFile.References.Select(r => r.AssemblyPath).ToArray();
            // This is a lazy query, so the regex runs again each time it is enumerated, here and
            // in the alias check and the debug log.
            var assembliesWithPotentialUpdaterConfigurations = assemblies.Where(assemblyPath => configSourceFilter.IsMatch(assemblyPath));

            // Picks the references that both match the filter and carry at least one alias. The ?.
            // makes a null alias list count as having no aliases.
            var updaterConfigurationWithAliases = responseFile.References.Where(@ref => @ref.Aliases?.Count > 0 && assembliesWithPotentialUpdaterConfigurations.Any(a => @ref.AssemblyPath == a));

            if (updaterConfigurationWithAliases.Any())
            {
                // The seed is a newline, so the list starts on its own line. A reference with
                // aliases "a,b" to path P adds a line made of a tab, then "a,b : P".
                var aliases = updaterConfigurationWithAliases.Aggregate(Environment.NewLine, (acc, curr) => acc + "\t" + string.Join(",", curr.Aliases) + " : " + curr.AssemblyPath + Environment.NewLine) ?? "";
                logger.Log(LogLevel.Warning, $"ApiUpdater configurations defined in the following assembly(ies) with aliases will not be applied:{aliases}");
            }

            LogSourcesOfUpdates(logger, assemblies, assembliesWithPotentialUpdaterConfigurations, configSourceFilter.ToString());
            // All matching paths go to ComputeConfigurationProvider, aliased ones included, along
            // with the default provider and the full list of assemblies.
            return assembliesWithPotentialUpdaterConfigurations
                .ComputeConfigurationProvider(DefaultConfiguration.Provider, assemblies);
        }

        static void LogSourcesOfUpdates(IAPIUpdaterListener logger, IEnumerable<string> allAssemblies, IEnumerable<string> assembliesWithPotentialUpdaterConfigurations, string filter) {
            // Returns early so the list is not built when debug output would be dropped.
            if (!logger.WillLog(LogLevel.Debug)) return;
            // Except works as a set difference, so repeated paths appear once in the log.
            var assembliesWithNoUpdaterConfiguration = allAssemblies.Except(assembliesWithPotentialUpdaterConfigurations);
            logger.Log(LogLevel.Debug, $"The following assemblies were not considered when looking for ApiUpdater configurations (does not match filter `{filter}`):{Environment.NewLine}\t" + string.Join(Environment.NewLine + "\t", assembliesWithNoUpdaterConfiguration));
        }

        static int UpdateLanguage(IScriptUpdater updater, CompilerResponseFile responseFile, string unityDataPath, string pathMappingFilePath, string outputPath = "")
        {
            // This timer covers resolving the default assemblies and running the update. Saving is
            // timed separately.
            var totalTimer = new Stopwatch();
            totalTimer.Start();
            // Lazy iterator, so the checks for default assemblies run only when allAssemblies is
            // enumerated.
            IEnumerable<string> defaultUniqueReferences = DefaultUniqueAssemblies(unityDataPath, responseFile.References);

            var allAssemblies = responseFile.References.Concat(defaultUniqueReferences.Select(AssemblyReference.FromPath));

            var updateConfiguration = new Dictionary<string, string>();
            // The only update setting passed on is "unsafe", set to "+" when the response file
            // allows unsafe code.
            if(responseFile.Unsafe)
                updateConfiguration["unsafe"] = "+";

            var allFilesToUpdate = updater.Update(
                responseFile.SourceFiles.Select(SourceFile.For).ToArray(),
                new UpdaterParameters(responseFile.OutputAssemblyPath, responseFile.Defines, allAssemblies, updateConfiguration));

            totalTimer.Stop();
            // The total is the number of source files in the response file. The updater may return
            // fewer files, only those that changed.
            return SaveUpdatedSourcesAndReportTiming(allFilesToUpdate, outputPath, pathMappingFilePath, totalTimer.ElapsedMilliseconds, responseFile.SourceFiles.Count());
        }

        /// <summary>
        /// Adds each of the four core assemblies that the response file does not already reference,
        /// comparing file names only and ignoring case. For example, if "/x/System.DLL" is
        /// referenced, System.dll is skipped and the other three are yielded under unityDataPath's
        /// MonoBleedingEdge/lib/mono/4.5 folder.
        /// </summary>
        static IEnumerable<string> DefaultUniqueAssemblies(string unityDataPath, IEnumerable<AssemblyReference> referencedAssemblies)
        {
            var defaultAssembliesPath = new[] { "mscorlib.dll", "System.dll", "System.Core.dll", "System.Xml.dll" };
            foreach (var assemblyName in defaultAssembliesPath)
                if (referencedAssemblies.Any(@ref => Path.GetFileName(@ref.AssemblyPath).Equals(assemblyName, StringComparison.InvariantCultureIgnoreCase)))
                    continue; // Skip, this assembly is already specified in the .rsp
                else
                    yield return Path.Combine(unityDataPath, "MonoBleedingEdge/lib/mono/4.5/" + assemblyName);
        }

        static int SaveUpdatedSourcesAndReportTiming(IEnumerable<SourceFile> files, string outputPath, string pathMappingFilePath, long timeToUpdate, int totalFileCount)
        {
            // The save time is measured apart from the update time so both can be printed.
            var timerSave = new Stopwatch();
            timerSave.Start();
            var result = SaveUpdatedSources(files, outputPath, pathMappingFilePath);
            timerSave.Stop();
            LogTimings(timeToUpdate, timerSave.ElapsedMilliseconds, files, totalFileCount);
            return result;
        }

        static void LogTimings(long timeToUpdate, long timeToSave, IEnumerable<SourceFile> output, int totalFileCount)
        {
            var updatedFileCount = output.Count();
            // The plural follows the total count, so a total of 1 prints "file" and a total of 0
            // or 2 prints "files".
            var s = totalFileCount > 1 ? "s" : "";
            Console.WriteLine("{0}ms to update / {1} to save ({2}/{3} file{4}).",
                timeToUpdate, timeToSave, updatedFileCount, totalFileCount, s);
        }
        static int SaveUpdatedSources(IEnumerable<SourceFile> output, string outputPath, string pathMappingFilePath)
        {
            // When no file was updated, this returns before the mapping file is read, so that file
            // need not exist.
            if (!output.Any()) return ReturnValues.Success;

            // Each line has the form `"name" => "relative path"`. Both sides are trimmed and
            // unquoted, and the source file name becomes the key. A blank line, a line without
            // "=>", or a repeated name throws here, outside the per-file try.
            var fileToWriteMapping = File.ReadAllLines(pathMappingFilePath)
                .Select(line => line.Split(new[] { "=>" }, StringSplitOptions.RemoveEmptyEntries))
                .ToDictionary(a => a[0].Trim().Unquote(), a => a[1].Trim().Unquote());
            foreach (var file in output)
            {
                try
                {
                    // Mapped files go to outputPath joined with their mapped relative path.
                    // Unmapped files are handed to Write with just the output folder.
                    if (fileToWriteMapping.TryGetValue(file.FileName, out var sourceRelativePath))
                    {
                        file.WriteTo(Path.Combine(outputPath, sourceRelativePath));
                    }
                    else
                    {
                        file.Write(outputPath);
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    // The first failing file stops the loop. Files already written stay on disk,
                    // and the remaining files are not written.
                    Console.Error.WriteLine("Unable to save updated script: {0}", ex.Message);
                    return ReturnValues.AccessDenied;
                }
                catch (Exception ex)
                {
                    // Any other write failure is reported by message only and gives
                    // ErrorSavingScript.
                    Console.Error.WriteLine("Error saving updated script: {0}", ex.Message);
                    return ReturnValues.ErrorSavingScript;
                }
            }
            return ReturnValues.Success;
        }
    }
}
