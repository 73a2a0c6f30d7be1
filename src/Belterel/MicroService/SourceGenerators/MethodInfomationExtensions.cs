/*
 * Turns a Roslyn method symbol into a ControllerMethodInfomation record and turns each of its
 * parameter records back into a parameter declaration string with a binding attribute and a
 * default value. ToMethod reads the HTTP verb and route from attributes, or infers the verb from
 * the method name. It records each parameter's binding source and formats its default value as C#
 * source text. GenerateParameterDeclaration then takes that parameter record together with the
 * method's route template and a configured fallback binding name. It chooses an attribute and
 * appends a default, so every non-route parameter comes out with an initializer.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Belterel.MicroService.SourceGenerators.Generators;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Belterel.MicroService.SourceGenerators;

internal static class MethodInfomationExtensions
{

    /// <summary>
    /// 从方法符号中提取方法信息
    /// </summary>
    /// <param name="method">方法符号</param>
    /// <returns>构造后的方法信息</returns>
    public static ControllerMethodInfomation ToMethod(this IMethodSymbol method)
    {
        // 获取返回类型
        string returnType = method.ReturnType.ToDisplayString();
        // Prefix match on the display string, so both Task and Task<T> count as async.
        bool isAsync = returnType.StartsWith("System.Threading.Tasks.Task");

        // 确定 HTTP 方法和路由模板
        string? httpMethod = null;
        string? routeTemplate = null;

        // 从方法属性获取信息
        ImmutableArray<AttributeData> methodAttributes = method.GetAttributes();
        // Attributes are applied in the order GetAttributes returns them, so the last verb
        // attribute wins.
        foreach (var attr in methodAttributes)
        {
            switch (attr.AttributeClass?.Name)
            {
                case "HttpGetAttribute":
                    httpMethod = "GET";
                    // An HttpXxx attribute without a template argument keeps any route already
                    // found; [Route("a")] followed by [HttpGet] leaves "a".
                    routeTemplate = attr.ConstructorArguments.FirstOrDefault().Value?.ToString() ?? routeTemplate;
                    break;
                case "HttpPostAttribute":
                    httpMethod = "POST";
                    routeTemplate = attr.ConstructorArguments.FirstOrDefault().Value?.ToString() ?? routeTemplate;
                    break;
                case "HttpPutAttribute":
                    httpMethod = "PUT";
                    routeTemplate = attr.ConstructorArguments.FirstOrDefault().Value?.ToString() ?? routeTemplate;
                    break;
                case "HttpDeleteAttribute":
                    httpMethod = "DELETE";
                    routeTemplate = attr.ConstructorArguments.FirstOrDefault().Value?.ToString() ?? routeTemplate;
                    break;
                case "HttpPatchAttribute":
                    httpMethod = "PATCH";
                    routeTemplate = attr.ConstructorArguments.FirstOrDefault().Value?.ToString() ?? routeTemplate;
                    break;
                case "RouteAttribute":
                    // Unlike the verb cases, this assigns even when there is no argument, so a
                    // bare [Route] after [HttpGet("x")] leaves the route null.
                    routeTemplate = attr.ConstructorArguments.FirstOrDefault().Value?.ToString();
                    break;
            }
        }

        // 如果没有明确的 HTTP 方法，根据方法名推断
        if (httpMethod == null)
        {
            // Matching is a case-insensitive prefix test, so "RemoveItem" gives DELETE and
            // "AddUser" gives POST; a name matching no prefix, such as "Search", falls to POST.
            var methodNameLower = method.Name.ToLowerInvariant();
            if (methodNameLower.StartsWith("get"))
                httpMethod = "GET";
            else if (
                methodNameLower.StartsWith("post")
                || methodNameLower.StartsWith("create")
                || methodNameLower.StartsWith("add")
            )
                httpMethod = "POST";
            else if (methodNameLower.StartsWith("put") || methodNameLower.StartsWith("update"))
                httpMethod = "PUT";
            else if (methodNameLower.StartsWith("delete") || methodNameLower.StartsWith("remove"))
                httpMethod = "DELETE";
            else
                httpMethod = "POST"; // 默认 POST
        }

        // 处理参数
        List<MethodParametorInfomation> parameters = [];
        foreach (var param in method.Parameters)
        {
            // Parameters without a binding attribute start as FromForm and unmarked, and
            // GenerateParameterDeclaration later applies the configured default binding to them.
            var valueFrom = ValueFrom.FromForm;
            bool hasExplicitBinding = false;
            // 没有默认值的枚举参数取 default(Guid、DateTime 等结构的 default 不被最小 API 的参数绑定接受)
            string defaultValue = param.HasExplicitDefaultValue
                ? FormatDefaultValue(param)
                : param.Type.TypeKind == TypeKind.Enum ? "default" : null;
            // Stays null unless a FromKeyedServices attribute supplies a constructor argument.
            string key = null;

            // 根据参数属性确定绑定方式
            foreach (var attr in param.GetAttributes())
            {
                // If several binding attributes are present, the last one processed decides the
                // source.
                switch (attr.AttributeClass?.Name)
                {
                    case "FromQueryAttribute":
                        valueFrom = ValueFrom.FromQuery;
                        hasExplicitBinding = true;
                        break;
                    case "FromBodyAttribute":
                        valueFrom = ValueFrom.FromBody;
                        hasExplicitBinding = true;
                        break;
                    case "FromFormAttribute":
                        valueFrom = ValueFrom.FromForm;
                        hasExplicitBinding = true;
                        break;
                    case "FromHeaderAttribute":
                        valueFrom = ValueFrom.FromHeader;
                        hasExplicitBinding = true;
                        break;
                    case "FromRouteAttribute":
                        valueFrom = ValueFrom.FromRoute;
                        hasExplicitBinding = true;
                        break;
                    case "FromServicesAttribute":
                        valueFrom = ValueFrom.FromServices;
                        hasExplicitBinding = true;
                        break;
                    case "FromKeyedServicesAttribute":
                        valueFrom = ValueFrom.FromKeyedServices;
                        hasExplicitBinding = true;
                        // The key is the first constructor argument's ToString, and it is null
                        // when the attribute has no arguments.
                        key = attr.ConstructorArguments.FirstOrDefault().Value?.ToString();
                        break;
                }
            }

            // The type is stored as its display string, which is what GetDefaultValue later
            // matches against, for example "int".
            parameters.Add(
                new MethodParametorInfomation(
                    param.Name,
                    param.Type.ToDisplayString(),
                    defaultValue,
                    valueFrom,
                    hasExplicitBinding,
                    key,
                    param.GetDocCommentXml()
                )
            );
        }

        // 获取方法注释
        var comment = method.GetDocCommentXml();

        // 返回方法信息
        return new ControllerMethodInfomation(
            method.Name,
            returnType,
            httpMethod,
            routeTemplate,
            isAsync,
            parameters,
            [.. methodAttributes],
            comment
        );
    }

    /// <summary>
    /// Produces C# literal text for an explicit parameter default, to be pasted after " = " in
    /// generated code.
    /// </summary>
    private static string FormatDefaultValue(IParameterSymbol parameter)
    {
        // An explicit default of null, such as string s = null, becomes the literal "null".
        if (parameter.ExplicitDefaultValue == null)
            return "null";

        // 可空类型按其基础类型格式化默认值
        var type = parameter.Type is INamedTypeSymbol { OriginalDefinition.SpecialType: SpecialType.System_Nullable_T } nullable
            ? nullable.TypeArguments[0]
            : parameter.Type;
        // 根据参数类型格式化默认值
        return type.SpecialType switch
        {
            SpecialType.System_String => SymbolDisplay.FormatLiteral((string)parameter.ExplicitDefaultValue, true),
            SpecialType.System_Boolean =>
                parameter.ExplicitDefaultValue.ToString()?.ToLower() ?? "false",
            SpecialType.System_Char => SymbolDisplay.FormatLiteral((char)parameter.ExplicitDefaultValue, true),
            SpecialType.System_Double => FormattableString.Invariant($"{parameter.ExplicitDefaultValue}d"),
            SpecialType.System_Single => FormattableString.Invariant($"{parameter.ExplicitDefaultValue}f"),
            SpecialType.System_Decimal => FormattableString.Invariant($"{parameter.ExplicitDefaultValue}m"),
            SpecialType.System_Int64 => $"{parameter.ExplicitDefaultValue}L",
            SpecialType.System_UInt64 => $"{parameter.ExplicitDefaultValue}UL",
            _ when type.TypeKind == TypeKind.Enum => $"({type.ToDisplayString()})({parameter.ExplicitDefaultValue})",
            _ => parameter.ExplicitDefaultValue.ToString() ?? "null",
        };
    }

    /// <summary>
    /// Builds one parameter of a generated signature, as in "[FromQuery] int page = 0".
    /// </summary>
    internal static string GenerateParameterDeclaration(
        this MethodParametorInfomation param,
        string routeTemplate,
        string defaultValueFrom
    )
    {
        // Service parameters are handled first, so the route check and the explicit-binding switch
        // below never see them.
        if (
            param.ValueFrom == ValueFrom.FromServices
            || param.ValueFrom == ValueFrom.FromKeyedServices
        )
        {
            // A keyed service with a null or empty key falls back to a plain [FromServices]
            // attribute.
            return (
                    param.ValueFrom switch
                    {
                        ValueFrom.FromServices => "[FromServices] ",
                        ValueFrom.FromKeyedServices
                            when !string.IsNullOrEmpty(param.Key) => $"[FromKeyedServices(\"{param.Key}\")] ",
                        _ => "[FromServices] ",
                    }
                )
                + param.Type
                + " "
                + param.Name
                + GetDefaultValueOrUserValue(param);
        }
        else
        {
            // 检查是否是路由参数
            bool isRouteParam = false;
            // A parameter counts as a route parameter when the template contains {name},
            // {name:constraint} or {name?}; for "users/{id:int}" the parameter id matches.
            if (!string.IsNullOrEmpty(routeTemplate))
            {
                // 检查 routeTemplate 是否包含参数名或 {param} 形式
                isRouteParam =
                    routeTemplate.Contains("{" + param.Name + "}")
                    || routeTemplate.Contains("{" + param.Name + ":")
                    || routeTemplate.Contains("{" + param.Name + "?}"); // 可选参数
            }

            // A route match overrides any explicit binding, and it adds no default value, so for
            // id the result is "[FromRoute] int id".
            if (isRouteParam)
            {
                // 从路由获取参数
                return "[FromRoute] " + param.Type + " " + param.Name;
            }
            else if (param.HasExplicitBinding)
            {
                // 使用明确绑定
                string bindingAttribute = param.ValueFrom switch
                {
                    ValueFrom.FromQuery => "[FromQuery] ",
                    ValueFrom.FromBody => "[FromBody] ",
                    ValueFrom.FromHeader => "[FromHeader] ",
                    ValueFrom.FromRoute => "[FromRoute] ",
                    ValueFrom.FromForm => "[FromForm] ",
                    _ => "[FromForm] ",
                };
                // Explicit non-service bindings keep their attribute and get the same
                // default-value suffix.
                return bindingAttribute
                    + param.Type
                    + " "
                    + param.Name
                    + GetDefaultValueOrUserValue(param);
            }
            else
            {
                // 使用默认绑定方式
                string bindingAttribute = GetBindingAttributeFromConfig(defaultValueFrom);
                // Unmarked parameters take their attribute from the configured binding name.
                return bindingAttribute
                    + param.Type
                    + " "
                    + param.Name
                    + GetDefaultValueOrUserValue(param);
            }
        }
    }

    /// <summary>
    /// Gives the " = ..." suffix. A stored default is used as is, for example " = default" for an
    /// enum parameter without one. Otherwise a default is chosen from the type name.
    /// </summary>
    private static string GetDefaultValueOrUserValue(MethodParametorInfomation param)
    {
        if (!string.IsNullOrEmpty(param.DefaultValue))
        {
            return " = " + param.DefaultValue;
        }

        // 否则根据类型设置默认值
        return GetDefaultValue(param.Type);
    }

    /// <summary>
    /// The match is exact and case-sensitive, and any other text, including null or
    /// "FromKeyedServices", yields [FromForm].
    /// </summary>
    private static string GetBindingAttributeFromConfig(string valueFrom)
    {
        return valueFrom switch
        {
            "FromQuery" => "[FromQuery] ",
            "FromBody" => "[FromBody] ",
            "FromHeader" => "[FromHeader] ",
            "FromRoute" => "[FromRoute] ",
            "FromServices" => "[FromServices] ",
            _ => "[FromForm] ",
        };
    }

    /// <summary>
    /// Matches only C# keyword spellings of the type, so "int" gives " = 0". Every other type,
    /// including "int?" and class types, gets " = null".
    /// </summary>
    private static string GetDefaultValue(string typeName)
    {
        return typeName switch
        {
            "string" => " = \"\"",
            "int" => " = 0",
            "long" => " = 0L",
            "double" => " = 0.0",
            "float" => " = 0.0f",
            "decimal" => " = 0m",
            "bool" => " = false",
            _ => " = null",
        };
    }
}
