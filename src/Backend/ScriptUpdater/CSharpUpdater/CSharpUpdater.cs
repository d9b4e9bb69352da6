/*
 * Rewrites C# sources to new API names. All sources are parsed with the given defines and compiled
 * together against the references, so each identifier can be bound to its symbol. A bound name is
 * renamed when its symbol's documentation ID has an entry in the provider: its identifier text
 * becomes the entry's replacement. Only files with at least one change are returned, under their
 * original file names.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace CSharpUpdater
{
    public class CSharpUpdater(ConfigurationProvider provider, IAPIUpdaterListener logger = null) : IScriptUpdater
    {
        public IEnumerable<SourceFile> Update(SourceFile[] sources, UpdaterParameters parameters)
        {
            // Code in #if branches whose symbol is not defined is parsed as disabled text, so
            // names there are neither seen nor changed.
            var parseOptions = new CSharpParseOptions(LanguageVersion.Latest, preprocessorSymbols: parameters.Defines);
            var trees = sources.Select(source => CSharpSyntaxTree.ParseText(source.Text, parseOptions, source.FileName)).ToList();
            // Aliases from the response file stay on each reference, and unsafe code is allowed
            // only when the "unsafe" option is "+".
            var compilation = CSharpCompilation.Create(
                Path.GetFileNameWithoutExtension(parameters.OutputAssemblyPath),
                trees,
                parameters.References.Select(r => MetadataReference.CreateFromFile(r.AssemblyPath).WithAliases(r.Aliases ?? new List<string>())),
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, allowUnsafe: parameters.Options.GetValueOrDefault("unsafe") == "+"));

            var updated = new List<SourceFile>();
            foreach (var tree in trees)
            {
                var model = compilation.GetSemanticModel(tree);
                var changes = new List<TextChange>();
                // The keyword var is skipped even though it binds to a type.
                foreach (var name in tree.GetRoot().DescendantNodes().OfType<SimpleNameSyntax>().Where(n => !n.IsVar))
                {
                    // OriginalDefinition maps a use on a constructed generic, such as
                    // Obsoletes<int>.Run, back to the declaration whose ID the configuration
                    // holds.
                    var symbol = model.GetSymbolInfo(name).Symbol?.OriginalDefinition;
                    var entry = symbol == null ? null : provider.Find(symbol.GetDocumentationCommentId());
                    // Names bound into an assembly referenced with aliases are left alone; symbols
                    // from the sources themselves have no metadata reference, so the null result
                    // does not skip them.
                    if (entry == null || compilation.GetMetadataReference(symbol.ContainingAssembly)?.Properties.Aliases.IsEmpty == false)
                        continue;
                    // Only the identifier span is replaced, so target.Send("OnHit") becomes
                    // target.SendMessage("OnHit") with arguments untouched.
                    changes.Add(new TextChange(name.Identifier.Span, entry.Replacement));
                    // Line positions are zero-based, hence the added one.
                    logger?.Log(LogLevel.Debug, $"{tree.FilePath}({name.GetLocation().GetLineSpan().StartLinePosition.Line + 1}): {name.Identifier.Text} -> {entry.Replacement}");
                }
                if (changes.Count > 0)
                    updated.Add(new SourceFile(tree.FilePath, tree.GetText().WithChanges(changes).ToString()));
            }
            return updated;
        }
    }
}
