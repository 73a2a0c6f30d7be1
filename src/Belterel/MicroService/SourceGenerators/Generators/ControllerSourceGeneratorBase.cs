/*
 * Implements a Roslyn incremental generator base that finds controller classes and turns each one
 * into a ControllerClassInfo model: its action methods, the properties to inject, and whether it
 * has an HttpContext property. Initialize builds a two-stage pipeline. A cheap syntax-only
 * predicate keeps class declarations that carry an attribute whose name starts with "Controller".
 * A semantic transform then confirms the attribute is either ASP.NET Core's ControllerAttribute or
 * the generic Belterel ControllerAttribute<TEntity, TDbContext>, and analyses the class. Analysis
 * walks the class's inheritance chain and then a matching BaseController, removing duplicate
 * methods by signature and by name. Initialize only fills ControllerInfos and registers no output,
 * so an override must call it before it uses that field.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belterel.MicroService.SourceGenerators.Generators;
/// <summary>
/// 控制器源生成器 - 为带有Controller特性的类自动生成partial class
/// </summary>
class ControllerSourceGeneratorBase : IIncrementalGenerator
{
    /// <summary>
    /// 获取控制器信息的增量值提供程序
    /// </summary>
    protected IncrementalValuesProvider<ControllerClassInfo> ControllerInfos;
    /// <summary>
    /// 初始化源生成器
    /// </summary>
    public virtual void Initialize(IncrementalGeneratorInitializationContext context)
    {
    // The predicate sees only syntax, so it runs on every edit cheaply, while the transform needs
    // the semantic model. The Where/Select pair drops classes the transform rejected and narrows
    // the element type to non-nullable. The tracking name lets generator tests inspect this step's
    // caching.
    ControllerInfos = context.SyntaxProvider
        .CreateSyntaxProvider(
            predicate: (s, _) => IsControllerCandidate(s),
            transform: (ctx, ct) => GetControllerInfo(ctx, ct))
        .Where(ci => ci is not null)
        .Select((ci, _) => ci!)
        .WithTrackingName("ControllerInfos");
    }

    /// <summary>
    /// 获取控制器类信息
    /// </summary>
    private static ControllerClassInfo? GetControllerInfo(GeneratorSyntaxContext context, System.Threading.CancellationToken cancellationToken)
    {
        // Stops a cancelled run before any semantic-model work is done.
        cancellationToken.ThrowIfCancellationRequested();

        if (context.Node is not ClassDeclarationSyntax classDeclaration)
            return null;

        var semanticModel = context.SemanticModel;
        // The predicate can let through unrelated attributes such as one named ControllerOptions,
        // so the real check happens here on the symbol, using its attributes from all partial
        // declarations.
        if (semanticModel.GetDeclaredSymbol(classDeclaration, cancellationToken) is not INamedTypeSymbol classSymbol)
            return null;

        // 查找ControllerAttribute<TEntity, TDbContext>特性（泛型版本）
        AttributeData? controllerAttribute = null;
        foreach (var attr in classSymbol.GetAttributes())
        {
            if (attr.AttributeClass == null)
                continue;

            // ToDisplayString gives the fully qualified name without a global:: prefix. For the
            // generic attribute, OriginalDefinition turns a use such as ControllerAttribute<User,
            // AppDb> back into "…ControllerAttribute<TEntity, TDbContext>", so any type arguments
            // match.
            var fullName = attr.AttributeClass.ToDisplayString();
            if (fullName == "Microsoft.AspNetCore.Mvc.ControllerAttribute" ||
                (attr.AttributeClass.IsGenericType &&
                 attr.AttributeClass.OriginalDefinition.ToDisplayString() ==
                 "Belterel.MicroService.ControllerAttribute<TEntity, TDbContext>"))
            {
                // The first matching attribute wins. Its type arguments later decide which
                // BaseController is scanned.
                controllerAttribute = attr;
                break;
            }
        }

        if (controllerAttribute is null)
            return null;

        // 分析类中的方法
        return AnalyzeControllerClass(classSymbol, controllerAttribute, semanticModel.Compilation, cancellationToken);
    }

    /// <summary>
    /// 检查节点是否是控制器候选
    /// </summary>
    private static bool IsControllerCandidate(SyntaxNode node)
    {
        // Runs for every syntax node in the compilation, so it only inspects the syntax tree and
        // never the semantic model.
        if (node is not ClassDeclarationSyntax classDeclaration)
            return false;

        // 检查是否有Controller特性
        if (classDeclaration.AttributeLists.Count == 0)
            return false;

        foreach (var attributeList in classDeclaration.AttributeLists)
        {
            foreach (var attribute in attributeList.Attributes)
            {
                // Name is the attribute's source text, for example "Controller" or
                // "Controller<User, AppDb>". A qualified form such as "Mvc.Controller" starts with
                // the qualifier and does not pass this check.
                var attributeName = attribute.Name.ToString();
                if (attributeName.StartsWith("Controller"))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 分析控制器类
    /// </summary>
    private static ControllerClassInfo? AnalyzeControllerClass(
        INamedTypeSymbol classSymbol, 
        AttributeData attributeData, 
        Compilation compilation,
        System.Threading.CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (classSymbol is null)
            return null;

        // DbContext is added before the class members are scanned, so the attribute's context type
        // takes precedence over a [FromServices] DbContext property.
        var propertyInjections = new List<PropertyInjectionInfo>();
        var methods = new List<ControllerMethodInfo>();

    // 处理泛型特性情况 - 从ControllerAttribute<IUserEntity, MyDbContext>获取类型信息
    if (attributeData.AttributeClass?.IsGenericType == true && 
            attributeData.AttributeClass.TypeArguments.Length == 2)
        {
            // Index 1 is the TDbContext argument. For example, ControllerAttribute<User, AppDb>
            // yields an injection of property "DbContext" with type AppDb, marked not keyed.
            var dbContextType = attributeData.AttributeClass.TypeArguments[1].ToDisplayString();
            propertyInjections.Add(new PropertyInjectionInfo("DbContext", dbContextType, false));
        }

        // 检查类属性是否有HttpContext和其他注入属性（遍历整个继承链）
        var httpContextPropertyFound = false;
        // The walk starts at the most-derived type. As a result, an override or hiding member
        // declared lower in the chain is recorded first, and the base copy with the same signature
        // or property name is skipped.
        var currentType = classSymbol;
        // Methods are keyed by the full signature from GetMethodSignature, so overloads that
        // differ in parameter types are all kept.
        var processedMethods = new HashSet<string>(); // 用于追踪已处理的方法签名
        // Properties are keyed by name only, so the first declaration met, the most-derived one,
        // decides how the property is treated.
        var processedProperties = new HashSet<string>(); // 用于追踪已处理的属性
        
        // The walk stops before System.Object, so object's own members are never scanned. The null
        // check ends the walk if BaseType runs out first.
        while (currentType is not null && !currentType.Equals(compilation.ObjectType, SymbolEqualityComparer.Default))
        {
            // 获取当前类型的成员（不包含基类）
            foreach (var member in currentType.GetMembers())
            {
                // 检查方法是否为控制器方法
                if (member is IMethodSymbol method
                    && method.DeclaredAccessibility == Accessibility.Public
                    && method.MethodKind == MethodKind.Ordinary
                    && !method.IsStatic
                   && !IsExcludedMethod(method))
                {
                    // 生成方法的唯一标识（基于方法签名）
                    var methodSignature = GetMethodSignature(method);
                    
                    // 只添加未处理过的方法
                    if (!processedMethods.Contains(methodSignature))
                    {
                        // The signature is recorded before extraction, so a base member with the
                        // same signature is skipped later in both this walk and
                        // AddBaseControllerMethods.
                        processedMethods.Add(methodSignature);
                        // Only public, non-static, ordinary methods get here. Constructors,
                        // accessors, operators and methods excluded by IsExcludedMethod are
                        // filtered out above.
                        var methodInfo = ExtractMethodInfo(method);
                        if (methodInfo is not null)
                        {
                            methods.Add(methodInfo);
                        }
                    }
                }

                // 检查属性是否需要依赖注入
                if (member is IPropertySymbol property
                    && property.SetMethod is not null
                    && !processedProperties.Contains(property.Name))
                {
                    // The name is marked as handled even when no injection attribute is found, so
                    // a base property with the same name is never considered.
                    processedProperties.Add(property.Name);
                    
                    // 特别检查HttpContext
                    if (property.Name == "HttpContext")
                    {
                        // An HttpContext-named property whose type name contains "HttpContext"
                        // only sets the flag. The continue skips the attribute scan, so it is
                        // never added as an injection.
                        var typeName = property.Type.ToDisplayString();
                        if (typeName.Contains("HttpContext"))
                        {
                            httpContextPropertyFound = true;
                            continue;
                        }
                    }

                    // 检查是否有FromServices或FromKeyedServices特性
                    foreach (var attr in property.GetAttributes())
                    {
                        // Attributes are compared by fully qualified name. Each branch breaks
                        // after the first injection attribute it recognises, so if a property
                        // carries both, whichever comes first decides.
                        var attrClass = attr.AttributeClass?.ToDisplayString();
                        if (attrClass == "Microsoft.AspNetCore.Mvc.FromServicesAttribute")
                        {
                            // 跳过已添加的DbContext
                            if (property.Name == "DbContext" && propertyInjections.Any(p => p.PropertyName == "DbContext"))
                            {
                                break;
                            }

                            // 检查是否已存在相同属性名的注入
                            if (!propertyInjections.Any(p => p.PropertyName == property.Name))
                            {
                                propertyInjections.Add(new PropertyInjectionInfo(
                                    property.Name,
                                    property.Type.ToDisplayString(),
                                    false));
                            }
                            break;
                        }
                        else if (attrClass == "Microsoft.Extensions.DependencyInjection.FromKeyedServicesAttribute")
                        {
                            // The key is the first constructor argument turned into a string; for
                            // example [FromKeyedServices("primary")] gives "primary". It is null
                            // when that argument's value is null or there is no argument.
                            var key = attr.ConstructorArguments.FirstOrDefault().Value?.ToString();
                            // 检查是否已存在相同属性名的注入
                            if (!propertyInjections.Any(p => p.PropertyName == property.Name))
                            {
                                propertyInjections.Add(new PropertyInjectionInfo(
                                    property.Name,
                                    property.Type.ToDisplayString(),
                                    true,
                                    key));
                            }
                            break;
                        }
                    }
                }
            }
            
            // 向上遍历到基类
            currentType = currentType.BaseType;
        }

        // 添加基类中的方法
        AddBaseControllerMethods(attributeData, compilation, methods, processedMethods);

        // The namespace is an empty string for types in the global namespace. The type-argument
        // list is empty for the non-generic ASP.NET Core attribute.
        return new ControllerClassInfo(
            classSymbol.Name,
            classSymbol.ContainingNamespace.IsGlobalNamespace ? string.Empty : classSymbol.ContainingNamespace.ToDisplayString(),
            attributeData.AttributeClass?.TypeArguments.Select(t => t.ToDisplayString()).ToList() ?? new List<string>(),
            propertyInjections,
            httpContextPropertyFound,
            methods
        );
    }

    /// <summary>
    /// 添加基类方法
    /// </summary>
    private static void AddBaseControllerMethods(
        AttributeData attributeData, 
        Compilation compilation, 
        List<ControllerMethodInfo> methods,
    HashSet<string> processedMethods)
    {
        // Stays null, and no base methods are added, when the expected BaseController type is not
        // in the compilation.
        INamedTypeSymbol? baseControllerType = null;
        
        if (attributeData.AttributeClass?.IsGenericType == true && 
            attributeData.AttributeClass.TypeArguments.Length == 2)
        {
            // The metadata name uses the `2 arity suffix for a type with two type parameters.
            // Construct closes it over the attribute's entity and context types, so inherited
            // method signatures show the concrete types.
            var baseControllerDefinition = compilation.GetTypeByMetadataName("Belterel.MicroService.BaseController`2");
            if (baseControllerDefinition is not null)
            {
                var entityType = attributeData.AttributeClass.TypeArguments[0];
                var dbContextType = attributeData.AttributeClass.TypeArguments[1];
                baseControllerType = baseControllerDefinition.Construct(entityType, dbContextType);
            }
        }
        else
        {
            // The non-generic ASP.NET Core attribute leads to the non-generic BaseController.
            baseControllerType = compilation.GetTypeByMetadataName("Belterel.MicroService.BaseController");
        }

        if (baseControllerType is null)
            return;

        // 获取已经在子类中处理过的方法名集合
        var processedMethodNames = new HashSet<string>(methods.Select(m => m.MethodName));

        // 递归获取基类方法（只添加未被子类重写的方法）
        var currentBaseType = baseControllerType;
        // Same upward walk as in AnalyzeControllerClass, ending before System.Object.
        while (currentBaseType is not null && !currentBaseType.Equals(compilation.ObjectType, SymbolEqualityComparer.Default))
        {
            foreach (var member in currentBaseType.GetMembers())
            {
                if (member is IMethodSymbol method
                    && method.DeclaredAccessibility == Accessibility.Public
                    && method.MethodKind == MethodKind.Ordinary
                    && !method.IsStatic
                    && !IsExcludedMethod(method))
                {
                    // 跳过已被子类重写的方法（按方法名匹配）
                    if (processedMethodNames.Contains(method.Name))
                    {
                        continue;
                    }

                    // 生成方法签名用于最终的去重检查
                    var methodSignature = GetMethodSignature(method);
                    
                    // 检查是否已处理
                    if (processedMethods.Contains(methodSignature))
                        continue;
                    
                    // Keeps two base-chain members with the same signature from both being added,
                    // for example a virtual method and its override further up the constructed
                    // hierarchy.
                    processedMethods.Add(methodSignature);
                    
                    var methodInfo = ExtractMethodInfo(method);
                    if (methodInfo is not null)
                    {
                        methods.Add(methodInfo);
                    }
                }
            }
            
            // 向上遍历到顶层基类
            currentBaseType = currentBaseType.BaseType;
        }
    }

    /// <summary>
    /// 获取方法签名用于去重
    /// </summary>
    private static string GetMethodSignature(IMethodSymbol method)
    {
        // The key is name, parameter types and return type. For example, Get(int id, string name)
        // returning Task<string> gives "Get(int,string):System.Threading.Tasks.Task<string>".
        // Parameter names and ref/out modifiers are not part of it.
        var paramTypes = string.Join(",", method.Parameters.Select(p => p.Type.ToDisplayString()));
        return $"{method.Name}({paramTypes}):{method.ReturnType.ToDisplayString()}";
    }

    /// <summary>
    /// 检查方法是否应该被排除
    /// </summary>
    private static bool IsExcludedMethod(IMethodSymbol method)
    {
        // These are matched by name alone, so any public method named Equals or ToString is
        // excluded whatever its parameters are.
        var excludedMethods = new HashSet<string>
        {
            "GetType",
            "ToString",
            "Equals",
            "GetHashCode"
        };

        if (excludedMethods.Contains(method.Name))
            return true;

        // 排除 ASP.NET Core 的非 Action 方法
        foreach (var attr in method.GetAttributes())
        {
            // Compared by the short class name, so an attribute named NonActionAttribute from any
            // namespace excludes the method.
            var attrName = attr.AttributeClass?.Name;
            if (attrName == "NonActionAttribute")
                return true;
        }

        return false;
    }

    /// <summary>
    /// 提取方法信息
    /// </summary>
    private static ControllerMethodInfo? ExtractMethodInfo(IMethodSymbol method)
    {
        // 获取方法返回类型
        var returnType = method.ReturnType.ToDisplayString();
        // The prefix matches both Task and Task<T>. ValueTask return types do not match, because
        // their name continues "ValueTask" after the namespace.
        var isAsync = returnType.StartsWith("System.Threading.Tasks.Task");

        // 获取HTTP方法和路由特性
        string? httpMethod = null;
        string? routeTemplate = null;

        // Attributes are read in GetAttributes order. The last HTTP-verb attribute sets the verb.
        // A verb attribute without a template keeps a template set earlier, for example by
        // [Route("x")], while [Route] always overwrites the template.
        foreach (var attr in method.GetAttributes())
        {
            switch (attr.AttributeClass?.Name)
            {
                case "HttpGetAttribute":
                    httpMethod = "GET";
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
                    routeTemplate = attr.ConstructorArguments.FirstOrDefault().Value?.ToString();
                    break;
            }
        }

        // Without a verb attribute, the verb comes from the lowercased method name prefix.
        // "GetUser" gives GET; "CreateOrder" or "AddItem" gives POST; "UpdateUser" gives PUT;
        // "RemoveItem" gives DELETE. Anything else, such as "Search", falls back to POST.
        if (httpMethod is null)
        {
            var methodName = method.Name.ToLowerInvariant();
            if (methodName.StartsWith("get"))
                httpMethod = "GET";
            else if (methodName.StartsWith("post") || methodName.StartsWith("create") || methodName.StartsWith("add"))
                httpMethod = "POST";
            else if (methodName.StartsWith("put") || methodName.StartsWith("update"))
                httpMethod = "PUT";
            else if (methodName.StartsWith("delete") || methodName.StartsWith("remove"))
                httpMethod = "DELETE";
            else
                httpMethod = "POST";
        }

        // 获取参数信息
        var parameters = new List<MethodParameterInfo>();
        foreach (var param in method.Parameters)
        {
            // Unattributed parameters default to form binding. hasExplicitSource stays false so
            // that later code can tell this inferred default apart from an explicit [FromForm].
            var source = ParameterBindingSource.FromForm;
            var hasExplicitSource = false;
            string? keyedServiceKey = null;
            // Only parameters with an explicit default get a C# literal. Otherwise defaultValue
            // stays null.
            var defaultValue = param.HasExplicitDefaultValue ? FormatDefaultValue(param) : null;

            // Attributes are matched by short name. If several binding attributes are present, the
            // last one in the list sets the source.
            foreach (var attr in param.GetAttributes())
            {
                var attrName = attr.AttributeClass?.Name;
                switch (attrName)
                {
                    case "FromQueryAttribute":
                        source = ParameterBindingSource.FromQuery;
                        hasExplicitSource = true;
                        break;
                    case "FromBodyAttribute":
                        source = ParameterBindingSource.FromBody;
                        hasExplicitSource = true;
                        break;
                    case "FromFormAttribute":
                        source = ParameterBindingSource.FromForm;
                        hasExplicitSource = true;
                        break;
                    case "FromHeaderAttribute":
                        source = ParameterBindingSource.FromHeader;
                        hasExplicitSource = true;
                        break;
                    case "FromRouteAttribute":
                        source = ParameterBindingSource.FromRoute;
                        hasExplicitSource = true;
                        break;
                    case "FromServicesAttribute":
                        source = ParameterBindingSource.FromServices;
                        hasExplicitSource = true;
                        break;
                    case "FromKeyedServicesAttribute":
                        source = ParameterBindingSource.FromKeyedServices;
                        hasExplicitSource = true;
                        // Stored only for keyed-service parameters, as the string form of the
                        // first constructor argument's value.
                        keyedServiceKey = attr.ConstructorArguments.FirstOrDefault().Value?.ToString();
                        break;
                }
            }

            parameters.Add(new MethodParameterInfo(
                param.Name,
                param.Type.ToDisplayString(),
                source,
                keyedServiceKey,
                hasExplicitSource,
                defaultValue));
        }

        return new ControllerMethodInfo(
            method.Name,
            returnType,
            parameters,
            httpMethod,
            routeTemplate,
            isAsync
        );
    }

    /// <summary>
    /// 格式化默认值为C#代码表示
    /// </summary>
    private static string FormatDefaultValue(IParameterSymbol parameter)
    {
        // Covers defaults such as "= null", which produce the literal text null.
        if (parameter.ExplicitDefaultValue is null)
        {
            return "null";
        }

        // Produces source text that compiles back to the same value. A string default a"b becomes
        // "a\"b" with quotes and escapes; true becomes "true"; 1.5 as a double becomes "1.5d",
        // formatted with the invariant culture so the decimal point is always '.'; a long 5
        // becomes "5L". An enum whose stored value is 2 becomes "(MyEnum)(2)", since
        // ExplicitDefaultValue holds the underlying number. Other types, such as int, use plain
        // ToString.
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

    /// <summary>
    /// 获取参数的绑定源
    /// </summary>
    private static ParameterBindingSource GetParameterBindingSource(IParameterSymbol parameter)
    {
        // 检查参数属性
        foreach (var attr in parameter.GetAttributes())
        {
            // The first recognised binding attribute returns at once, which differs from the loop
            // in ExtractMethodInfo, where the last one wins.
            switch (attr.AttributeClass?.Name)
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

        // With no binding attribute, form binding is the default, the same as in
        // ExtractMethodInfo.
        return ParameterBindingSource.FromForm;
    }
}
