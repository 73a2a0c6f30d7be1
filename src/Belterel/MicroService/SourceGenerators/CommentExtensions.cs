/*
 * Reads XML documentation comments into an XElement under a synthetic root, either from a syntax
 * node's leading trivia or from a symbol's compiled documentation, then pulls summary, remarks,
 * returns and param text out of it. The readers accept a null element, so a missing or unparsable
 * comment flows through as null text or an empty sequence.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using System.Xml.Linq;
using System.Linq;
using System.Collections.Generic;
using System;
using System.ComponentModel;


namespace Belterel.MicroService.SourceGenerators
{
    internal static class CommentExtensions
    {
        /// <summary>
        /// 获取指定方法的 XML 摘要注释内容
        /// </summary>
        public static XElement? GetDocCommentXml(this SyntaxNode node)
        {
            // 1. 获取方法声明位置的 Trivia (包含注释)
            var trivias = node.GetLeadingTrivia();

            // 2. 查找注释节点
            foreach (var trivia in trivias)
            {
                // Ordinary comments are skipped; the first documentation-comment trivia with a
                // structure decides the result, even if its XML then fails to parse.
                if (trivia.IsKind(SyntaxKind.SingleLineDocumentationCommentTrivia) ||
                    trivia.IsKind(SyntaxKind.MultiLineDocumentationCommentTrivia))
                {
                    // 3. 获取语法结构 (获取完整的文档注释节点内容)
                    var structure = trivia.GetStructure();

                    if (structure != null)
                    {
                        // 去掉每行的注释前缀(/// 或 *)
                        string xmlCommentText = structure.ReplaceTrivia(
                            structure.DescendantTrivia(descendIntoTrivia: true).Where(t => t.IsKind(SyntaxKind.DocumentationCommentExteriorTrivia)),
                            (_, _) => default).ToFullString();

                        // 包裹根元素以避免解析器报错
                        try
                        {
                            // Malformed XML, such as an unclosed tag, is caught and reported as
                            // null rather than thrown.
                            return XElement.Parse($"<root>{xmlCommentText}</root>");
                        }
                        catch
                        {
                            return null;
                        }
                    }
                }
            }
            // Reached only when no leading trivia is a documentation comment with a structure.
            return null;
        }

        /// <summary>
        /// 获取指定方法的 XML 摘要注释内容
        /// </summary>
        public static XElement? GetDocCommentXml(this ISymbol methodSymbol)
        {
            string? xmlCommentText = methodSymbol.GetDocumentationCommentXml();

            if (string.IsNullOrWhiteSpace(xmlCommentText)) return null;

            try
            {
                // The readers search with Descendants, so tags nested under any intermediate
                // element inside the root are still found.
                return XElement.Parse($"<root>{xmlCommentText}</root>");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 提取 <summary> 节点的内容
        /// </summary>
        public static string? GetSummary(this XElement? xml)
        {
            // Only the first summary is used and Value joins all nested text, so inline tags such
            // as see lose their markup; no summary gives null.
            return xml?.Descendants("summary").FirstOrDefault()?.Value.Trim();
        }

        /// <summary>
        /// 提取 <remarks> 节点的内容
        /// </summary>
        public static string? GetRemarks(this XElement? xml)
        {
            return xml?.Descendants("remarks").FirstOrDefault()?.Value.Trim();
        }

        /// <summary>
        /// 提取 <returns> 节点的内容
        /// </summary>
        public static string? GetReturns(this XElement? xml)
        {
            return xml?.Descendants("returns").FirstOrDefault()?.Value.Trim();
        }

        /// <summary>
        /// 提取所有 <param> 节点的参数名和描述
        /// </summary>
        public static IEnumerable<(string ParamName, string Description)> GetParams(this XElement? xml)
        {
            if (xml == null) yield break;

            foreach (var param in xml.Descendants("param"))
            {
                // A param without a name attribute is still yielded, under an empty name.
                var name = param.Attribute("name")?.Value ?? "";
                var desc = param.Value.Trim();
                yield return (name, desc);
            }
        }

        /// <summary>
        /// 获取指定名称的参数注释
        /// </summary>
        public static string? GetParamComment(this XElement? xml, string paramName)
        {
            // The name comparison is case-sensitive and the first match wins; an unknown name
            // gives null.
            return xml?.Descendants("param")
                .FirstOrDefault(p => p.Attribute("name")?.Value == paramName)?
                .Value.Trim();
        }
    }
}
