/*
 * Checks a rename table against code: an entry is invalid when no type or member with its
 * replacement name exists where the rename points. All the work happens in the constructor, so
 * InvalidEntries and IsValid only report the stored result.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace APIUpdater.Framework.Configuration.Validator
{
    public class ConfigurationValidator
    {
        public ConfigurationValidator(Configuration configuration, List<AssemblyDefinition> assemblies, string[] assemblyPaths)
        {
            // Modules of assemblies already loaded are searched together with modules read from
            // the extra paths.
            var modules = assemblies.SelectMany(a => a.Modules).Concat(assemblyPaths.Select(path => ModuleDefinition.ReadModule(path))).ToList();
            InvalidEntries = configuration.All.Where(entry => !ReplacementExists(entry, modules)).ToList();
        }

        public IEnumerable<ConfigurationEntry> InvalidEntries { get; }

        public bool IsValid() => !InvalidEntries.Any();

        static bool ReplacementExists(ConfigurationEntry entry, List<ModuleDefinition> modules)
        {
            // A renamed type needs a match with the same namespace and the same enclosing type,
            // searched first in its own module.
            if (entry.Member is TypeDefinition type)
                return modules.Prepend(type.Module).SelectMany(m => m.GetTypes()).Any(t => t.Name == entry.Replacement && t.Namespace == type.Namespace && t.DeclaringType?.FullName == type.DeclaringType?.FullName);
            var declaringType = entry.Member.DeclaringType;
            // Any member kind with the name counts, but only inside the declaring type, so a
            // method renamed to an existing property name still passes.
            return declaringType.Methods.Concat<IMemberDefinition>(declaringType.Properties).Concat(declaringType.Fields).Concat(declaringType.Events).Any(m => m.Name == entry.Replacement);
        }
    }
}
