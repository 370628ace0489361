using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BridaVan.Operations.Run.Engine.CustomTools.Migration;

/// <summary>
/// A custom tool written against an earlier SDK, rewritten for this one.
///
/// <b>The renames replace identifier nodes of the syntax tree, not names in the text:</b>
/// string literals, comments and members that happen to share an earlier name are left as the
/// tool wrote them.
/// </summary>
public static class CustomToolMigration
{
    /// <summary>What an earlier name is called now, exact renames only.</summary>
    public static IReadOnlyDictionary<string, string> Names { get; } =
        RemovedDeviceLayer.Replacements.Concat(DriverConstructor.Replacements).Concat(RenamedApi.Renames)
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);

    /// <returns>The source with every earlier name replaced, and the earlier names that were found.</returns>
    public static (string Text, IReadOnlyList<string> Used) Migrate(string source)
    {
        // Parsing never fails on broken source; Roslyn still builds a tree, so a tool that does
        // not compile can still be migrated.
        var root = CSharpSyntaxTree.ParseText(source).GetRoot();

        var names = root.DescendantNodes().OfType<IdentifierNameSyntax>().Where(IsTypeName).ToList();
        // With nothing to rename the source is returned unchanged, trivia and all, instead of
        // being re-serialized.
        if (names.Count == 0) return (source, []);

        // Identifier trivia is kept, so surrounding whitespace and comments survive the rename.
        var migrated = root.ReplaceNodes(names, (original, _) =>
            original.WithIdentifier(SyntaxFactory.Identifier(
                original.Identifier.LeadingTrivia,
                Names[original.Identifier.ValueText],
                original.Identifier.TrailingTrivia)));

        // Each earlier name once, as the source spelled it.
        var used = names.Select(name => name.Identifier.ValueText).Distinct(StringComparer.Ordinal).ToList();
        // ToFullString includes all trivia, so only the renamed identifiers differ from the input.
        return (migrated.ToFullString(), used);
    }

    /// <summary>
    /// Whether an identifier is an earlier name used other than as the member of another
    /// expression, so a member that happens to share one is left.
    /// </summary>
    private static bool IsTypeName(IdentifierNameSyntax name) =>
        Names.ContainsKey(name.Identifier.ValueText) &&
        // The name after the dot of a member access is a member, not a type
        (name.Parent is not MemberAccessExpressionSyntax access || access.Name != name);

}
