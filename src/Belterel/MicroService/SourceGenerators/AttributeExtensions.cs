/*
 * Lists a class's attributes as syntax nodes from its declaration or as bound data from its
 * symbol.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.Collections.Generic;
using System.Linq;

namespace Belterel.MicroService.SourceGenerators
{
    internal static class AttributeExtensions
    {
        internal static IEnumerable<AttributeSyntax> GetAttributes(this ClassDeclarationSyntax node)
        {
            return node.AttributeLists.SelectMany(t => t.Attributes);
        }
        internal static IEnumerable<AttributeData> GetAttributes(this INamedTypeSymbol symbol)
        {
            // Binds to Roslyn's instance method, not this extension, so it does not recurse.
            return symbol.GetAttributes();
        }

    }
}
