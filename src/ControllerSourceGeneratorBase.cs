/*
 * Discovers controller classes during incremental source generation and turns each one into a
 * ControllerClassInfo that describes its actions, injected properties and route prefix. Initialize
 * sets up a syntax provider in two stages. A cheap syntactic filter passes classes with an
 * attribute whose written name starts with "Controller", and a semantic transform then confirms
 * that the attribute is either the ASP.NET Core ControllerAttribute or the generic Belterel
 * ControllerAttribute<TEntity, TDbContext>. AnalyzeControllerClass walks the class and its base
 * chain, collecting public instance actions and settable injected properties, and for the generic
 * attribute it also adds the actions of the constructed BaseController. Derived generators read
 * the ControllerInfos provider, so they must run this Initialize before building on it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

internal class ControllerSourceGeneratorBase : IIncrementalGenerator
{
    /// <summary>
    /// Assigned only in Initialize, so a subclass overriding Initialize must call the base method
    /// first or this field stays at its default value.
    /// </summary>
    protected IncrementalValuesProvider<ControllerClassInfo> ControllerInfos;

    public virtual void Initialize(IncrementalGeneratorInitializationContext context)
    {
        // The transform returns null for classes that passed the syntactic filter but carry no
        // matching attribute, and Where drops those. The Select passes each remaining value on
        // unchanged, and the tracking name lets incremental-generator tests observe this step.
        ControllerInfos = context.SyntaxProvider
            .CreateSyntaxProvider(
                predicate: static (s, _) => IsControllerCandidate(s),
                transform: static (ctx, ct) => GetControllerInfo(ctx, ct)
            ).Where(static ci => ci != null)
            .Select(static (ci, _) => ci)
            .WithTrackingName("ControllerInfos");
    }

    private static ControllerClassInfo? GetControllerInfo(GeneratorSyntaxContext context,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The predicate already admits only class declarations, and this pattern also gives typed
        // access to the node.
        if (context.Node is not ClassDeclarationSyntax classDeclaration) return null;
        var semanticModel = context.SemanticModel;
        if (semanticModel.GetDeclaredSymbol(classDeclaration, cancellationToken) is not INamedTypeSymbol classSymbol)
            return null;
        AttributeData? controllerAttribute = null;
        foreach (var attribute in classSymbol.GetAttributes())
        {
            var attributeClass = attribute.AttributeClass;
            if (attributeClass == null) continue;
            // The display string of a constructed generic attribute includes its type arguments.
            // The generic case therefore compares OriginalDefinition, whose display keeps the
            // parameter names, so ControllerAttribute<Order, ShopDb> matches; the first matching
            // attribute wins.
            var attributeName = attributeClass.ToDisplayString();
            if (attributeName == "Microsoft.AspNetCore.Mvc.ControllerAttribute" ||
                (attributeClass.IsGenericType &&
                 attributeClass.OriginalDefinition.ToDisplayString() ==
                 "Belterel.MicroService.ControllerAttribute<TEntity, TDbContext>"))
            {
                controllerAttribute = attribute;
                break;
            }
        }

        if (controllerAttribute == null) return null;
        // Only the attribute syntax of this one declaration is passed, so the Route prefix is read
        // from this declaration alone.
        return AnalyzeControllerClass(classSymbol, controllerAttribute, semanticModel.Compilation,
            classDeclaration.AttributeLists.SelectMany(t => t.Attributes), cancellationToken);
    }

    protected static bool IsControllerCandidate(SyntaxNode node)
    {
        // The check works on the attribute name as written. [Controller], [ControllerAttribute]
        // and [Controller<Order, ShopDb>] all pass, while a qualified name such as Mvc.Controller
        // does not start with "Controller" and is rejected here.
        if (node is not ClassDeclarationSyntax classDeclaration || classDeclaration.AttributeLists.Count == 0)
            return false;
        foreach (var attributeList in classDeclaration.AttributeLists)
        foreach (var attribute in attributeList.Attributes)
        {
            var attributeName = attribute.Name.ToString();
            if (attributeName.StartsWith("Controller"))
                return true;
        }

        return false;
    }

    private static ControllerClassInfo AnalyzeControllerClass(INamedTypeSymbol classSymbol,
        AttributeData attributeData, Compilation compilation, IEnumerable<AttributeSyntax> attributes,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (classSymbol == null)
        {
            return null;
        }

        // For generic controllers the DbContext entry is added first, and later checks against
        // this list stop a [FromServices] DbContext property from adding a second one.
        var injectionInfos = new List<PropertyInjectionInfo>();
        // 分析 方法
        var methods = new List<ControllerMethodInfo>();
        // With the generic attribute, the second type argument is the DbContext type, recorded as
        // a non-keyed injection for a property named DbContext.
        if (attributeData.AttributeClass?.IsGenericType == true &&
            attributeData.AttributeClass.TypeArguments.Length == 2)
        {
            // 添加 DbContext 属性注入信息
            var dbContextType = attributeData.AttributeClass.TypeArguments[1];
            var dbContextTypeName = dbContextType.ToDisplayString();
            injectionInfos.Add(new PropertyInjectionInfo("DbContext", dbContextTypeName,
                false)); // 假设 DbContext 不需要特殊注入类型
        }

        var hasHttpContextProperty = false;
        // 分析属性和方法，包括继承链中的
        var currentType = classSymbol;
        // A signature covers the name, the parameter types and the return type. Overloads are
        // therefore kept separately, while a method with the same signature further down the chain
        // is taken only from the most derived type, because the walk starts at the class itself.
        var processedMethods = new HashSet<string>(); // 避免重复处理同名方法
        var processedProperties = new HashSet<string>(); // 避免重复处理同名属性

        // Walks from the controller through each base type and stops before object, so object's
        // own members are never examined.
        while (currentType != null && !currentType.Equals(compilation.ObjectType, SymbolEqualityComparer.Default))
        {
            // 分析当前类的方法
            foreach (var member in currentType.GetMembers())
            {
                // 检查方法
                if (member is IMethodSymbol { DeclaredAccessibility: Accessibility.Public, MethodKind: MethodKind.Ordinary } method && !method.IsStatic)
                {
                    // 排除 object 的方法和 NonAction 方法
                    if (IsExcludedMethod(method))
                        continue;

                    // 避免重复处理同名方法
                    var methodSignature = GetMethodSignature(method);
                    // A base-class method with the same signature as one already collected from a
                    // more derived type is skipped here.
                    if (processedMethods.Contains(methodSignature)) continue;

                    processedMethods.Add(methodSignature);
                    var controllerMethodInfo = ExtractMethodInfo(method);
                    if (controllerMethodInfo != null)
                    {
                        methods.Add(controllerMethodInfo);
                    }
                }

                // 检查属性
                if (member is IPropertySymbol property &&
                    property.SetMethod != null &&
                    !processedProperties.Contains(property.Name))
                {
                    // Names are recorded before any attribute is checked. A base property that
                    // shares its name with a derived one is therefore ignored, even if only the
                    // base property carries an injection attribute.
                    processedProperties.Add(property.Name);

                    if (property.Name == "HttpContext")
                    {
                        var propertyType = property.Type.ToDisplayString();
                        // A settable HttpContext property whose type name contains "HttpContext"
                        // only sets the flag and is never recorded as an injection, even if it has
                        // [FromServices].
                        if (propertyType.Contains("HttpContext"))
                        {
                            hasHttpContextProperty = true;
                            continue;
                        }
                    }

                    // 检查属性注入特性
                    foreach (var attribute in property.GetAttributes())
                    {
                        var attrClass = attribute.AttributeClass;
                        var fullName = attrClass?.ToDisplayString();
                        if (fullName == "Microsoft.AspNetCore.Mvc.FromServicesAttribute")
                        {
                            // 避免重复添加相同属性
                            if (property.Name == "DbContext" &&
                                injectionInfos.Any(p => p.PropertyName == "DbContext"))
                                break;

                            if (!injectionInfos.Any(p => p.PropertyName == property.Name))
                                injectionInfos.Add(new PropertyInjectionInfo(property.Name,
                                    property.Type.ToDisplayString(), false));
                            break;
                        }

                        if (fullName == "Microsoft.Extensions.DependencyInjection.FromKeyedServicesAttribute")
                        {
                            // The key is the first constructor argument converted with ToString,
                            // so a key of 5 becomes "5" and a string key keeps its text without
                            // quotes; a missing or null argument gives a null key.
                            var key = attribute.ConstructorArguments.FirstOrDefault().Value?.ToString();
                            if (!injectionInfos.Any(p => p.PropertyName == property.Name))
                                injectionInfos.Add(new PropertyInjectionInfo(property.Name,
                                    property.Type.ToDisplayString(), true, key));
                            // Only the first recognised injection attribute on a property counts,
                            // because both branches break out of the attribute loop.
                            break;
                        }
                    }
                }
            }

            // 移动到基类
            currentType = currentType.BaseType;
        }

        // 特殊处理：如果继承自 BaseController，手动添加已知的基类方法
        AddBaseControllerMethods(attributeData, compilation, methods, processedMethods);

        // Matching is on the name exactly as written, so only [Route(...)] is found. The first
        // argument's source text is taken with its surrounding quotes trimmed, so
        // [Route("api/orders")] gives api/orders.
        var routeAttr = attributes.FirstOrDefault(t => t.Name.ToString() == "Route");
        var routePrefix = routeAttr?.ArgumentList?.Arguments.FirstOrDefault()?.ToString().Trim('"');
        // Strips the ten-character "Controller" suffix, so OrderController becomes Order, while a
        // class named Orders keeps its full name.
        var className = classSymbol.Name.EndsWith("Controller") ? classSymbol.Name.Substring(0, classSymbol.Name.Length - 10) : classSymbol.Name;

        var name = classSymbol.Name;
        var namespaceName = classSymbol.ContainingNamespace.IsGlobalNamespace ? string.Empty : classSymbol.ContainingNamespace.ToDisplayString();

        // Without a Route attribute the prefix is "/" plus the stripped class name, lowercased, so
        // OrderController gives "/order". An explicit Route prefix is kept exactly as written,
        // because ToLower applies only to the fallback. The type argument list is empty for the
        // non-generic attribute.
        return new ControllerClassInfo(
            name,
            namespaceName,
            attributeData.AttributeClass?.TypeArguments.Select(t => t.ToDisplayString()).ToList() ?? new List<string>(),
            injectionInfos,
            hasHttpContextProperty,
            methods,
            classSymbol.GetAttributes().Select(t => t.AttributeClass),
            routePrefix ?? (className.StartsWith("/") ? className : "/" + className).ToLower()
        );
    }

    /// <summary>
    /// The base type is chosen from the controller attribute alone, not from the class's actual
    /// base type. The generic BaseController`2 is constructed with the attribute's entity and
    /// DbContext arguments so that its member types display as concrete types.
    /// </summary>
    private static void AddBaseControllerMethods(AttributeData attributeData, Compilation compilation,
        List<ControllerMethodInfo> methods, HashSet<string> processedMethods)
    {
        // 获取 BaseController 类型
        INamedTypeSymbol? baseControllerType = null;
        if (attributeData.AttributeClass?.IsGenericType == true &&
            attributeData.AttributeClass.TypeArguments.Length == 2)
        {
            // BaseController<TEntity, TDbContext>
            var baseControllerGeneric = compilation.GetTypeByMetadataName("Belterel.MicroService.BaseController`2");
            if (baseControllerGeneric != null)
            {
                var entityType = attributeData.AttributeClass.TypeArguments[0];
                var dbContextType = attributeData.AttributeClass.TypeArguments[1];
                baseControllerType = baseControllerGeneric.Construct(entityType, dbContextType);
            }
        }
        else
        {
            // 尝试非泛型 BaseController
            baseControllerType = compilation.GetTypeByMetadataName("Belterel.MicroService.BaseController");
        }

        // When the compilation has no such BaseController type, no base actions are added.
        if (baseControllerType == null) return;

        // 分析 BaseController 的方法
        var existingMethodNames = new HashSet<string>(methods.Select(m => m.MethodName));

        // 分析 BaseController 类及其基类的方法
        var currentBaseType = baseControllerType;
        while (currentBaseType != null && !currentBaseType.Equals(compilation.ObjectType, SymbolEqualityComparer.Default))
        {
            foreach (var member in currentBaseType.GetMembers())
            {
                if (member is IMethodSymbol method)
                {
                    if (method.DeclaredAccessibility != Accessibility.Public ||
                        method.MethodKind != MethodKind.Ordinary ||
                        method.IsStatic)
                        continue;

                    if (IsExcludedMethod(method))
                        continue;

                    // 如果子类已经覆盖了这个方法，跳过
                    if (existingMethodNames.Contains(method.Name))
                        continue;

                    // Recording the signature here also stops the same base method from being
                    // added again when it reappears higher in the base chain.
                    var methodSignature = GetMethodSignature(method);
                    if (!processedMethods.Contains(methodSignature))
                    {
                        processedMethods.Add(methodSignature);
                        var controllerMethodInfo = ExtractMethodInfo(method);
                        if (controllerMethodInfo != null)
                        {
                            methods.Add(controllerMethodInfo);
                        }
                    }
                }
            }

            currentBaseType = currentBaseType.BaseType;
        }
    }

    /// <summary>
    /// For example, Get(int id, string name) returning Task&lt;IActionResult&gt; gives
    /// "Get(int,string):System.Threading.Tasks.Task&lt;Microsoft.AspNetCore.Mvc.IActionResult&gt;".
    /// </summary>
    private static string GetMethodSignature(IMethodSymbol method)
    {
        var parameterTypes = string.Join(",",
            method.Parameters.Select(p => p.Type.ToDisplayString()));
        return $"{method.Name}({parameterTypes}):{method.ReturnType.ToDisplayString()}";
    }

    private static bool IsExcludedMethod(IMethodSymbol method)
    {
        // 排除 object 继承的方法
        var excludedNames = new HashSet<string>
        {
            "GetType", "ToString", "Equals", "GetHashCode"
        };

        // Exclusion goes by name only, so any public method named ToString, Equals, GetHashCode or
        // GetType is dropped whatever its parameters.
        if (excludedNames.Contains(method.Name))
            return true;

        // 检查是否有 NonAction 特性
        foreach (var attribute in method.GetAttributes())
        {
            var name = attribute.AttributeClass?.Name;
            // The comparison uses the simple class name, so a NonActionAttribute from any
            // namespace excludes the method.
            if (name == "NonActionAttribute")
                return true;
        }

        return false;
    }

    private static ControllerMethodInfo? ExtractMethodInfo(IMethodSymbol method)
    {
        // 获取返回类型字符串
        var returnTypeStr = method.ReturnType.ToDisplayString();
        // Counts Task and Task<T> return types as async, judged by the prefix of the return type's
        // display string.
        var isAsync = returnTypeStr.StartsWith("System.Threading.Tasks.Task");

        // 检查是否有标记特性
        string? httpMethod = null;
        string? template = null;

        // Attributes are matched by simple name and processed in order, so the last verb attribute
        // wins. A Route attribute sets only the template, so [HttpGet] together with [Route("x")]
        // gives GET with template x, and a verb attribute without arguments keeps the template
        // read so far.
        foreach (var attribute in method.GetAttributes())
        {
            var attrName = attribute.AttributeClass?.Name;

            switch (attrName)
            {
                case "HttpGetAttribute":
                    httpMethod = "GET";
                    template = attribute.ConstructorArguments.FirstOrDefault().Value?.ToString() ?? template;
                    break;
                case "HttpPostAttribute":
                    httpMethod = "POST";
                    template = attribute.ConstructorArguments.FirstOrDefault().Value?.ToString() ?? template;
                    break;
                case "HttpPutAttribute":
                    httpMethod = "PUT";
                    template = attribute.ConstructorArguments.FirstOrDefault().Value?.ToString() ?? template;
                    break;
                case "HttpDeleteAttribute":
                    httpMethod = "DELETE";
                    template = attribute.ConstructorArguments.FirstOrDefault().Value?.ToString() ?? template;
                    break;
                case "HttpPatchAttribute":
                    httpMethod = "PATCH";
                    template = attribute.ConstructorArguments.FirstOrDefault().Value?.ToString() ?? template;
                    break;
                case "RouteAttribute":
                    template = attribute.ConstructorArguments.FirstOrDefault().Value?.ToString();
                    break;
            }
        }

        // 如果没有标记，根据方法名推断
        if (httpMethod == null)
        {
            // The verb is inferred from a lowercase name prefix, checked in order: GetById gives
            // GET, CreateOrder and AddItem give POST, UpdateOrder gives PUT, RemoveItem gives
            // DELETE, and Search falls through to POST.
            var methodName = method.Name.ToLowerInvariant();
            if (methodName.StartsWith("get")) httpMethod = "GET";
            else if (methodName.StartsWith("post") || methodName.StartsWith("create") || methodName.StartsWith("add"))
                httpMethod = "POST";
            else if (methodName.StartsWith("put") || methodName.StartsWith("update")) httpMethod = "PUT";
            else if (methodName.StartsWith("delete") || methodName.StartsWith("remove")) httpMethod = "DELETE";
            else httpMethod = "POST"; // 默认
        }

        // 分析参数
        var parameters = new List<MethodParameterInfo>();
        foreach (var parameter in method.Parameters)
        {
            // Parameters without a binding attribute default to FromForm with isExplicit false,
            // which lets consumers tell this default apart from an explicit [FromForm]. When a
            // parameter has several binding attributes, the last one wins.
            var bindingSource = ParameterBindingSource.FromForm;
            var isExplicit = false;
            string? keyedServiceKey = null;
            // The default value is stored as C# literal source text so that generated code can
            // emit it directly. An enum parameter without one gets default; the default of other
            // structs such as Guid or DateTime is refused by the minimal-API parameter binding.
            var defaultValue = parameter.HasExplicitDefaultValue ? FormatDefaultValue(parameter)
                : parameter.Type.TypeKind == TypeKind.Enum ? "default" : null;

            foreach (var attribute in parameter.GetAttributes())
            {
                var attrName = attribute.AttributeClass?.Name;

                switch (attrName)
                {
                    case "FromQueryAttribute":
                        bindingSource = ParameterBindingSource.FromQuery;
                        isExplicit = true;
                        break;
                    case "FromBodyAttribute":
                        bindingSource = ParameterBindingSource.FromBody;
                        isExplicit = true;
                        break;
                    case "FromFormAttribute":
                        bindingSource = ParameterBindingSource.FromForm;
                        isExplicit = true;
                        break;
                    case "FromHeaderAttribute":
                        bindingSource = ParameterBindingSource.FromHeader;
                        isExplicit = true;
                        break;
                    case "FromRouteAttribute":
                        bindingSource = ParameterBindingSource.FromRoute;
                        isExplicit = true;
                        break;
                    case "FromServicesAttribute":
                        bindingSource = ParameterBindingSource.FromServices;
                        isExplicit = true;
                        break;
                    case "FromKeyedServicesAttribute":
                        bindingSource = ParameterBindingSource.FromKeyedServices;
                        isExplicit = true;
                        keyedServiceKey = attribute.ConstructorArguments.FirstOrDefault().Value?.ToString();
                        break;
                }
            }

            parameters.Add(new MethodParameterInfo(
                parameter.Name,
                parameter.Type.ToDisplayString(),
                bindingSource,
                keyedServiceKey,
                isExplicit,
                defaultValue));
        }

        // 创建方法信息
        return new ControllerMethodInfo(
            method.Name,
            returnTypeStr,
            parameters,
            httpMethod,
            template,
            isAsync,
            method.GetAttributes().Select(t => t.AttributeClass));
    }

    /// <summary>
    /// Turns a default value into literal source text. A string abc becomes "abc" in quotes and a
    /// char x becomes 'x', both escaped, true becomes true, 1.5 as a double becomes 1.5d whatever
    /// the culture, 10 as a long becomes 10L, an enum member becomes its number cast to the enum
    /// type, and null becomes the text null. Any other type uses the value's own ToString.
    /// </summary>
    private static string FormatDefaultValue(IParameterSymbol parameter)
    {
        if (parameter.ExplicitDefaultValue == null)
        {
            return "null";
        }

        return parameter.Type.SpecialType switch
        {
            SpecialType.System_String => SymbolDisplay.FormatLiteral((string)parameter.ExplicitDefaultValue, true),
            SpecialType.System_Boolean => parameter.ExplicitDefaultValue.ToString()?.ToLower() ?? "false",
            SpecialType.System_Char => SymbolDisplay.FormatLiteral((char)parameter.ExplicitDefaultValue, true),
            SpecialType.System_Double => FormattableString.Invariant($"{parameter.ExplicitDefaultValue}d"),
            SpecialType.System_Single => FormattableString.Invariant($"{parameter.ExplicitDefaultValue}f"),
            SpecialType.System_Decimal => FormattableString.Invariant($"{parameter.ExplicitDefaultValue}m"),
            SpecialType.System_Int64 => $"{parameter.ExplicitDefaultValue}L",
            SpecialType.System_UInt64 => $"{parameter.ExplicitDefaultValue}UL",
            _ when parameter.Type.TypeKind == TypeKind.Enum => $"({parameter.Type.ToDisplayString()})({parameter.ExplicitDefaultValue})",
            _ => parameter.ExplicitDefaultValue.ToString() ?? "null"
        };
    }

    private static ParameterBindingSource GetParameterBindingSource(IParameterSymbol parameter)
    {
        // 检查特性来确定绑定源
        foreach (var attribute in parameter.GetAttributes())
        {
            var name = attribute.AttributeClass?.Name;

            switch (name)
            {
                case "FromQueryAttribute":
                    return ParameterBindingSource.FromQuery;
                case "FromBodyAttribute":
                    return ParameterBindingSource.FromBody;
                case "FromFormAttribute":
                    return ParameterBindingSource.FromForm;
                case "FromHeaderAttribute":
                    return ParameterBindingSource.FromHeader;
                case "FromRouteAttribute":
                    return ParameterBindingSource.FromRoute;
                case "FromServicesAttribute":
                    return ParameterBindingSource.FromServices;
                case "FromKeyedServicesAttribute":
                    return ParameterBindingSource.FromKeyedServices;
            }
        }

        // 默认从 form 绑定
        return ParameterBindingSource.FromForm;
    }
}
