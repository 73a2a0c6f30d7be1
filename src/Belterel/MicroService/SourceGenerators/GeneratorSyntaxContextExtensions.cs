/*
 * Reads the binding-source setting from an AddMicroService(options => ...) call by inspecting only
 * the syntax text, with no semantic model. It takes the first argument as a lambda, gathers every
 * assignment in its body, and returns the identifier after "ValueFrom." from the first assignment
 * whose target ends in ".ValueFrom". It returns null when no call, lambda or matching assignment
 * is found.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.Collections.Generic;

namespace Belterel.MicroService.SourceGenerators
{
    internal static class GeneratorSyntaxContextExtensions
    {

        /// <summary>
        /// 分析 AddMicroService(...) 调用，返回配置的 ValueFrom 值
        /// </summary>
        internal static string? AnalyzeAddMicroServiceInvocation(this GeneratorSyntaxContext context)
        {
            if (context.Node is not InvocationExpressionSyntax invocation) return null;

            // 必须是方法调用且方法名为 AddMicroService
            if (invocation.Expression is not MemberAccessExpressionSyntax memberAccess ||
                memberAccess.Name.Identifier.ValueText != "AddMicroService")
                return null;

            // 获取参数列表：第一个必须是 lambda 表达式
            if (invocation.ArgumentList.Arguments.Count == 0) return null;

            // Only the first argument is inspected, and it must be a lambda, either simple or
            // parenthesized.
            var arg = invocation.ArgumentList.Arguments[0];
            if (arg.Expression is not LambdaExpressionSyntax lambda) return null;

            //  递归收集所有赋值表达式
            var assignments = new List<AssignmentExpressionSyntax>();
            // Collection is depth-first in source order, so the earliest matching assignment wins.
            CollectAssignments(lambda.Body, assignments);

            // 查找：options => options.Controller.ValueFrom = ValueFrom.Body;
            foreach (var assign in assignments)
            {
                var left = assign.Left.ToString(); // e.g. "options.Controller.ValueFrom"
                if (!left.EndsWith(".ValueFrom")) continue;

                var right = assign.Right.ToString(); // e.g. "ValueFrom.Custom"
                // IndexOf also finds qualified forms such as "Config.ValueFrom.Body".
                int index = right.IndexOf("ValueFrom.");
                if (index < 0) continue;

                // 截取类似 "Custom"
                var result = right.Substring(index + "ValueFrom.".Length);

                // 去掉结尾的表达式符号
                int cutIndex = result.IndexOfAny(new[] { ' ', ';', ')', '}', '\\', '"', ',' });
                // Trailing punctuation is cut off; for "ValueFrom.Body)" this yields "Body".
                var value = cutIndex >= 0 ? result.Substring(0, cutIndex) : result;

                // A blank value does not end the search; the next assignment is tried.
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim(); // e.g. "Body", "Query", etc.
            }

            return null;
        }

        /// <summary>
        /// 递归遍历整个语法节点，收集所有的赋值表达式（AssignmentExpressionSyntax）
        /// </summary>
        private static void CollectAssignments(SyntaxNode node, List<AssignmentExpressionSyntax> list)
        {
            if (node is AssignmentExpressionSyntax assign)
                list.Add(assign);

            foreach (var child in node.ChildNodes())
                CollectAssignments(child, list);
        }

    }
}
