/*
 * Builds the updater's rename table from a compiled assembly. Each type or member whose Obsolete
 * message contains the "(UnityUpgradable) ->" marker becomes an entry. The entry is keyed by the
 * member's documentation comment ID, and the text after the marker is its new name. The factory
 * reads one assembly with Mono.Cecil and resolves dependencies from the folders of the referenced
 * assemblies. A provider merges several tables into one lookup and asks another provider when an
 * ID is missing. The extension method runs both steps for a list of assembly paths.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Rocks;

namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// Id is computed once per entry, e.g. "P:UnityEngine.Component.active", and ToString prints
    /// "P:UnityEngine.Component.active -&gt; enabled".
    /// </summary>
    public record ConfigurationEntry(IMemberDefinition Member, string Replacement)
    {
        public string Id { get; } = DocCommentId.GetDocCommentId(Member);
        public override string ToString() => $"{Id} -> {Replacement}";
    }

    public record Configuration(IEnumerable<ConfigurationEntry> All);

    public class ObsoleteAttributeBasedConfigurationFactory
    {
        const string UpgradableMarker = "(UnityUpgradable) ->";

        public ObsoleteAttributeBasedConfigurationFactory(string assemblyPath, bool includeNonPublic, string[] referencedAssemblies)
        {
            var resolver = new DefaultAssemblyResolver();
            // Each distinct folder holding a referenced assembly becomes a search directory, so
            // Cecil can resolve types the module depends on.
            foreach (var folder in referencedAssemblies.Select(Path.GetDirectoryName).Distinct())
                resolver.AddSearchDirectory(folder);
            var module = ModuleDefinition.ReadModule(assemblyPath, new ReaderParameters { AssemblyResolver = resolver });
            // Covers every type, nested ones included, and each of its methods, properties, fields
            // and events. The first constructor argument of an ObsoleteAttribute is taken if it is
            // a string. Members without one, or without the marker, drop out; the rest keep the
            // trimmed text after it, so "Use enabled. (UnityUpgradable) -> enabled" yields
            // "enabled".
            Configuration = new Configuration((
                from type in module.GetTypes()
                from member in new IMemberDefinition[] { type }.Concat(type.Methods).Concat(type.Properties).Concat(type.Fields).Concat(type.Events)
                where includeNonPublic || IsVisible(member)
                let message = member.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == "System.ObsoleteAttribute")?.ConstructorArguments.FirstOrDefault().Value as string
                let index = message?.IndexOf(UpgradableMarker) ?? -1
                where index >= 0
                select new ConfigurationEntry(member, message.Substring(index + UpgradableMarker.Length).Trim())).ToList());
        }

        public Configuration Configuration { get; }

        /// <summary>
        /// A member is visible only if every enclosing type is visible too; a property needs either
        /// accessor public, and an event follows its add accessor.
        /// </summary>
        static bool IsVisible(IMemberDefinition member) => (member.DeclaringType == null || IsVisible(member.DeclaringType)) && member switch
        {
            TypeDefinition type => type.IsPublic || type.IsNestedPublic,
            MethodDefinition method => method.IsPublic,
            FieldDefinition field => field.IsPublic,
            PropertyDefinition property => property.GetMethod?.IsPublic == true || property.SetMethod?.IsPublic == true,
            _ => ((EventDefinition)member).AddMethod.IsPublic
        };
    }

    public class ConfigurationProvider(IEnumerable<Configuration> configurations, ConfigurationProvider fallback)
    {
        /// <summary>
        /// Entries from all configurations are grouped by Id; for a duplicate Id, the first
        /// configuration in the given order wins in Find.
        /// </summary>
        readonly ILookup<string, ConfigurationEntry> entries = configurations.SelectMany(c => c.All).ToLookup(e => e.Id);

        /// <summary>
        /// An unknown Id gives an empty group, so FirstOrDefault returns null and the fallback is
        /// asked; with no fallback the result is null.
        /// </summary>
        public ConfigurationEntry Find(string id) => entries[id].FirstOrDefault() ?? fallback?.Find(id);
    }

    public static class DefaultConfiguration
    {
        /// <summary>
        /// Has no entries and no fallback, so Find on it always returns null, which makes it usable
        /// as the end of a fallback chain.
        /// </summary>
        public static readonly ConfigurationProvider Provider = new ConfigurationProvider(new Configuration[0], null);
    }

    public static class ConfigurationProviderExtensions
    {
        /// <summary>
        /// Reads each assembly with public members only, at this call rather than on first lookup,
        /// and wraps all tables in one provider over the fallback.
        /// </summary>
        public static ConfigurationProvider ComputeConfigurationProvider(this IEnumerable<string> assemblyPaths, ConfigurationProvider fallback, string[] referencedAssemblies) =>
            new ConfigurationProvider(assemblyPaths.Select(path => new ObsoleteAttributeBasedConfigurationFactory(path, false, referencedAssemblies).Configuration).ToList(), fallback);
    }
}
